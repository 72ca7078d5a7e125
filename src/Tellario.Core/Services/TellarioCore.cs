using Tellario.Core.Archives;
using Tellario.Core.Engine;
using Tellario.Core.History;
using Tellario.Core.Infrastructure;
using Tellario.Core.Integration;
using Tellario.Core.Licensing;
using Tellario.Core.Policy;
using Tellario.Core.Processes;
using Tellario.Core.Protection;
using Tellario.Core.Quarantine;
using Tellario.Core.Scanning;
using Tellario.Core.Trust;
using Tellario.Core.Updates;
using Tellario.Core.Yara;
using System.Net.Http;

namespace Tellario.Core.Services;

/// <summary>
/// Every optional collaborator the engine host can be configured with. Leaving everything default yields the real
/// machine-wide engine; internal members let tests swap individual pieces for doubles.
/// </summary>
public sealed class TellarioCoreOptions
{
    public AppPaths? Paths { get; init; }
    public HttpClient? Http { get; init; }
    public IMachineIdProvider? MachineId { get; init; }
    public Func<DateTimeOffset>? Clock { get; init; }
    public IAclLocker? AclLocker { get; init; }
    public IProcessController? Processes { get; init; }
    public ITrustVerifier? Trust { get; init; }
    public Func<IReadOnlyList<string>>? WatchedFolders { get; init; }
    public RealTimeOptions? RealTime { get; init; }
    public LicenseOptions? License { get; init; }
    public UpdaterOptions? Updates { get; init; }
    public string? OwnExecutable { get; init; }
    public ArchiveLimits? ArchiveLimits { get; init; }
    internal Func<IYaraBackend>? YaraBackend { get; init; }
    internal IRegistry? Registry { get; init; }
}

