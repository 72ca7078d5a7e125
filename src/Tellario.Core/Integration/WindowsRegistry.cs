/*
 * Reads, writes and deletes string values and keys in the real Windows registry, in either the
 * current-user or the local-machine hive. It always uses the 64-bit registry view. Each method
 * opens its own base key and subkey and disposes them before returning, so no handle is shared
 * between calls. The delete methods return false when nothing was there to delete.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Tellario.Core.Integration;

/// <summary>
/// <see cref="IRegistry"/> on the real Windows registry.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsRegistry : IRegistry
{
    /// <summary>
    /// Asking for the 64-bit view keeps a 32-bit process from being redirected to WOW6432Node, so
    /// both bitnesses see the same keys.
    /// </summary>
    private static RegistryKey Base(RegistryHiveKind hive)
        => RegistryKey.OpenBaseKey(
            hive == RegistryHiveKind.User ? RegistryHive.CurrentUser : RegistryHive.LocalMachine,
            RegistryView.Registry64);

    public void SetString(RegistryHiveKind hive, string path, string? valueName, string value)
    {
        using var baseKey = Base(hive);
        using var key = baseKey.CreateSubKey(path, writable: true)!;
        // A null value name becomes "", which writes the key's default (unnamed) value.
        key.SetValue(valueName ?? "", value, RegistryValueKind.String);
    }

    public string? GetString(RegistryHiveKind hive, string path, string? valueName)
    {
        using var baseKey = Base(hive);
        using var key = baseKey.OpenSubKey(path);
        return key?.GetValue(valueName ?? "") as string;
    }

    public bool DeleteValue(RegistryHiveKind hive, string path, string? valueName)
    {
        using var baseKey = Base(hive);
        using var key = baseKey.OpenSubKey(path, writable: true);
        if (key is null || key.GetValue(valueName) is null) return false;
        key.DeleteValue(valueName);
        return true;
    }

    public bool KeyExists(RegistryHiveKind hive, string path)
    {
        using var baseKey = Base(hive);
        using var key = baseKey.OpenSubKey(path);
        return key is not null;
    }

    public bool DeleteKeyTree(RegistryHiveKind hive, string path)
    {
        // Checking first lets the result tell whether a tree was actually there;
        // throwOnMissingSubKey: false covers a key that vanishes between the check and the delete.
        if (!KeyExists(hive, path)) return false;
        using var baseKey = Base(hive);
        baseKey.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
        return true;
    }

    /// <summary>Deletes the key only when it has no values and no subkeys; never touch a key someone else filled in.</summary>
    public void DeleteKeyIfEmpty(RegistryHiveKind hive, string path)
    {
        try
        {
            using var baseKey = Base(hive);
            using (var key = baseKey.OpenSubKey(path))
            {
                // The read-only handle is closed in its own block before DeleteSubKey acts on the
                // same path; a missing or non-empty key is left alone.
                if (key is null || key.SubKeyCount != 0 || key.ValueCount != 0) return;
            }
            baseKey.DeleteSubKey(path, throwOnMissingSubKey: false);
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
                                      or System.Security.SecurityException or ArgumentException or IOException)
        {
        }
    }
}
