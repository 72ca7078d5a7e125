/*
 * Creates, reads and removes registry entries for starting at logon and for the Explorer scan
 * verbs, through an IRegistry that is null when unsupported. With a null registry every read gives
 * null and every change returns false. Registry failures (IO, access, security) become false, null
 * or a failed key instead of exceptions. Each successful change to this user's entries is written
 * into the settings, and Reconcile later compares the registry against those settings and rewrites
 * entries that start a different command.
 */
using System.Reflection;
using System.Security;
using Tellario.Core.Infrastructure;

namespace Tellario.Core.Integration;

/// <summary>
/// Start with Windows (the Run value) and the "Scan with Tellario" Explorer verbs, per user and machine-wide.
/// Where there is no Windows registry everything reads off and every change is refused.
/// </summary>
public sealed class ShellIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Tellario";
    private const string MenuText = "Scan with Tellario";
    private const string ClassesKey = @"Software\Classes";

    /// <summary>Files, folders, a folder's background and drives; %V is the path in each.</summary>
    private static readonly string[] VerbKeys =
    [
        @"Software\Classes\*\shell\Tellario",
        @"Software\Classes\Directory\shell\Tellario",
        @"Software\Classes\Directory\Background\shell\Tellario",
        @"Software\Classes\Drive\shell\Tellario",
    ];

    private readonly IRegistry? _registry;
    private readonly AppSettings _settings;
    private readonly string _autostartCommand;
    private readonly string _scanCommand;

    public ShellIntegration(string ownExe, AppSettings settings)
        : this(OperatingSystem.IsWindows() ? new WindowsRegistry() : null, ownExe, settings, OperatingSystem.IsWindows())
    {
    }

    internal ShellIntegration(IRegistry? registry, string ownExe, AppSettings settings, bool supported)
    {
        // Passing supported as false drops even a supplied registry, which gives the all-off
        // behaviour.
        _registry = supported ? registry : null;
        _settings = settings;
        // The executable path is quoted so a folder with spaces stays one argument.
        _autostartCommand = $"\"{ownExe}\" --minimized";
        // AppArguments cuts the stray quote Explorer leaves when %V ends in a backslash (a drive).
        _scanCommand = $"\"{ownExe}\" --scan \"%V\"";
    }

    /// <summary>This program's executable: the app host, not the dotnet host running its dll.</summary>
    public static string ResolveOwnExecutable()
    {
        // Under the dotnet host, ProcessPath names dotnet itself. The entry dll's path with its
        // extension changed gives the app host beside it, for example C:\App\Tellario.dll becomes
        // C:\App\Tellario.exe on Windows, or C:\App\Tellario elsewhere.
        string path = Environment.ProcessPath ?? "";
        if (!Path.GetFileNameWithoutExtension(path).Equals("dotnet", StringComparison.OrdinalIgnoreCase)) return path;

        string? dll = Assembly.GetEntryAssembly()?.Location;
        if (string.IsNullOrEmpty(dll)) return path;
        return Path.ChangeExtension(dll, OperatingSystem.IsWindows() ? ".exe" : null);
    }

    /// <summary>
    /// A Run value that is missing, empty or unreadable counts as off.
    /// </summary>
    public bool IsAutostartEnabled() => !string.IsNullOrEmpty(Read(RegistryHiveKind.User, RunKey, RunValue));

    public bool SetAutostart(bool on)
    {
        if (_registry is null) return false;
        try
        {
            if (on) _registry.SetString(RegistryHiveKind.User, RunKey, RunValue, _autostartCommand);
            else _registry.DeleteValue(RegistryHiveKind.User, RunKey, RunValue);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }

        // The setting changes only after the registry write succeeded.
        _settings.Update(d => d.Autostart = on);
        return true;
    }

    public ContextMenuState GetContextMenuState() =>
        new(MenuRegistered(RegistryHiveKind.User), MenuRegistered(RegistryHiveKind.Machine));

    /// <summary>Turns the Explorer menu on or off for this user.</summary>
    public bool SetContextMenu(bool on)
    {
        if (_registry is null) return false;
        // Turning the menu off succeeds when no key failed. A verb that was already absent does
        // not count as a failure.
        return on ? RegisterContextMenu(false) : UnregisterContextMenu(false).Failed.Count == 0;
    }

    public bool RegisterContextMenu(bool machineWide)
    {
        if (_registry is null) return false;
        var hive = machineWide ? RegistryHiveKind.Machine : RegistryHiveKind.User;
        try
        {
            foreach (var key in VerbKeys)
            {
                _registry.SetString(hive, key, "", MenuText);
                _registry.SetString(hive, key + @"\command", "", _scanCommand);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            return false;
        }

        // A machine-wide registration leaves this user's setting as it was.
        if (!machineWide) _settings.Update(d => d.ContextMenu = true);
        return true;
    }

    public UnregisterResult UnregisterContextMenu(bool machineWide)
    {
        var removed = new List<string>();
        var failed = new List<string>();
        if (_registry is null) return new UnregisterResult(removed, failed);

        var hive = machineWide ? RegistryHiveKind.Machine : RegistryHiveKind.User;
        var prefix = machineWide ? @"HKLM\" : @"HKCU\";
        // After a successful delete, the parents are tried from the innermost outward, stopping
        // above Software\Classes. For Directory\Background\shell\Tellario that means
        // Directory\Background\shell, then Directory\Background, then Directory.
        foreach (var key in VerbKeys)
        {
            try
            {
                // When DeleteKeyTree returns false, the key is listed neither as removed nor as
                // failed, and its parents are left alone.
                if (!_registry.DeleteKeyTree(hive, key)) continue;
                removed.Add(prefix + key);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                // The hive prefix lets the caller tell user and machine keys apart. The continue
                // skips the parent cleanup because the key still exists.
                failed.Add(prefix + key);
                continue;
            }

            // Take away the parents the menu created, never one that holds anything else.
            for (var cut = key.LastIndexOf('\\'); cut > ClassesKey.Length; cut = key.LastIndexOf('\\', cut - 1))
                _registry.DeleteKeyIfEmpty(hive, key[..cut]);
        }

        // The setting is cleared only when every key was handled without error.
        if (!machineWide && failed.Count == 0) _settings.Update(d => d.ContextMenu = false);
        return new UnregisterResult(removed, failed);
    }

    /// <summary>Re-points this user's entries that the settings say are on but that start another executable
    /// (after the program moved).</summary>
    public void Reconcile()
    {
        if (_registry is null) return;

        // Only an existing Run value with a different command is rewritten. Because Read gives
        // null for a missing value, that case fails the pattern and the value stays missing.
        if (_settings.Get(d => d.Autostart)
            && Read(RegistryHiveKind.User, RunKey, RunValue) is { } run && run != _autostartCommand)
            SetAutostart(true);

        // A single verb with a different command re-registers all four.
        if (_settings.Get(d => d.ContextMenu)
            && VerbKeys.Any(key => Read(RegistryHiveKind.User, key + @"\command", "") is { } command && command != _scanCommand))
            RegisterContextMenu(false);
    }

    /// <summary>
    /// One verb with a command is enough for the menu to count as on for that hive.
    /// </summary>
    private bool MenuRegistered(RegistryHiveKind hive) =>
        VerbKeys.Any(key => !string.IsNullOrEmpty(Read(hive, key + @"\command", "")));

    private string? Read(RegistryHiveKind hive, string key, string value)
    {
        if (_registry is null) return null;
        try
        {
            return _registry.GetString(hive, key, value);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            // Read failures look like an absent value to every caller.
            return null;
        }
    }
}