/// <summary>
/// The one composition root: constructs the engine graph once in dependency order and owns its lifetime. Collaborators
/// are constructed eagerly; <see cref="Load"/> seeds and reads the on-disk signature and rule state, and
/// <see cref="Start"/> adds scratch cleanup, the shell-integration reconcile, the real-time protection and the
/// background update cycle.
/// </summary>
/// <remarks>
/// Ownership and threading: <see cref="Dispose"/> tears down the collaborators this instance created — <see cref="HttpClient"/>,
/// the watchers, the update and license background tasks — but not the app-data stores behind them (settings,
/// quarantine, threat history). <see cref="Load"/>/<see cref="Start"/>/<see cref="Stop"/>/<see cref="Dispose"/> are
/// individually thread-safe and idempotent. <see cref="Log"/> and <see cref="ScanFinished"/> fire on whichever
/// thread does the work (the watcher, a scan task, the updater) — a UI host must marshal to its own thread.
/// </remarks>
public sealed class TellarioCore : IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly object _lifecycle = new();
    private bool _started;
    private bool _loaded;
    private bool _disposed;

    /// <summary>Builds the whole engine graph in dependency order.</summary>
    private TellarioCore(TellarioCoreOptions options)
    {
        // Directories are created before any store below opens its file.
        Paths = options.Paths ?? AppPaths.Resolve(null, null);
        Paths.EnsureDirectories();

        _http = options.Http ?? TellarioHttp.CreateClient();
        // The client is disposed only when this instance created it; a caller-passed client stays
        // usable after Dispose.
        _ownsHttp = options.Http == null;

        Settings = new AppSettings(Paths.SettingsFile);
        Policy = new ScanPolicy(Paths.SelfRoots, null, options.OwnExecutable);
        // Settings and policy are built separately, then linked, because the policy needs only
        // paths while settings must push changes into it.
        Settings.AttachPolicy(Policy);

        License = new LicenseManager(Paths.LicenseFile, _http, options.MachineId ?? new WindowsMachineIdProvider(), options.Clock, options.License, true);
        // Passed as a delegate rather than a value, so every consumer reads the current license
        // state on each call and a license change needs no rebuild of the graph.
        Func<bool> isPro = License.IsPro;

        Engine = new DetectionEngine(Policy, isPro, null, options.Trust, options.ArchiveLimits, Paths.ScratchDir);
        Yara = options.YaraBackend is { } yaraBackend ? new YaraRuleScanner(Paths.RulesDir, yaraBackend) : new YaraRuleScanner(Paths.RulesDir);
        // The engine gets the rule scanner after construction, since the scanner is built from
        // paths independent of the engine.
        Engine.SetRuleScanner(Yara);

        // One process controller is shared by quarantine and scans.
        IProcessController processControl = options.Processes ?? new ProcessController(Policy.SystemRoot, options.OwnExecutable);
        Quarantine = new QuarantineManager(Paths, Policy, options.AclLocker, processControl);
        History = new ScanHistory(Paths.HistoryFile, 2000);
        Threats = new ThreatHandler(Quarantine, History, Settings, isPro);
        Scans = new ScanManager(Engine, isPro, Settings, processControl);
        RealTime = new RealTimeProtection(Engine, Threats, Settings, isPro, options.WatchedFolders, options.RealTime);
        Updater = new Updater(Engine, isPro, Paths, _http, trust: options.Trust, options: options.Updates);
        Status = new StatusEvaluator(Settings, Threats, Engine, License.IsExpired);
        string ownExe = options.OwnExecutable ?? ShellIntegration.ResolveOwnExecutable();
        Shell = options.Registry is { } registry
            ? new ShellIntegration(registry, ownExe, Settings, true)
            : new ShellIntegration(ownExe, Settings);

        // Subscribed here, before any background work starts, so a license change re-applies
        // real-time protection under the new entitlement.
        License.Changed += RealTime.Apply;
        // Rules are re-read after every signature update; the reload result is not checked here.
        Updater.SignaturesUpdated += _ => Yara.Reload();
        RealTime.Warning += message => Log?.Invoke(message);
    }

    public AppPaths Paths { get; }

    public ScanPolicy Policy { get; }

    public AppSettings Settings { get; }

    public DetectionEngine Engine { get; }

    public YaraRuleScanner Yara { get; }

    public LicenseManager License { get; }

    public QuarantineManager Quarantine { get; }

    public ScanHistory History { get; }

    public ThreatHandler Threats { get; }

    public ScanManager Scans { get; }

    public RealTimeProtection RealTime { get; }

    public Updater Updater { get; }

    public StatusEvaluator Status { get; }

    public ShellIntegration Shell { get; }

    /// <summary>Receives human-readable diagnostics (signature/rule load warnings, real-time watcher errors); logging is
    /// left to the host. Multicast; fires on the thread doing the work — see the class thread-safety note.</summary>
    public event Action<string>? Log;

    /// <summary>Fires after a scan finishes and its history row has been appended; multicast, worker thread — see the
    /// class thread-safety note.</summary>
    public event Action<ScanSummary>? ScanFinished;

    /// <summary>
    /// A null options object yields the default machine-wide engine.
    /// </summary>
    public static TellarioCore Create(TellarioCoreOptions? options = null) => new(options ?? new TellarioCoreOptions());

    /// <summary>Seeds the default data and loads the signature set and rules from disk. Idempotent (repeat calls are
    /// no-ops). Unlike <see cref="Start"/>, this starts no background work.</summary>
    public void Load()
    {
        lock (_lifecycle)
        {
            if (_loaded)
            {
                return;
            }

            // The flag is set before the work runs, so a concurrent or repeated caller returns at
            // once instead of seeding and loading a second time.
            _loaded = true;
        }

        DefaultData.Seed(Paths);

        if (!Engine.TryReloadSignatures(Paths.SignaturesFile, out string signatureError))
        {
            Log?.Invoke("Could not load signatures: " + signatureError);
        }

        if (!Yara.Reload())
        {
            Log?.Invoke("YARA rules not active: " + Yara.Status);
        }
    }

    /// <summary>Loads the engine state, applies the persisted state (shell integration, real-time protection) and
    /// starts background upkeep (license background work, update cycle). The counterpart of <see cref="Stop"/>;
    /// idempotent.</summary>
    public void Start()
    {
        lock (_lifecycle)
        {
            if (_started)
            {
                return;
            }

            _started = true;
        }

        // Scratch is emptied before loading and before the watcher or updater start, so no worker
        // sees leftovers from an earlier run in the scratch directory.
        Paths.CleanScratch();
        // Load is idempotent, so a host that already called Load does not load twice here.
        Load();
        Shell.Reconcile();
        RealTime.Apply();
        License.StartBackground();
        Updater.Start();
    }

    /// <summary>Stops every background worker started by <see cref="Start"/> (update cycle, license background work,
    /// real-time watcher); idempotent.</summary>
    public void Stop()
    {
        lock (_lifecycle)
        {
            if (!_started)
            {
                return;
            }

            // Clearing the flag lets a later Start run again; its Load call is then a no-op.
            _started = false;
        }

        // Workers stop in the reverse order that Start launched them.
        Updater.Stop();
        License.Stop();
        RealTime.Stop();
    }

    /// <summary>Runs a scan end to end: scan → threat handling → history → scan-finished hook.
    /// <see cref="ScanFinished"/> fires once per completed scan.</summary>
    public async Task<ScanSummary> RunScanAsync(ScanKind kind, IEnumerable<string>? paths = null, IProgress<ScanProgress>? progress = null, CancellationToken ct = default)
    {
        // The kind name is lower-cased and suffixed, so a member named Quick gives "quick scan";
        // this labels each detection passed to the threat handler.
        string source = kind.ToString().ToLowerInvariant() + " scan";
        var summary = await Scans.RunAsync(kind, paths, progress, result => Threats.HandleDetection(result, source), ct).ConfigureAwait(false);
        // History is observability, not infrastructure: a full drive must not turn an otherwise-successful scan into a
        // reported error.
        try
        {
            History.AddScan(summary);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // This fires even when the history write above failed with an I/O or access error.
        ScanFinished?.Invoke(summary);
        return summary;
    }

    /// <summary>Stops background work (see <see cref="Stop"/>), disposes the update/license/real-time collaborators and the
    /// YARA scanner, and releases the HTTP client this instance created (a caller-passed client is not owned). The app-data
    /// stores (settings, quarantine, threat history) are intentionally left open. Idempotent and thread-safe.</summary>
    public void Dispose()
    {
        lock (_lifecycle)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
        }

        // Background work is stopped before the collaborators are disposed so no worker runs
        // against a disposed object; Stop does nothing if Start never ran.
        Stop();
        Updater.Dispose();
        License.Dispose();
        RealTime.Dispose();
        Yara.Dispose();
        if (_ownsHttp)
        {
            _http.Dispose();
        }
    }
}
