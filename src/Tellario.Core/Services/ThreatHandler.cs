using System.Runtime.CompilerServices;
using Tellario.Core.Engine;
using Tellario.Core.History;
using Tellario.Core.Infrastructure;
using Tellario.Core.Quarantine;

namespace Tellario.Core.Services;

/// <summary>
/// Acts on every detection (scans and real-time): quarantines it when AutoQuarantine is on, otherwise keeps it pending
/// for the user. Called from scan worker threads and the watcher; <see cref="PendingChanged"/> fires on that thread.
/// </summary>
public sealed class ThreatHandler
{
    private const string Quarantined = "quarantined";

    private readonly QuarantineManager _quarantine;
    private readonly ScanHistory _history;
    private readonly AppSettings _settings;
    private readonly Func<bool> _isPro;
    private readonly object _lock = new();
    private readonly List<ThreatEvent> _pending = [];
    // The action each result got, by reference; an entry goes away with its result.
    private readonly ConditionalWeakTable<ScanResult, string> _actions = new();

    public ThreatHandler(QuarantineManager quarantine, ScanHistory history, AppSettings settings, Func<bool> isPro)
    {
        _quarantine = quarantine;
        _history = history;
        _settings = settings;
        _isPro = isPro;
    }

    /// <summary>Detections waiting for the user: those found with AutoQuarantine off, and those it failed to quarantine.</summary>
    public IReadOnlyList<ThreatEvent> Pending
    {
        get
        {
            lock (_lock) return _pending.ToList();
        }
    }

    public event Action? PendingChanged;

    public void HandleDetection(ScanResult result, string source)
    {
        string action = _settings.AutoQuarantine ? QuarantineNow(result) : "pending";
        var threat = new ThreatEvent(result, action, source);
        bool changed = Settle(result, action, threat);

        try
        {
            _history.AddDetection(threat);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The history is not worth failing the detection over.
        }

        if (changed)
        {
            PendingChanged?.Invoke();
        }
    }

    /// <summary>Quarantines a result the user chose now; on success the pending threats in that file leave
    /// <see cref="Pending"/>, on failure it stays. Returns the action text.</summary>
    public string Quarantine(ScanResult result)
    {
        string action = QuarantineNow(result, "user");
        if (Settle(result, action, null))
        {
            PendingChanged?.Invoke();
        }
        return action;
    }

    /// <summary>"quarantined", "pending", "quarantine failed: why", or "" for a result never handled.</summary>
    public string ActionFor(ScanResult result)
    {
        lock (_lock) return _actions.TryGetValue(result, out var action) ? action : "";
    }

    /// <summary>Moves the file into quarantine, ending its processes only with Pro; a user's choice is also recorded as a
    /// quarantine action (an automatic one is recorded with its detection).</summary>
    private string QuarantineNow(ScanResult result, string? actor = null)
    {
        QuarantineEntry entry;
        try
        {
            entry = _quarantine.QuarantineFile(result, terminate: _isPro());
        }
        catch (QuarantineException ex)
        {
            return "quarantine failed: " + ex.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return "quarantine failed: " + ex.Message;
        }

        if (actor is not null)
        {
            try
            {
                _history.AddQuarantineAction(entry, Quarantined, actor);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return Quarantined;
    }

    /// <summary>Records the action; a quarantined file's pending threats leave Pending, a threat still on disk joins it
    /// (once per file and archive member: a real-time hit on every write stays one threat). True when Pending changed.</summary>
    private bool Settle(ScanResult result, string action, ThreatEvent? threat)
    {
        lock (_lock)
        {
            _actions.AddOrUpdate(result, action);
            if (action == Quarantined)
            {
                foreach (var settled in _pending.Where(e => SameFile(e.Result, result)))
                {
                    _actions.AddOrUpdate(settled.Result, action);
                }
                return _pending.RemoveAll(e => SameFile(e.Result, result)) > 0;
            }

            if (threat is null)
            {
                return false;
            }
            _pending.RemoveAll(e => SameFile(e.Result, result) && e.Result.Inner == result.Inner);
            _pending.Add(threat);
            return true;
        }
    }

    private static bool SameFile(ScanResult a, ScanResult b) =>
        string.Equals(a.Path, b.Path, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
}
