/*
 * Decides which paths scanning leaves alone: the program's own roots and executable, fixed at
 * construction, and a user exclusion list that can change at runtime under a lock. Every path is
 * normalized to a full path without a trailing separator and compared case-insensitively, and an
 * entry covers itself and everything below it. AddExclusion and RemoveExclusion raise
 * ExclusionsChanged, while SetExclusions loads a saved list without raising it.
 */
namespace Tellario.Core.Policy;

/// <summary>What is never scanned: Tellario itself and the user's exclusions (a file, or a folder and all below it).</summary>
public sealed class ScanPolicy
{
    private readonly string[] _selfRoots;
    private readonly string? _ownExecutable;
    private readonly object _lock = new();
    private List<string> _exclusions = [];

    public ScanPolicy(IEnumerable<string> selfRoots, string? systemRoot, string? ownExecutable)
    {
        // Path.GetFullPath throws on an empty string, so empty roots are dropped before Normalize.
        _selfRoots = [.. selfRoots.Where(r => r.Length > 0).Select(Normalize)];
        _ownExecutable = string.IsNullOrEmpty(ownExecutable) ? null : Normalize(ownExecutable);
        string windows = systemRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // An empty Windows folder leaves SystemRoot as "", which IsInSystemRoot treats as no
        // system root at all.
        SystemRoot = windows.Length > 0 ? Normalize(windows) : "";
    }

    /// <summary>The Windows folder; "" where there is none.</summary>
    public string SystemRoot { get; }

    public IReadOnlyList<string> UserExclusions
    {
        get
        {
            // Returns a copy, so callers can enumerate it while another thread edits the list.
            lock (_lock) return [.. _exclusions];
        }
    }

    /// <summary>Raised after an exclusion was added or removed.</summary>
    public event Action? ExclusionsChanged;

    /// <summary>The full path without a trailing separator; compare the result case-insensitively.</summary>
    public static string Normalize(string path)
    {
        string full = Path.GetFullPath(path);
        string root = Path.GetPathRoot(full) ?? "";
        // A drive root such as "C:\" keeps its separator, because trimming it would give the
        // drive-relative "C:"; any other path loses trailing separators, so "C:\Temp\" becomes
        // "C:\Temp".
        return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
    }

    public bool IsSelfExcluded(string path)
    {
        string normalized = Normalize(path);
        return (_ownExecutable is not null && string.Equals(normalized, _ownExecutable, StringComparison.OrdinalIgnoreCase))
               || _selfRoots.Any(root => IsUnder(normalized, root));
    }

    public bool IsInSystemRoot(string path) => SystemRoot.Length > 0 && IsUnder(Normalize(path), SystemRoot);

    public bool IsExcluded(string path)
    {
        if (IsSelfExcluded(path)) return true;
        string normalized = Normalize(path);
        lock (_lock) return _exclusions.Any(exclusion => IsUnder(normalized, exclusion));
    }

    public bool AddExclusion(string path)
    {
        string normalized = Normalize(path);
        lock (_lock)
        {
            if (_exclusions.Contains(normalized, StringComparer.OrdinalIgnoreCase)) return false;
            _exclusions.Add(normalized);
        }
        // Raised after the lock is released, so handlers never run while other threads wait on it.
        ExclusionsChanged?.Invoke();
        return true;
    }

    public bool RemoveExclusion(string path)
    {
        string normalized = Normalize(path);
        lock (_lock)
        {
            if (_exclusions.RemoveAll(e => string.Equals(e, normalized, StringComparison.OrdinalIgnoreCase)) == 0) return false;
        }
        ExclusionsChanged?.Invoke();
        return true;
    }

    /// <summary>Replaces the user exclusions with saved ones, without raising <see cref="ExclusionsChanged"/>.</summary>
    internal void SetExclusions(IEnumerable<string> paths)
    {
        var normalized = paths.Where(p => !string.IsNullOrWhiteSpace(p)).Select(Normalize)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // The list is replaced whole rather than edited, so readers see either the old set or the
        // new one.
        lock (_lock) _exclusions = normalized;
    }

    internal static bool IsUnder(string path, string root)
    {
        // A root that ends with a separator, such as "C:\", covers every path starting with it;
        // otherwise the next character must be a separator, so "C:\Data" covers "C:\Data\a.exe"
        // but not "C:\Database".
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
        return path.Length == root.Length
               || root.EndsWith(Path.DirectorySeparatorChar) || root.EndsWith(Path.AltDirectorySeparatorChar)
               || path[root.Length] == Path.DirectorySeparatorChar || path[root.Length] == Path.AltDirectorySeparatorChar;
    }
}
