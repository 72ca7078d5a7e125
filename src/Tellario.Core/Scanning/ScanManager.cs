using System.Collections;
using System.Collections.Concurrent;
using Tellario.Core.Infrastructure;
using Tellario.Core.Engine;
using Tellario.Core.Policy;
using Tellario.Core.Processes;
using Tellario.Core.Protection;

namespace Tellario.Core.Scanning;

/// <summary>
/// Scan orchestration:
///
/// * `IProgress&lt;T&gt;` reports progress.
/// * Cancellation is a first-class `CancellationToken` that interrupts promptly.
/// * Walks don't materialise full path lists; scanning runs on a bounded thread pool.
/// * Quick Scan's process targets are injected through `IProcessController`, so the
///   process-tree query is a seam and tests can fake it.
///
/// Pro gating: Full Scan without Pro raises — full content scan must
/// never be reachable on Free. Only one scan runs at a time.
/// </summary>
public sealed class ScanManager
{
    /// <summary>
    /// Fixed cost units charged per file on top of its byte size, so many tiny files still move
    /// progress. A 1,000-byte file costs 1,000 + 65,536 = 66,536 units.
    /// </summary>
    private const long PerFileCost = 64 * 1024;
    /// <summary>
    /// Minimum gap, in seconds, between unforced progress reports, which caps them at about ten per
    /// second in both phases.
    /// </summary>
    private const double EmitInterval = 0.1;

