using System.Collections.Concurrent;
using System.IO.Compression;
using Tellario.Core.Analysis;
using Tellario.Core.Archives;
using Tellario.Core.Infrastructure;
using Tellario.Core.Policy;
using Tellario.Core.Signatures;
using Tellario.Core.Trust;

namespace Tellario.Core.Engine;

/// <summary>
/// Decides about one file: known signature, then YARA rules, then PE and script heuristics; with Pro also every member
/// of a zip archive, unpacked into the scratch folder within <see cref="ArchiveLimits"/>. Thread-safe: scans run in parallel.
/// </summary>
public sealed class DetectionEngine
{
    private const int SuspiciousScore = 40;
    private const int MalwareScore = 70;
    private const int CacheCapacity = 10_000;

    private readonly Func<bool> _isPro;
    private readonly ITrustVerifier _trust;
    private readonly ArchiveLimits _limits;
    private readonly string _scratchDir;
    private readonly ConcurrentDictionary<string, (Stamp Stamp, ScanResult Result)> _cache = new(StringComparer.Ordinal);
    private volatile IRuleScanner? _rules;

    public DetectionEngine(ScanPolicy policy, Func<bool> isPro, SignatureStore? signatures, ITrustVerifier? trust,
        ArchiveLimits? limits, string scratchDir)
    {
        Policy = policy;
        _isPro = isPro;
        Signatures = signatures ?? new SignatureStore();
        _trust = trust ?? (OperatingSystem.IsWindows() ? new AuthenticodeVerifier() : new NullTrustVerifier());
        _limits = limits ?? new ArchiveLimits();
        _scratchDir = scratchDir;
    }

    public ScanPolicy Policy { get; }

    public SignatureStore Signatures { get; }

    public void SetRuleScanner(IRuleScanner scanner) => _rules = scanner;

