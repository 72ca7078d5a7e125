namespace Tellario.Core.Policy;

/// <summary>Windows system processes that are never terminated or quarantined from the Windows folder.</summary>
public static class ProtectedProcesses
{
    public static IReadOnlySet<string> Names { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "system", "smss.exe", "csrss.exe", "wininit.exe", "winlogon.exe", "services.exe", "lsass.exe", "lsaiso.exe",
        "svchost.exe", "explorer.exe", "dwm.exe", "fontdrvhost.exe", "spoolsv.exe", "taskhostw.exe", "sihost.exe",
        "ctfmon.exe", "conhost.exe", "registry", "memcompression",
    };
}