    /// <summary>Directory enumeration options for the walk: skip reparse entries
    /// (junctions / symlink loops), offline files and cloud placeholders that would be recalled
    /// on access, tolerate unreadable directories mid-walk, and recurse ourselves so
    /// per-subtree errors never abort the enumerator.</summary>
    private static readonly EnumerationOptions WalkOptions = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline
                           | RealTimeWatcher.RecallOnOpen | RealTimeWatcher.RecallOnDataAccess,
    };

    private readonly DetectionEngine _engine;
    private readonly ScanPolicy _policy;
    private readonly AppSettings? _settings;
    private readonly Func<bool> _isPro;
    private readonly IProcessController _processes;
    private int _active;
    private volatile CancellationTokenSource? _cts;

    /// <summary>
    /// Read when a scan starts Parallel.ForEach, so a change affects only later scans.
    /// </summary>
    public int MaxDegreeOfParallelism { get; set; } = Math.Clamp(Environment.ProcessorCount, 2, 8);

    /// <param name="isPro">Fresh entitlement answer (`() =&gt; service.HasProAccess()`), read once
    /// when a scan starts.</param>
    public ScanManager(DetectionEngine engine, Func<bool> isPro,
                       AppSettings? settings = null, IProcessController? processes = null)
    {
        _engine = engine;
        _policy = engine.Policy;
        _isPro = isPro;
        _settings = settings;
        _processes = processes ?? new ProcessController(_policy.SystemRoot);
    }

    public ScanPolicy EnginePolicy => _policy;
    public bool IsRunning => Volatile.Read(ref _active) == 1;
    public void Cancel()
    {
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException) { /* scan thread just disposed its source */ }
    }

    /// <summary>
    /// Run a scan; optionally quarantine threats via the callback.
    /// Quick: catalogue + running processes. Full: every fixed drive (Pro only).
    /// Custom: the given target paths.
    /// </summary>
    public async Task<ScanSummary> RunAsync(ScanKind kind,
                                            IEnumerable<string>? paths = null,
                                            IProgress<ScanProgress>? progress = null,
                                            Action<ScanResult>? onThreat = null,
                                            CancellationToken ct = default)
    {
        // Entitlement is read once per run, and the Full Scan check throws before _active is
        // claimed, so a refused run needs no cleanup.
        var pro = _isPro();
        if (kind == ScanKind.Full && !pro)
            throw new ProRequiredException("Full Scan requires Tellario Pro");
        // The caller's sequence is materialised before the guard, so an exception thrown while
        // enumerating it cannot leave _active stuck at 1.
        var pathList = paths?.ToList() ?? [];
        // single manager needs a hard guard or two concurrent runs would quarantine
        // duplicate entries.
        if (Interlocked.CompareExchange(ref _active, 1, 0) != 0)
            throw new ScanAlreadyRunningException();

        // The linked source lets both Cancel() and the caller's token stop the run.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _cts = cts;
        var summary = new ScanSummary { Kind = kind, Pro = pro };
        var clock = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The walk and Parallel.ForEach are synchronous, so they run off the caller's thread.
            await Task.Run(() => Scan(kind, pathList, pro, progress, onThreat, summary, clock, cts.Token))
                      .ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* cancellation leaves the pre-cancel summary */ }
        catch (Exception ex)
        {
            // Any other failure is recorded in the summary, and the summary is still returned
            // rather than thrown.
            summary.Errors++;
            summary.Error = ex.Message;
        }
        finally
        {
            summary.Cancelled = cts.IsCancellationRequested;
            summary.Seconds = Math.Round(clock.Elapsed.TotalSeconds, 1);
            _settings?.Update(d => d.LastScan = DateTime.Now.ToString("yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture));
            // _cts is cleared before Dispose; a Cancel() that races in anyway is absorbed by its
            // ObjectDisposedException catch.
            _cts = null;
            cts.Dispose();
            // The slot is released last, so a new run cannot replace _cts while this run is still
            // tearing it down.
            Volatile.Write(ref _active, 0);
        }
        return summary;
    }

    /// <summary>
    /// Enumeration test seam: the policy walk collected into a list for a single target.
    /// </summary>
    internal List<(string Path, long Size)> Enumerate(ScanTarget target, CancellationToken ct = default)
    {
        var found = new List<(string, long)>();
        Enumerate(target, new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                  (p, s) => found.Add((p, s)), ct);
        return found;
    }

    private void Enumerate(ScanTarget target, HashSet<string> visited,
                           Action<string, long> sink, CancellationToken ct)
    {
        // A file target goes straight to the sink without ScanFilters.Wants.
        if (File.Exists(target.Path))
        {
            try { sink(target.Path, new FileInfo(target.Path).Length); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* unreadable */ }
            return;
        }
        var stack = new Stack<(string Dir, int Depth)>();
        stack.Push((target.Path, 0));
        while (stack.Count > 0 && !ct.IsCancellationRequested)
        {
            var (dir, depth) = stack.Pop();
            var norm = ScanPolicy.Normalize(dir);
            // visited is shared across the targets of one scan, so overlapping targets walk each
            // directory only once.
            if (!visited.Add(norm)) continue;
            IEnumerator<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", WalkOptions)
                                                .GetEnumerator();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                continue; // disappeared / inaccessible root
            }
            using (entries)
            {
                while (true)
                {
                    FileSystemInfo entry;
                    try
                    {
                        if (!entries.MoveNext()) break;
                        entry = entries.Current;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // The enumerator cannot be resumed after it throws, so the rest of this
                        // directory is abandoned.
                        break; // mid-walk failure in this subtree: skip the remainder of it
                    }
                    try
                    {
                        if (entry is DirectoryInfo subdir)
                        {
                            // The root has depth 0. With MaxDepth 1, files in the root and in its
                            // immediate subdirectories are visited, and nothing deeper.
                            if (target.MaxDepth is { } max && depth >= max) continue;
                            if (target.Filtered && ScanFilters.SkipDirectory(subdir.Name, subdir.FullName)) continue;
                            if (_policy.IsExcluded(subdir.FullName)) continue;
                            stack.Push((subdir.FullName, depth + 1));
                        }
                        else if (entry is FileInfo file)
                        {
                            if (ScanFilters.Wants(file.Name, file.Length, target))
                                sink(file.FullName, file.Length);
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* unreadable entry */ }
                }
            }
        }
    }

    private IEnumerable<string> FullWalk(CancellationToken ct)
    {
        var roots = DriveInfo.GetDrives()
                             .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
                             .Select(d => d.RootDirectory.FullName);
        return WalkAll(roots, ct);
    }

    /// <summary>
    /// Streaming recursive file enumeration: memory is proportional to directory depth, never
    /// to the number of files — a full-drive scan can encounter millions of files and must not
    /// materialise their paths up front.
    /// Per-directory semantics: exclusion pruning, reparse skipping,
    /// tolerance of root disappearance and mid-walk failures.
    /// </summary>
    internal IEnumerable<string> WalkAll(IEnumerable<string> roots, CancellationToken ct)
    {
        // Roots are reversed so the first root is popped first.
        var stack = new Stack<string>(roots.Reverse());
        while (stack.Count > 0 && !ct.IsCancellationRequested)
        {
            var dir = stack.Pop();
            IEnumerator<FileSystemInfo> entries;
            try
            {
                entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", WalkOptions)
                                                .GetEnumerator();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                continue; // disappeared / inaccessible root or subtree
            }
            var subdirectories = new List<string>();
            var files = new List<string>();
            using (entries)
            {
                while (true)
                {
                    FileSystemInfo entry;
                    try
                    {
                        if (!entries.MoveNext()) break;
                        entry = entries.Current;
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        break; // mid-walk failure: skip the remainder of this subtree
                    }
                    // Excluded directories are pruned here, so nothing beneath them is walked.
                    if (entry is DirectoryInfo) { if (!_policy.IsExcluded(entry.FullName)) subdirectories.Add(entry.FullName); }
                    else files.Add(entry.FullName);
                }
            }
            // Files are yielded only after the enumerator is disposed, so no directory handle
            // stays open while consumers scan.
            foreach (var file in files) yield return file;
            // Pushing in reverse makes subdirectories pop in enumeration order.
            for (var i = subdirectories.Count - 1; i >= 0; i--) stack.Push(subdirectories[i]);
        }
    }

    private void Scan(ScanKind kind, List<string> paths, bool pro,
                      IProgress<ScanProgress>? progress, Action<ScanResult>? onThreat,
                      ScanSummary summary, System.Diagnostics.Stopwatch clock,
                      CancellationToken ct)
    {
        // Per-file cost units (fixed per-file cost + size) drive the progress fraction and
        // the remaining-time estimate.
        var sizes = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // This stays null for Full scans because the total is unknown, so no fraction or remaining
        // time is reported.
        long? totalCost = null;
        double lastEmit = 0.0;

        void OnEnumerated(string path, long size)
        {
            // Keys compare case-insensitively, so a path seen twice counts once and its last size
            // wins.
            sizes[path] = size;
            var e = clock.Elapsed.TotalSeconds;
            if (e - lastEmit > EmitInterval)
            {
                lastEmit = e;
                progress?.Report(new ScanProgress(ScanPhase.Collecting, kind, sizes.Count, 0, null, 0, 0,
                                                  path, e));
            }
        }

        IEnumerable<string> files;
        if (kind == ScanKind.Full)
        {
            files = FullWalk(ct);
        }
        else
        {
            IEnumerable<ScanTarget> targets;
            if (kind == ScanKind.Quick)
            {
                // Process executables are recorded with size 0 first; if a target walk reaches the
                // same path, its real size overwrites the 0.
                targets = Locations.QuickTargets();
                // running-process executables, size unknown (zero)
                foreach (var exe in _processes.RunningExecutables())
                    sizes[exe] = 0;
            }
            else
            {
                targets = paths.Select(p => new ScanTarget(p, null, true, false));
            }
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in targets)
            {
                // Cancelling during collection returns before scanning, so Total stays unset and
                // no final scanning report is sent.
                if (ct.IsCancellationRequested) return;
                Enumerate(t, visited, OnEnumerated, ct);
            }
            // drop zero-size entries whose file no longer exists
            foreach (var (k, v) in sizes.ToList())
                if (v == 0 && !File.Exists(k)) sizes.Remove(k);
            summary.Total = sizes.Count; // >= scannable count (harmless-named excluded at scan time)
            // The floor of 1 keeps an empty inventory from dividing by zero. Files of 100 and 0
            // bytes give (100 + 65,536) + (0 + 65,536) = 131,172.
            totalCost = Math.Max(1L, sizes.Values.Sum(s => s + PerFileCost));
            // This is a snapshot of the keys. From here on, sizes is only read, by Accumulate.
            files = [.. sizes.Keys];             // targeted scans are bounded by inventory size
        }

        var processedLock = new object();
        int processed = 0;
        long costDone = 0;
        double scanStart = clock.Elapsed.TotalSeconds;
        double ema = 0, lastT = scanStart, fractionShown = 0;
        long lastCost = 0;

        void Emit(string current, bool force = false)
        {
            var e = clock.Elapsed.TotalSeconds;
            if (!force && e - lastEmit < EmitInterval) return;
            var dt = e - lastT;
            if (dt > 0)
            {
                var rate = (costDone - lastCost) / dt;
                // This is an exponential average weighting the newest rate at 0.15. With ema 1,000
                // and rate 2,000 it becomes 1,150. An ema of 0 is reseeded from the next rate.
                ema = ema == 0 ? rate : 0.85 * ema + 0.15 * rate;
                lastCost = costDone;
                lastT = e;
            }
            double? fraction = null, remaining = null;
            if (totalCost is > 0)
            {
                // monotonic: the fraction must never decrease
                fraction = Math.Max(fractionShown, Math.Min(1.0, (double)costDone / totalCost.Value));
                fractionShown = fraction.Value;
                // suppress the estimate until the rate has had time to stabilise
                if (e - scanStart >= 0.5 && ema > 0 && fraction < 1.0)
                {
                    // Remaining seconds equal the remaining cost units divided by the averaged
                    // units per second.
                    remaining = Math.Max(0, (totalCost.Value - costDone) / ema);
                }
            }
            lastEmit = e;
            // When Total is unset (Full scans), the processed count stands in as the total.
            progress?.Report(new ScanProgress(ScanPhase.Scanning, kind, summary.Total ?? processed,
                                              processed, summary.Total, summary.Scanned,
                                              summary.Threats.Count, current, e, fraction, remaining));
        }

        void Accumulate(ScanResult res)
        {
            // Paths missing from sizes, such as every path in a Full scan, are costed at
            // PerFileCost only.
            sizes.TryGetValue(res.Path, out var size);
            processed++;
            costDone += size + PerFileCost;
            // Errored and skipped results, including cancelled ones, are not counted as scanned.
            if (res.Error.Length > 0) summary.Errors++;
            else if (res.Skipped.Length == 0) summary.Scanned += 1 + res.Members; // +1 + member count
            if (res.IsThreat)
            {
                summary.Threats.Add(res);
                // The callback runs under processedLock, so threat handling is serialised and
                // other workers wait until it returns.
                try { onThreat?.Invoke(res); }
                catch (Exception) { summary.Errors++; } // quarantine failure: count, keep scanning
            }
        }

        try
        {
            // NoBuffering makes workers pull one path at a time, so the streaming walk is not read
            // ahead into chunks.
            Parallel.ForEach(
                Partitioner.Create(files, EnumerablePartitionerOptions.NoBuffering),
                new ParallelOptions { MaxDegreeOfParallelism = MaxDegreeOfParallelism, CancellationToken = ct },
                path =>
                {
                    var res = SafeScan(path, pro, ct);
                    // Accumulate and Emit mutate shared counters and the summary, so they must run
                    // under the lock.
                    lock (processedLock)
                    {
                        Accumulate(res);
                        Emit(path);
                    }
                });
        }
        catch (OperationCanceledException) { /* cancelled */ }
        // always emit a final, coherent state after a cancel or late failure
        lock (processedLock) Emit("", force: true);
    }

    private ScanResult SafeScan(string path, bool pro, CancellationToken ct)
    {
        // Cooperative cancellation before each file: a Stop request drains queued workers
        // instead of scanning every remaining file.
        if (ct.IsCancellationRequested) return new ScanResult { Path = path, Skipped = "cancelled" };
        // The engine's cancellation becomes a skipped result, so Parallel.ForEach is not faulted
        // by it.
        try { return _engine.ScanFile(path, pro, ct); }
        catch (OperationCanceledException) { return new ScanResult { Path = path, Skipped = "cancelled" }; }
        catch (Exception ex) { return new ScanResult { Path = path, Error = ex.Message }; }
    }
}

public sealed class ProRequiredException(string message) : Exception(message);
public sealed class ScanAlreadyRunningException() : InvalidOperationException("A scan is already running");
