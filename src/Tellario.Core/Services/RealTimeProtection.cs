/*
 * Gates a real-time file watcher on both the persisted protection toggle and the Pro licence
 * check. The watcher is built with OnFile as its callback. Each path it reports is scanned by the
 * detection engine, and threats go to the threat handler tagged "real-time". Apply and
 * SetProtection start or stop the watcher to match settings and licence, and OnFile checks the
 * same two conditions again for every file.
 */
using Tellario.Core.Engine;
using Tellario.Core.Infrastructure;
using Tellario.Core.Protection;

namespace Tellario.Core.Services;

public sealed class RealTimeProtection : IDisposable
{
    private readonly RealTimeWatcher _watcher;

    public RealTimeProtection(DetectionEngine engine, ThreatHandler handler, AppSettings settings, Func<bool> isPro,
        Func<IReadOnlyList<string>>? folders = null, RealTimeOptions? options = null)
        : this(engine, handler, settings, isPro, callback => new RealTimeWatcher(engine.Policy, callback, folders, options))
    {
    }

    /// <summary>The public constructor's only collaborator it instantiates itself, swappable for tests.</summary>
    internal RealTimeProtection(DetectionEngine engine, ThreatHandler handler, AppSettings settings, Func<bool> isPro,
        Func<Action<string>, RealTimeWatcher> watcherFactory)
    {
        _engine = engine;
        _handler = handler;
        _settings = settings;
        _isPro = isPro;
        // Fields are assigned before the factory runs, so OnFile's dependencies are already set
        // once the watcher holds the callback.
        _watcher = watcherFactory(OnFile);
    }

    /// <summary>Forwards the watcher's warnings; multicast, fires on the watcher's thread.</summary>
    public event Action<string>? Warning
    {
        add => _watcher.Warning += value;
        remove => _watcher.Warning -= value;
    }

    private readonly DetectionEngine _engine;
    private readonly ThreatHandler _handler;
    private readonly AppSettings _settings;
    private readonly Func<bool> _isPro;

    public bool IsRunning => _watcher.Running;

    public int WatchedFolderCount => _watcher.WatchedFolderCount;

    /// <summary>
    /// Licence comes first: without Pro the result is "locked" even while the watcher runs. With
    /// Pro it reflects only whether the watcher is running, not the toggle.
    /// </summary>
    public string State => !_isPro() ? "locked" : _watcher.Running ? "active" : "off";

    /// <summary>Reconciles the watcher with settings + licence (active only when the UI toggle is on AND Pro);
    /// idempotent, safe to call repeatedly.</summary>
    public void Apply()
    {
        bool active = _settings.ProtectionEnabled && _isPro();
        if (active && !_watcher.Running)
        {
            _watcher.Start();
        }
        else if (!active && _watcher.Running)
        {
            _watcher.Stop();
        }
    }

    /// <summary>Persists the UI toggle, then applies.</summary>
    public void SetProtection(bool on)
    {
        _settings.Update(data => data.ProtectionEnabled = on);
        Apply();
    }

    /// <summary>
    /// Leaves ProtectionEnabled unchanged, so a later Apply restarts the watcher if the toggle is
    /// on and Pro still holds.
    /// </summary>
    public void Stop() => _watcher.Stop();

    public void Dispose() => _watcher.Dispose();

    private void OnFile(string path)
    {
        // Events that arrive after the toggle or licence changes, but before Apply stops the
        // watcher, are dropped here.
        if (!_settings.ProtectionEnabled || !_isPro())
        {
            return;
        }

        var result = _engine.ScanFile(path, cacheAllowed: true);
        if (result.IsThreat)
        {
            _handler.HandleDetection(result, "real-time");
        }
    }
}