    /// <summary>Loads a signatures.json and makes it the active set; on failure the active set stays.</summary>
    public bool TryReloadSignatures(string path, out string error)
    {
        try
        {
            Signatures.Replace(SignatureDatabase.Load(path));
            error = "";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or System.Text.Json.JsonException)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Whole days since the active signature set was published; null when it carries no timestamp.</summary>
    public int? SignatureAgeDays(DateTimeOffset? now = null) =>
        Signatures.Current.Timestamp is { } stamp
            ? Math.Max(0, (int)((now ?? DateTimeOffset.UtcNow) - stamp).TotalDays)
            : null;

    /// <param name="pro">Whether archives are opened; null asks the licence.</param>
    /// <param name="cacheAllowed">Reuse the last result for this path while its size and write time are unchanged.</param>
    public ScanResult ScanFile(string path, bool? pro = null, CancellationToken ct = default, bool cacheAllowed = false)
    {
        var result = new ScanResult { Path = path };
        if (Policy.IsExcluded(path))
        {
            result.Skipped = "excluded";
            return result;
        }

        try
        {
            var info = new FileInfo(path);
            var stamp = new Stamp(info.Length, info.LastWriteTimeUtc, pro ?? _isPro(), Signatures.Current, _rules);
            if (cacheAllowed && _cache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
            {
                return cached.Result;
            }

            result.Sha256 = FileHasher.Sha256Hex(path);
            if (!Judge(path, Path.GetFileName(path), stamp.Size, result.Sha256, result) && stamp.Pro && IsZip(path))
            {
                ScanArchive(path, "", 1, new Budget(), result, ct);
            }

            if (cacheAllowed)
            {
                if (_cache.Count >= CacheCapacity) _cache.Clear();
                _cache[path] = (stamp, result);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            result.Error = ex.Message;
        }

        return result;
    }

    /// <summary>Judges one file on disk (<paramref name="name"/> gives its extension); fills in
    /// <paramref name="result"/> and returns true when it is a threat.</summary>
    private bool Judge(string file, string name, long size, string sha256, ScanResult result)
    {
        if (Signatures.Current.TryFind(Convert.FromHexString(sha256), out var signature))
        {
            Flag(result, Verdict.Malware, DetectionKind.Signature, signature.Name, signature.Severity,
                ["Known threat signature: " + signature.Name]);
            return true;
        }

        var match = _rules?.Match(file, size) ?? RuleMatch.None;
        if (match.IsMatch)
        {
            result.YaraRule = match.Rule;
            Flag(result, Verdict.Malware, DetectionKind.Yara, match.Rule, 100, ["YARA rule matched: " + match.Rule]);
            return true;
        }

        var reasons = new List<string>();
        int score = 0;
        string kind = "";
        if (StartsWith(file, "MZ"u8))
        {
            score += PeHeuristics.Analyze(file, reasons);
            kind = "PE";
        }

        var scriptKind = ScriptHeuristics.KindOf(Path.GetExtension(name).ToLowerInvariant());
        if (scriptKind != ScriptKind.None)
        {
            score += ScriptHeuristics.Analyze(file, scriptKind, reasons);
            kind = "Script";
        }

        // A file with a trusted publisher signature is not judged by heuristics.
        if (score < SuspiciousScore || _trust.IsTrusted(file)) return false;

        Flag(result, score >= MalwareScore ? Verdict.Malware : Verdict.Suspicious, DetectionKind.Heuristic,
            "Heuristic." + kind, Math.Min(score, 100), reasons);
        return true;
    }

    private static void Flag(ScanResult result, Verdict verdict, DetectionKind kind, string threat, int score,
        List<string> reasons)
    {
        result.Verdict = verdict;
        result.Detection = kind;
        result.ThreatName = threat;
        result.Score = score;
        result.Reasons = reasons;
    }

    /// <summary>Unpacks and judges each member of a zip (nested zips up to MaxDepth); stops at the first threat,
    /// which is reported on <paramref name="result"/> with Inner naming the member.</summary>
    private void ScanArchive(string archive, string prefix, int depth, Budget budget, ScanResult result,
        CancellationToken ct)
    {
        using var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        ZipArchive zip;
        List<ZipArchiveEntry> entries;
        try
        {
            zip = new ZipArchive(stream, ZipArchiveMode.Read);
            entries = [.. zip.Entries.Where(e => e.Name.Length > 0)];
        }
        catch (InvalidDataException)
        {
            return; // not a readable zip: judged as a plain file only
        }

        using (zip)
        {
            long declared = entries.Sum(e => e.Length);
            long packed = Math.Max(1, entries.Sum(e => e.CompressedLength));
            string? over = budget.Entries + entries.Count > _limits.MaxEntries ? $"more than {_limits.MaxEntries} entries"
                : budget.Bytes + declared > _limits.MaxTotalBytes ? $"more than {_limits.MaxTotalBytes} bytes unpacked"
                : declared / packed > _limits.MaxRatio ? $"compression ratio above {_limits.MaxRatio}"
                : null;
            if (over is not null)
            {
                result.Reasons.Add($"Archive {(prefix.Length > 0 ? prefix.TrimEnd('/') + " " : "")}not unpacked: {over}");
                return;
            }

            budget.Entries += entries.Count;
            budget.Bytes += declared;
            Directory.CreateDirectory(_scratchDir);
            foreach (var entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                string inner = prefix + entry.FullName;
                string temp = Path.Combine(_scratchDir, Guid.NewGuid().ToString("N"));
                try
                {
                    if (!Unpack(entry, temp)) continue;
                    result.Members++;
                    if (Judge(temp, entry.Name, entry.Length, FileHasher.Sha256Hex(temp), result))
                    {
                        result.Inner = inner;
                        return;
                    }

                    if (depth < _limits.MaxDepth && IsZip(temp))
                    {
                        ScanArchive(temp, inner + "/", depth + 1, budget, result, ct);
                        if (result.IsThreat) return;
                    }
                }
                finally
                {
                    File.Delete(temp);
                }
            }
        }
    }

    /// <summary>Writes a member to <paramref name="target"/>; false when it cannot be unpacked (unsupported, encrypted,
    /// corrupt) or inflates beyond the size the archive declares for it.</summary>
    private static bool Unpack(ZipArchiveEntry entry, string target)
    {
        try
        {
            using var source = entry.Open();
            using var file = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer)) > 0)
            {
                total += read;
                if (total > entry.Length) return false;
                file.Write(buffer, 0, read);
            }

            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException)
        {
            return false;
        }
    }

    private static bool IsZip(string path) => StartsWith(path, "PK\u0003\u0004"u8);

    private static bool StartsWith(string path, ReadOnlySpan<byte> magic)
    {
        Span<byte> head = stackalloc byte[magic.Length];
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false) == head.Length && head.SequenceEqual(magic);
    }

    private readonly record struct Stamp(long Size, DateTime Written, bool Pro, SignatureDatabase Signatures, IRuleScanner? Rules);

    /// <summary>What one top-level archive has unpacked so far, across nesting.</summary>
    private sealed class Budget
    {
        public int Entries;
        public long Bytes;
    }
}
