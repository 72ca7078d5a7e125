/*
 * Turns a signatures.json document into an immutable lookup table of SHA-256 hashes. Parse decodes
 * each 64-character hex key and stores equal SignatureInfo values once. It then sorts the hashes
 * and packs them into one flat byte array, with a parallel array of info indexes. TryFind
 * binary-searches that flat array, so a lookup takes O(log n) comparisons with no per-hash
 * objects.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;

namespace Tellario.Core.Signatures;

public sealed class SignatureDatabase
{
    private const int HashSize = SHA256.HashSizeInBytes; // 32

    private readonly byte[] _hashes; // sorted, _infoIds.Length * HashSize, no duplicates
    private readonly int[] _infoIds; // index into _infos, parallel to _hashes
    /// <summary>
    /// Holds distinct infos only, so many hashes can point at one entry.
    /// </summary>
    private readonly SignatureInfo[] _infos;

    private SignatureDatabase(byte[] hashes, int[] infoIds, SignatureInfo[] infos, string version, DateTimeOffset? timestamp)
    {
        _hashes = hashes;
        _infoIds = infoIds;
        _infos = infos;
        Version = version;
        Timestamp = timestamp;
    }

    /// <summary>
    /// Has no hashes, so TryFind returns false for every input.
    /// </summary>
    public static SignatureDatabase Empty { get; } = new SignatureDatabase([], [], [], "unknown", null);

    public string Version { get; }

    public DateTimeOffset? Timestamp { get; }

    public int Count => _infoIds.Length;

    /// <summary>
    /// Reads a signatures.json document: either <c>{ "hashes": { "&lt;sha256 hex&gt;": "&lt;name&gt;" } }</c>
    /// or the extended form where each value is an object with <c>name</c>/<c>family</c>/<c>severity</c>.
    /// </summary>
    public static SignatureDatabase Load(string path)
    {
        // The share flags let others write, replace or delete the file while it is being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return Parse(stream);
    }

    public static SignatureDatabase Parse(Stream json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        // Only a missing or non-object root or 'hashes' raises this. Malformed JSON already fails
        // inside JsonDocument.Parse.
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object || !root.TryGetProperty("hashes", out var hashes) || hashes.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            throw new InvalidDataException("signatures.json has no 'hashes' object.");
        }

        string version = root.TryGetProperty("version", out var versionElement) && versionElement.ValueKind == System.Text.Json.JsonValueKind.String
            ? versionElement.GetString() ?? "unknown" : "unknown";
        DateTimeOffset? timestamp = null;
        // AssumeUniversal treats a timestamp without an offset as UTC. An unparseable string
        // leaves Timestamp null.
        if (root.TryGetProperty("timestamp", out var timestampElement) && timestampElement.ValueKind == System.Text.Json.JsonValueKind.String
            && DateTimeOffset.TryParse(timestampElement.GetString(), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
        {
            timestamp = parsed;
        }

        var infoIndex = new Dictionary<SignatureInfo, int>();
        var infos = new List<SignatureInfo>();
        var pairs = new List<(byte[] Hash, int InfoId)>(hashes.GetPropertyCount());

        foreach (var entry in hashes.EnumerateObject())
        {
            // Keys of any other length, such as a 40-character hex string, are skipped silently.
            if (entry.Name.Length != HashSize * 2)
            {
                continue;
            }

            byte[] hash;
            try
            {
                // Accepts upper- or lower-case hex, so keys differing only in case decode to the
                // same bytes. Non-hex characters throw and the entry is skipped.
                hash = Convert.FromHexString(entry.Name);
            }
            catch (FormatException)
            {
                continue;
            }

            // The defaults stay when the value is an object lacking fields or any JSON kind other
            // than object or string. A string value overrides only the name.
            string name = "Known malware";
            string family = "";
            int severity = 100;
            if (entry.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (entry.Value.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    name = nameEl.GetString() ?? name;
                }

                if (entry.Value.TryGetProperty("family", out var familyEl) && familyEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    family = familyEl.GetString() ?? "";
                }

                if (entry.Value.TryGetProperty("severity", out var severityEl) && severityEl.TryGetInt32(out var value))
                {
                    // Out-of-range severities are pulled into 1..100; for example, 0 becomes 1 and
                    // 250 becomes 100.
                    severity = Math.Clamp(value, 1, 100);
                }
            }
            else if (entry.Value.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                name = entry.Value.GetString() ?? name;
            }

            var info = new SignatureInfo(name, family, severity);
            // Entries whose info is equal under SignatureInfo's equality reuse one id, so that
            // info is stored once.
            if (!infoIndex.TryGetValue(info, out int id))
            {
                id = infos.Count;
                infos.Add(info);
                infoIndex[info] = id;
            }

            pairs.Add((hash, id));
        }

        // Lexicographic byte order, the same ordering TryFind's SequenceCompareTo depends on for
        // the binary search.
        pairs.Sort(static (a, b) => a.Hash.AsSpan().SequenceCompareTo(b.Hash));

        byte[] sortedHashes = new byte[pairs.Count * HashSize];
        int[] sortedIds = new int[pairs.Count];
        int unique = 0;
        for (int i = 0; i < pairs.Count; i++)
        {
            // Duplicate hashes are adjacent after sorting, and only the first is kept. List.Sort
            // is unstable, so file order does not decide which entry's info survives.
            if (i > 0 && pairs[i].Hash.AsSpan().SequenceEqual(pairs[i - 1].Hash))
            {
                continue;
            }

            pairs[i].Hash.CopyTo(sortedHashes, unique * HashSize);
            sortedIds[unique++] = pairs[i].InfoId;
        }

        // Trims the slack left by skipped duplicates, so Count equals the number of distinct
        // hashes.
        Array.Resize(ref sortedHashes, unique * HashSize);
        Array.Resize(ref sortedIds, unique);

        return new SignatureDatabase(sortedHashes, sortedIds, [.. infos], version, timestamp);
    }

    public bool TryFind(ReadOnlySpan<byte> hash, [NotNullWhen(true)] out SignatureInfo? info)
    {
        info = null;
        // Only 32-byte inputs can match.
        if (hash.Length != HashSize)
        {
            return false;
        }

        int low = 0, high = Count - 1;
        while (low <= high)
        {
            // The unsigned shift gives the correct midpoint even if low + high overflows int.
            int mid = (low + high) >>> 1;
            // A negative result means the stored hash sorts before the query, so the search moves
            // right. For example, with Count 5 the first probe is index 2.
            int comparison = _hashes.AsSpan(mid * HashSize, HashSize).SequenceCompareTo(hash);
            if (comparison == 0)
            {
                info = _infos[_infoIds[mid]];
                return true;
            }

            if (comparison < 0)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }

        return false;
    }
}
