/*
 * Wraps one recursive FileSystemWatcher per existing folder and turns its create, change and
 * rename notifications into a single PathChanged event tagged with a FileEventKind. Watcher errors
 * go to Overflow when the internal buffer overflowed and to Failed otherwise, with the watched
 * folder. Setup failures for a folder are routed the same way. The watcher list is shared under a
 * lock: Stop snapshots and clears it, then disables and disposes each watcher, and Dispose just
 * calls Stop. Subscriber exceptions are swallowed so the watcher callbacks keep running.
 */
namespace Tellario.Core.Protection;

/// <summary>
/// The real <see cref="IFileEventSource"/>. Raises <see cref="IFileEventSource.PathChanged"/>
/// for new, changed and moved files. A watcher error is reported through
/// <see cref="IFileEventSource.Overflow"/> or <see cref="IFileEventSource.Failed"/> rather than
/// being dropped silently.
/// </summary>
internal sealed class FileSystemWatcherSource : IFileEventSource, IDisposable
{
    private readonly object _lock = new();
    private readonly List<FileSystemWatcher> _watchers = [];

    public event Action<string, FileEventKind>? PathChanged;
    public event Action<string>? Overflow;
    public event Action<string, string>? Failed;

    /// <summary>Watches each existing folder and its subfolders; returns how many are watched.</summary>
    public int Start(IEnumerable<string> folders)
    {
        var started = 0;
        foreach (var folder in folders)
        {
            // Missing folders are skipped without raising Failed and are not counted in the
            // returned number.
            if (!Directory.Exists(folder)) continue;

            FileSystemWatcher? watcher = null;
            try
            {
                watcher = new FileSystemWatcher(folder)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                                   | NotifyFilters.LastWrite | NotifyFilters.Size,
                };
                watcher.Created += OnCreated;
                watcher.Changed += OnChanged;
                watcher.Renamed += OnRenamed;
                // The lambda captures this iteration's folder, so an error reports the watched
                // root rather than the path that changed.
                watcher.Error += (_, e) => OnError(folder, e.GetException());
                // This is set only after every handler is attached, so each raised event already
                // has a handler.
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // The watcher is null if the constructor threw; a half-configured watcher is
                // disposed here instead of being kept.
                watcher?.Dispose();
                OnError(folder, ex);
                continue;
            }

            // Only fully enabled watchers are recorded, so Stop disposes exactly these.
            lock (_lock) _watchers.Add(watcher);
            started++;
        }
        return started;
    }

    public void Stop()
    {
        List<FileSystemWatcher> old;
        lock (_lock)
        {
            // The list is copied and cleared under the lock and the watchers are shut down outside
            // it, so a second Stop finds an empty list and does nothing.
            old = _watchers.ToList();
            _watchers.Clear();
        }
        foreach (var w in old)
        {
            // Disabling can throw if the watcher is already disposed or on an IO failure, but
            // Dispose still runs.
            try { w.EnableRaisingEvents = false; }
            catch (Exception ex) when (ex is ObjectDisposedException or IOException) { }
            w.Dispose();
        }
    }

    public void Dispose() => Stop();

    private void Raise(string path, FileEventKind kind)
    {
        try { PathChanged?.Invoke(path, kind); }
        catch (Exception) { } // a subscriber failing must not silence the watchers
    }

    private void OnError(string folder, Exception exception)
    {
        try
        {
            // An overflow means notifications were dropped, so it is kept apart from other
            // failures, which pass on only the exception message.
            if (exception is InternalBufferOverflowException) Overflow?.Invoke(folder);
            else Failed?.Invoke(folder, exception.Message);
        }
        catch (Exception) { }
    }

    private void OnCreated(object sender, FileSystemEventArgs e) => Raise(e.FullPath, FileEventKind.Created);

    private void OnChanged(object sender, FileSystemEventArgs e) => Raise(e.FullPath, FileEventKind.Changed);

    /// <summary>
    /// Only the new full path is passed on as Moved; the old name is discarded.
    /// </summary>
    private void OnRenamed(object sender, RenamedEventArgs e) => Raise(e.FullPath, FileEventKind.Moved);
}
