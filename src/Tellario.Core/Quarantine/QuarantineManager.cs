/*
 * Moves flagged files into a quarantine folder under a random id, tightens their access rights and
 * records each one in a JSON index, and later restores or deletes them. Every public operation
 * holds one lock and reloads the index from disk, so each read-modify-write of the index is
 * serialized within this instance. A failed index write after the file move is rolled back, and
 * failed restores, or deletes that still fail after unlocking, lock the stored file down again.
 */
using System.Globalization;
using Tellario.Core.Engine;
using Tellario.Core.Infrastructure;
using Tellario.Core.Policy;
using Tellario.Core.Processes;

namespace Tellario.Core.Quarantine;

public sealed class QuarantineManager : IQuarantineStore
{
    private readonly AppPaths _paths;
    private readonly ScanPolicy _policy;
    private readonly IAclLocker _locker;
    private readonly IProcessController _processes;
    private readonly object _lock = new();

    public QuarantineManager(AppPaths paths, ScanPolicy policy, IAclLocker? locker = null,
        IProcessController? processes = null)
    {
        _paths = paths;
        _policy = policy;
        // Without an injected locker, Windows gets the icacls-based locker and other systems get
        // one that does nothing.
        _locker = locker ?? (OperatingSystem.IsWindows() ? new IcaclsAclLocker() : new NoopAclLocker());
        _processes = processes ?? new ProcessController(policy.SystemRoot, null);
    }

    private List<QuarantineEntry> LoadItems() =>
        JsonStore.Read(_paths.QuarantineIndex, new List<QuarantineEntry>());

    private void SaveItems(List<QuarantineEntry> items) => JsonStore.WriteAtomic(_paths.QuarantineIndex, items);

    public IReadOnlyList<QuarantineEntry> List()
    {
        // The timestamp format sorts chronologically as a plain ordinal string, so the newest
        // entries come first.
        lock (_lock) return LoadItems().OrderByDescending(e => e.Timestamp, StringComparer.Ordinal).ToList();
    }

    public QuarantineEntry Get(string id)
    {
        lock (_lock)
        {
            // Restore and Delete call this while already holding the lock, which works because C#
            // locks are reentrant on the same thread.
            return LoadItems().FirstOrDefault(e => e.Id == id)
                   ?? throw new QuarantineException("Quarantine item not found");
        }
    }

    public QuarantineEntry QuarantineFile(ScanResult result, bool terminate = true)
    {
        lock (_lock)
        {
            string path = result.Path;
            if (!File.Exists(path)) throw new QuarantineException("File no longer exists: " + path);

            if (_policy.IsSelfExcluded(path))
                throw new QuarantineException("Refusing to quarantine Tellario's own files");

            string name = Path.GetFileName(path);
            // A protected process name is refused only inside the system root; the same name
            // elsewhere can be quarantined.
            if (ProtectedProcesses.Names.Contains(name) && _policy.IsInSystemRoot(path))
                throw new QuarantineException("Refusing to quarantine protected system file " + name);

            // When requested, processes tied to the path are ended before the move, and their ids
            // go into the entry.
            IReadOnlyList<int> killed = terminate ? _processes.TerminateForPath(path) : [];
            // An empty hash in the result means the hash is computed here, from the file at its
            // original path.
            string sha256 = result.Sha256.Length > 0 ? result.Sha256 : FileHasher.Sha256Hex(path);
            string id = Guid.NewGuid().ToString();
            string storedAs = Path.Combine(_paths.QuarantineDir, id + ".locked");

            Directory.CreateDirectory(_paths.QuarantineDir);
            long size = new FileInfo(path).Length;

            // A failed move may leave a copy at the destination; CleanupPartial removes it only if
            // the source still exists.
            try { File.Move(path, storedAs); }
            catch (UnauthorizedAccessException ex) { CleanupPartial(path, storedAs); throw new NeedsElevationException(ex.Message, ex); }
            catch (IOException ex) { CleanupPartial(path, storedAs); throw new QuarantineException("Could not move file: " + ex.Message, ex); }

            _locker.LockDown(storedAs);

            var entry = new QuarantineEntry
            {
                Id = id,
                OriginalPath = path,
                Sha256 = sha256,
                ThreatName = result.ThreatName,
                YaraRule = result.YaraRule,
                Detection = result.Detection == DetectionKind.None ? "" : result.Detection.ToString().ToLowerInvariant(),
                Score = result.Score,
                Reasons = [.. result.Reasons],
                Timestamp = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                Size = size,
                StoredAs = Path.GetFileName(storedAs),
                TerminatedPids = [.. killed],
            };

            // If the index cannot be written, the file is unlocked and moved back, and the index
            // error is thrown even when that rollback fails.
            try
            {
                var items = LoadItems();
                items.Add(entry);
                SaveItems(items);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                try { _locker.Unlock(storedAs); File.Move(storedAs, path); }
                catch (Exception rollbackEx) when (rollbackEx is IOException or UnauthorizedAccessException) { }
                throw new QuarantineException("Could not update the quarantine index: " + ex.Message, ex);
            }
            return entry;
        }
    }

    public string Restore(string id)
    {
        lock (_lock)
        {
            var entry = Get(id);
            string file = Path.Combine(_paths.QuarantineDir, entry.StoredAs);
            if (!File.Exists(file)) throw new QuarantineException("Quarantined file is missing from disk");

            _locker.Unlock(file);
            string dest = entry.OriginalPath;
            // On failure the stored file is locked down again and its entry is kept, since the
            // file stays in quarantine.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest))
                {
                    string dir = Path.GetDirectoryName(dest)!;
                    string stem = Path.GetFileNameWithoutExtension(dest);
                    string ext = Path.GetExtension(dest);
                    // Example: if report.pdf and report.restored1.pdf both exist, n ends at 2 and
                    // the file goes to report.restored2.pdf.
                    int n = 1;
                    while (File.Exists(Path.Combine(dir, $"{stem}.restored{n}{ext}"))) n++;
                    dest = Path.Combine(dir, $"{stem}.restored{n}{ext}");
                }
                File.Move(file, dest);
            }
            catch (UnauthorizedAccessException ex) { _locker.LockDown(file); throw new NeedsElevationException(ex.Message, ex); }
            catch (IOException ex) { _locker.LockDown(file); throw new QuarantineException("Could not restore file: " + ex.Message, ex); }

            // The entry is dropped only after the move succeeded, and the restored path, possibly
            // renamed, is returned.
            SaveItems(LoadItems().Where(e => e.Id != id).ToList());
            return dest;
        }
    }

    public void Delete(string id)
    {
        lock (_lock)
        {
            var entry = Get(id);
            string file = Path.Combine(_paths.QuarantineDir, entry.StoredAs);
            // A stored file already gone from disk still has its entry removed.
            if (File.Exists(file))
            {
                try { File.Delete(file); }
                catch (UnauthorizedAccessException)
                {
                    // A delete refused by access rights is retried once after unlocking, and a
                    // second refusal locks the file again.
                    _locker.Unlock(file);
                    try { File.Delete(file); }
                    catch (UnauthorizedAccessException ex) { _locker.LockDown(file); throw new NeedsElevationException(ex.Message, ex); }
                }
            }
            SaveItems(LoadItems().Where(e => e.Id != id).ToList());
        }
    }

    private static void CleanupPartial(string src, string dest)
    {
        // If the source is gone, the destination is the only copy and is kept.
        try { if (File.Exists(src) && File.Exists(dest)) File.Delete(dest); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
