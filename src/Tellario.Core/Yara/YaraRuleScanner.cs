using Tellario.Core.Engine;

namespace Tellario.Core.Yara;

/// <summary>
/// The YARA rules in the rules folder, compiled and ready to match. <see cref="Reload"/> swaps a newly compiled set in
/// atomically; a set that fails to compile leaves the previous one active. Thread-safe: matches run in parallel.
/// </summary>
public sealed class YaraRuleScanner : IRuleScanner, IDisposable
{
    private readonly string _rulesDir;
    private readonly Func<IYaraBackend> _createBackend;
    private readonly ReaderWriterLockSlim _rulesLock = new();
    private readonly object _reloadLock = new();
    private IYaraBackend? _backend;
    private IYaraRules? _rules;
    private volatile string _status = "not loaded";
    private bool _disposed;

    public YaraRuleScanner(string rulesDir)
        : this(rulesDir, () => new LibYara())
    {
    }

    internal YaraRuleScanner(string rulesDir, Func<IYaraBackend> backend)
    {
        _rulesDir = rulesDir;
        _createBackend = backend;
    }

    /// <summary>What the last <see cref="Reload"/> did: how many rule files are active, or why none could be.</summary>
    public string Status => _status;

    /// <summary>Compiles every *.yar/*.yara file in the rules folder and makes them the active rules.</summary>
    public bool Reload()
    {
        lock (_reloadLock)
        {
            if (_disposed) return false;

            string[] files = Directory.Exists(_rulesDir)
                ? [.. Directory.EnumerateFiles(_rulesDir)
                    .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".yar" or ".yara")
                    .Order(StringComparer.Ordinal)]
                : [];
            if (files.Length == 0)
            {
                Swap(null);
                _status = "no rule files";
                return false;
            }

            IYaraRules rules;
            try
            {
                _backend ??= _createBackend();
                rules = _backend.Compile(files);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                           or BadImageFormatException or InvalidOperationException)
            {
                _status = "YARA engine not available: " + ex.Message;
                return false;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            {
                _status = "rule error: " + ex.Message;
                return false;
            }

            Swap(rules);
            _status = $"{files.Length} rule file(s) active";
            return true;
        }
    }

    /// <summary>The first rule the file matches; <see cref="RuleMatch.None"/> when none does or no rules are loaded.</summary>
    public RuleMatch Match(string path, long size)
    {
        _rulesLock.EnterReadLock();
        try
        {
            if (_rules is null) return RuleMatch.None;
            var hits = _rules.Scan(path);
            return hits.Count > 0 ? new RuleMatch(hits[0].Rule) : RuleMatch.None;
        }
        finally
        {
            _rulesLock.ExitReadLock();
        }
    }

    public void Dispose()
    {
        lock (_reloadLock)
        {
            if (_disposed) return;
            _disposed = true;
            Swap(null);
            _backend?.Dispose();
            _backend = null;
        }
    }

    /// <summary>Makes <paramref name="rules"/> active once no match is using the old set, then frees the old set.</summary>
    private void Swap(IYaraRules? rules)
    {
        IYaraRules? old;
        _rulesLock.EnterWriteLock();
        try
        {
            old = _rules;
            _rules = rules;
        }
        finally
        {
            _rulesLock.ExitWriteLock();
        }

        old?.Dispose();
    }
}
