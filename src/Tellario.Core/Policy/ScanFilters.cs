using Tellario.Core.Scanning;

namespace Tellario.Core.Policy;

/// <summary>Which folders and files the filtered scans and real-time protection look at.</summary>
public static class ScanFilters
{
    public const long MaxFilteredSize = 100L * 1024 * 1024;

    private static readonly HashSet<string> NoisyFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".svn", ".hg", "node_modules", "__pycache__", ".vs", ".nuget", ".cache", "cache", "caches",
        "code cache", "gpucache", "shadercache", "inetcache", "webcache", "crashdumps", "$recycle.bin",
        "system volume information",
    };

    private static readonly HashSet<string> WantedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        // executables and libraries
        ".exe", ".dll", ".scr", ".com", ".pif", ".sys", ".cpl", ".ocx", ".msi", ".msp", ".jar", ".lnk",
        // scripts
        ".ps1", ".psm1", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta",
        // archives
        ".zip", ".rar", ".7z", ".cab", ".iso", ".img",
        // documents that carry macros
        ".docm", ".xlsm", ".pptm", ".dotm", ".xltm", ".doc", ".xls", ".ppt", ".rtf",
    };

    /// <summary>Whether the path lies in a folder real-time protection ignores (caches, version control, packages).</summary>
    public static bool IsInSkippedFolder(string path)
    {
        string? dir = Path.GetDirectoryName(path);
        while (!string.IsNullOrEmpty(dir))
        {
            if (NoisyFolders.Contains(Path.GetFileName(dir))) return true;
            dir = Path.GetDirectoryName(dir);
        }
        return false;
    }

    /// <summary>Whether a filtered walk leaves this folder out.</summary>
    public static bool SkipDirectory(string name, string fullName) => NoisyFolders.Contains(name) || IsInSkippedFolder(fullName);

    /// <summary>All types: every non-empty file. Otherwise executables, scripts, archives and macro documents under a size cap.</summary>
    public static bool Wants(string fileName, long length, ScanTarget target)
    {
        if (length <= 0) return false;
        if (target.AllTypes) return true;
        return length <= MaxFilteredSize && WantedExtensions.Contains(Path.GetExtension(fileName));
    }
}
