using Microsoft.Win32;

namespace Tellario.Core.Licensing;

/// <summary>A stable identifier for this machine, used to bind an activation.</summary>
public interface IMachineIdProvider { string GetMachineId(); }

/// <summary>Fixed identifier, for deterministic tests.</summary>
public sealed class FixedMachineId(string id) : IMachineIdProvider
{
    private readonly string _id = id;

    public string GetMachineId() => _id;
}

/// <summary>
/// Uses the Windows MachineGuid: stable across reboots, unaffected by user renames. Falls back
/// to the machine name where the registry is unavailable.
/// </summary>
public sealed class WindowsMachineIdProvider : IMachineIdProvider
{
    public string GetMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            var guid = ReadMachineGuid();
            if (!string.IsNullOrEmpty(guid)) return guid;
        }
        return Environment.MachineName;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? ReadMachineGuid()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
