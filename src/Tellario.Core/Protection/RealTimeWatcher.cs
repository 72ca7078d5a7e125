/*
 * Turns native file-change events into per-file calls to onFile, all made from one background
 * thread. Push filters each event: it queues directories for a full walk and gives files a due
 * time in _pending, which later events push back. Overflowed folders are queued for a walk that
 * picks up only recently written files. Each worker pass drains both queues into _pending and then
 * handles the entries that are due. A file is scanned only if its write time or size differs from
 * its last scan and it has stopped growing and can be opened.
 */
using System.Collections.Concurrent;
using Tellario.Core.Policy;
using Tellario.Core.Scanning;

namespace Tellario.Core.Protection;

/// <summary>
/// Provider-neutral on-access monitor: it converts native file-change events
/// into debounced, stable, per-file scans.
/// </summary>
public sealed class RealTimeWatcher : IDisposable
{
    /// <summary>
    /// Used only by Walk, so that directory walks pass over entries that carry these attribute
    /// bits.
    /// </summary>
    internal const FileAttributes RecallOnOpen = (FileAttributes)0x40000;
    internal const FileAttributes RecallOnDataAccess = (FileAttributes)0x400000;

    /// <summary>
    /// Accept rejects any path ending with one of these, compared case-insensitively, for both
    /// native events and directory walks.
    /// </summary>
    private static readonly string[] SkipSuffixes = [".crdownload", ".part", ".partial", ".download"];

    /// <summary>
    /// Walks recurse without following reparse points, and IgnoreInaccessible keeps one unreadable
    /// subfolder from ending the whole walk.
    /// </summary>
    private static readonly EnumerationOptions Walk = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = true,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint | FileAttributes.Offline | RecallOnOpen | RecallOnDataAccess,
    };

    private readonly object _lock = new();
    private readonly ScanPolicy _policy;
    private readonly Action<string> _onFile;
    private readonly IFileEventSource _source;
    private readonly Func<IReadOnlyList<string>> _folders;
    private readonly RealTimeOptions _options;

    /// <summary>
    /// Maps a path to the TickCount64 value at which it becomes due. Each new event overwrites this
    /// value, so events at 1000 and 1300 with a 500 ms Debounce leave one entry due at 1800.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _pending =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentQueue<string> _newDirectories = new();
    private readonly ConcurrentQueue<string> _overflowed = new();
    /// <summary>
    /// Only the worker thread touches this map, so it is a plain Dictionary. It holds each file's
    /// write ticks and size as they were when the file was last scanned.
    /// </summary>
    private readonly Dictionary<string, (long Ticks, long Size)> _seen =
        new(StringComparer.OrdinalIgnoreCase);

    private Thread? _thread;
    private CancellationTokenSource? _cts;
    private volatile int _watchedFolders;

    public RealTimeWatcher(
        ScanPolicy policy,
        Action<string> onFile,
        Func<IReadOnlyList<string>>? folders = null,
        RealTimeOptions? options = null)
        : this(policy, onFile, new FileSystemWatcherSource(), folders ?? Locations.WatchedFolders,
            options ?? new RealTimeOptions())
    {
    }

    internal RealTimeWatcher(
        ScanPolicy policy,
        Action<string> onFile,
        IFileEventSource source,
        Func<IReadOnlyList<string>> folders,
        RealTimeOptions options)
    {
        _policy = policy;
        _onFile = onFile;
        _source = source;
        _folders = folders;
        _options = options;
        // Handlers are attached here, so events are handled whenever the source raises them, even
        // before the worker runs.
        _source.PathChanged += Push;
        _source.Overflow += folder =>
        {
            _overflowed.Enqueue(folder);
            Warning?.Invoke($"Event buffer overflow in {folder}: rescanning recently changed files");
        };
        _source.Failed += (folder, message) => Warning?.Invoke($"Cannot watch {folder}: {message}");
    }

    public event Action<string>? Warning;

    public bool Running
    {
        get
        {
            lock (_lock)
                return _thread is not null;
        }
    }

    public int WatchedFolderCount => _watchedFolders;

    public void Start()
    {
        lock (_lock)
        {
            if (_thread is not null) return;

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The folder list is fetched again on every Start, and the source's return value is
            // kept as the watched-folder count.
            _watchedFolders = _source.Start(_folders());

            _thread = new Thread(() => Worker(token))
            {
                IsBackground = true,
                Name = "tellario-realtime",
            };
            _thread.Start();
        }
    }

    public void Stop()
    {
        Thread? thread;
        CancellationTokenSource? cts;
        // Fields are taken and nulled under the lock, so when Stop is called concurrently, only
        // one call gets the thread to shut down.
        lock (_lock)
        {
            thread = _thread;
            cts = _cts;
            _thread = null;
            _cts = null;
        }

        if (thread is null) return;
        cts?.Cancel();
        _source.Stop();

        // The token source is disposed only if the worker exits within StopTimeout. A worker still
        // running may be waiting on its WaitHandle.
        if (thread.Join(_options.StopTimeout)) cts?.Dispose();

        _watchedFolders = 0;
        // _seen is kept, so after a restart, files that have not changed since their scan are
        // still skipped.
        _pending.Clear();
        while (_newDirectories.TryDequeue(out _))
        {
        }

        while (_overflowed.TryDequeue(out _))
        {
        }
    }

    public void Dispose()
    {
        Stop();
        _source.Dispose();
    }

    private void Push(string path, FileEventKind kind)
    {
        try
        {
            if (!Accept(path)) return;

            if (Directory.Exists(path))
            {
                // A deleted directory is dropped. Deleted files are still queued below, and
                // Process returns once it finds the file gone.
                if (kind != FileEventKind.Deleted) _newDirectories.Enqueue(path);

                return;
            }

            // The due time is now plus Debounce, which holds back a scan while writes keep
            // arriving.
            _pending[path] = Environment.TickCount64 + (long)_options.Debounce.TotalMilliseconds;
        }
        catch (Exception)
        {
            // A racing delete must not leak into the producer.
        }
    }

    private bool Accept(string path)
    {
        foreach (var suffix in SkipSuffixes)
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return false;

        return (!_options.IgnoreNoisyFolders || !ScanFilters.IsInSkippedFolder(path)) &&
            !_policy.IsExcluded(path);
    }

    private void Worker(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                DrainDirectories(token);
                DrainOverflows(token);

                var now = Environment.TickCount64;
                foreach (var pair in _pending)
                {
                    // Removal succeeds only while the value is unchanged, so a path that Push
                    // reschedules during this loop stays pending until its new due time.
                    if (pair.Value > now || !_pending.TryRemove(pair)) continue;
                    if (token.IsCancellationRequested) return;
                    Process(pair.Key, token);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // The loop reports any other error and carries on after the usual Tick delay.
                Warning?.Invoke($"Real-time worker error: {ex.Message}");
            }

            // Waits one Tick between passes but wakes at once on cancellation.
            if (CancelledDuring(token, _options.Tick)) return;
        }
    }

    private void DrainDirectories(CancellationToken token)
    {
        while (_newDirectories.TryDequeue(out var directory))
            AddFiles(directory, static _ => true, token);
    }

    private void DrainOverflows(CancellationToken token)
    {
        while (_overflowed.TryDequeue(out var directory))
        {
            // The cutoff is taken per folder, so a folder handled later in the drain gets a later
            // cutoff.
            var since = DateTime.UtcNow - _options.RecoveryWindow;
            AddFiles(directory, file => file.LastWriteTimeUtc >= since, token);
        }
    }

    private void AddFiles(string directory, Func<FileInfo, bool> filter, CancellationToken token)
    {
        var added = 0;
        try
        {
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*", Walk))
            {
                // No more than MaxFolderFiles files are queued per directory walk.
                if (token.IsCancellationRequested || added >= _options.MaxFolderFiles) break;
                if (!Accept(file.FullName) || !filter(file)) continue;

                // Files found by a walk are due at once, with no debounce.
                _pending[file.FullName] = Environment.TickCount64;
                added++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void Process(string path, CancellationToken token)
    {
        (long Ticks, long Size) snapshot;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return;
            snapshot = (info.LastWriteTimeUtc.Ticks, info.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        var key = ScanPolicy.Normalize(path);
        // Skips repeated events for a file whose write time and size match its last scan.
        if (_seen.TryGetValue(key, out var previous) && previous == snapshot) return;
        if (!WaitUntilStable(path, token)) return;

        try
        {
            var info = new FileInfo(path);
            // The stats are read again after the wait, since the file may have changed while it
            // settled.
            _seen[key] = (info.LastWriteTimeUtc.Ticks, info.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        // Clearing the whole cache keeps its size bounded; after that, unchanged files can be
        // scanned again.
        if (_seen.Count > _options.MaxSeen) _seen.Clear();

        try
        {
            _onFile(path);
        }
        catch (OperationCanceledException)
        {
            // Cancellation passes up to Worker, which ends the loop.
            throw;
        }
        catch (Exception ex)
        {
            Warning?.Invoke($"Real-time scan failed for {path}: {ex.Message}");
        }
    }

    private bool WaitUntilStable(string path, CancellationToken token)
    {
        // Each attempt reads the length, waits StablePoll and reads it again. If the two match and
        // the file opens for reading, the file counts as stable. Errors wait and retry. Once
        // StableAttempts run out, the file is dropped rather than rescheduled.
        for (var attempt = 0; attempt < _options.StableAttempts; attempt++)
        {
            if (token.IsCancellationRequested) return false;
            try
            {
                var first = new FileInfo(path).Length;
                if (CancelledDuring(token, _options.StablePoll)) return false;
                if (first != new FileInfo(path).Length) continue;

                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (CancelledDuring(token, _options.StablePoll)) return false;
            }
        }

        return false;
    }

    private static bool CancelledDuring(CancellationToken token, TimeSpan interval)
    {
        try
        {
            // Serves as a sleep that returns true early when the token is cancelled. A disposed
            // token source counts as cancelled.
            return token.WaitHandle.WaitOne(interval);
        }
        catch (ObjectDisposedException)
        {
            return true;
        }
    }
}
