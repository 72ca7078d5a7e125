/*
 * Scores a file on disk for signs of packed or injected Windows executables by parsing its PE
 * headers, section table and import names, then adding fixed points for each suspicious trait
 * found. Analyze reads the whole file, PeImage.TryParse turns the bytes into sections, an entry
 * point and a set of lowercased import names, and Score walks those while recording a
 * human-readable reason for every point it adds. PeSection only carries the raw section-header
 * values. A file that cannot be read, is too large or fails to parse scores zero with no reasons.
 */
using System.Buffers.Binary;
using System.Text;

namespace Tellario.Core.Analysis;

/// <summary>
/// Static heuristics for Windows PE files: high entropy, weird sections, and
/// imports that are almost never seen in ordinary software (process injection, etc.).
/// </summary>
internal static class PeHeuristics
{
    /// <summary>
    /// Files above 100 MiB are skipped rather than loaded, since the whole image is held in one
    /// array.
    /// </summary>
    const long MaxBytes = 100 * 1024 * 1024;

    /// <summary>
    /// Returns the summed score and appends one reason per triggered rule; read failures and non-PE
    /// input yield 0 and leave the list untouched.
    /// </summary>
    public static int Analyze(string path, List<string> reasons)
    {
        byte[] data;
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                65536, FileOptions.SequentialScan);
            if (fs.Length > MaxBytes) return 0;
            data = new byte[fs.Length];
            fs.ReadExactly(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }

        var pe = PeImage.TryParse(data);
        return pe is null ? 0 : Score(pe, data, reasons);
    }

    /// <summary>
    /// Each rule adds at most once, except the import groups, which are checked one by one. If a
    /// malformed value throws partway through, the points and reasons gathered so far are kept and
    /// 5 more are added.
    /// </summary>
    internal static int Score(PeImage pe, byte[] data, List<string> reasons)
    {
        int score = 0;
        try
        {
            // --- Section analysis ------------------------------------------------
            int odd = 0;
            bool highEntropy = false, writeExec = false, noRaw = false, packer = false;
            int epSection = -1;
            uint epChars = 0;

            var sections = pe.Sections;
            uint ep = pe.EntryPoint;
            for (int i = 0; i < sections.Count; i++)
            {
                var s = sections[i];
                // Names are lowercased before lookup, so both name sets hold lowercase entries
                // only; a known packer name is never also counted as non-standard.
                var name = s.Name.ToLowerInvariant();

                if (PackerSections.Contains(name)) packer = true;
                else if (!StandardSections.Contains(name)) odd++;

                // Sections of 4096 raw bytes or less are not measured, because a short run of
                // bytes gives a noisy entropy figure.
                if (s.SizeOfRawData > 4096)
                {
                    var entropy = SectionEntropy(data, s);
                    // Entropy is in bits per byte with a maximum of 8, so 7.2 means the bytes are
                    // close to uniformly spread.
                    if (entropy > 7.2) highEntropy = true;
                }

                uint c = s.Characteristics;
                // In the PE format 0x20000000 marks a section executable and 0x80000000 marks it
                // writable.
                if ((c & 0x20000000) != 0 && (c & 0x80000000) != 0) writeExec = true;
                if (s.SizeOfRawData == 0 && s.VirtualSize > 0x10000) noRaw = true;

                long va0 = s.VirtualAddress;
                // The section is taken to span the larger of its virtual and raw sizes. For
                // example, VirtualAddress 0x1000 with VirtualSize 0x800 and SizeOfRawData 0x1000
                // covers 0x1000 up to 0x1FFF. When sections overlap, the last one that matches
                // wins.
                long va1 = va0 + Math.Max(s.VirtualSize, s.SizeOfRawData);
                if (ep >= va0 && ep < va1) { epSection = i; epChars = c; }
            }

            if (highEntropy) { score += 25; reasons.Add("High-entropy section (packed or encrypted code)"); }
            if (writeExec) { score += 20; reasons.Add("Section is both writable and executable"); }
            if (packer) { score += 15; reasons.Add("Known packer section names"); }
            // Five points per odd name, capped at 15: two odd names add 10, while four or more add
            // 15.
            if (odd > 0) { score += Math.Min(15, odd * 5); reasons.Add($"{odd} non-standard section name(s)"); }
            if (noRaw) { score += 15; reasons.Add("Section with no raw data but large virtual size (unpacking stub)"); }

            // The three entry-point rules are exclusive, so at most one of them adds points. They
            // are skipped when there are no sections at all, and the last-section rule needs at
            // least two sections.
            if (sections.Count > 0)
            {
                if (epSection < 0)
                {
                    score += 20;
                    reasons.Add("Entry point lies outside every section");
                }
                else if (epSection == sections.Count - 1 && sections.Count > 1)
                {
                    score += 10;
                    reasons.Add("Entry point is in the last section");
                }
                else if ((epChars & 0x20000000) == 0)
                {
                    score += 10;
                    reasons.Add("Entry point in a non-executable section");
                }
            }

            // --- Import analysis ---------------------------------------------------
            foreach (var group in ImportGroups)
            {
                // Hits are sorted ordinally so the reason text is the same on every run, whatever
                // order the hash set yields.
                var hits = pe.Imports.Where(group.Names.Contains).OrderBy(x => x, StringComparer.Ordinal).ToList();
                // The strong tier is checked first. For process injection, one or two hits add 15
                // and three or more add 40. Groups with WeakPoints 0 never use the weak tier.
                if (hits.Count >= group.StrongCount)
                {
                    score += group.StrongPoints;
                    reasons.Add($"Suspicious API imports ({group.Label}): {string.Join(", ", hits)}");
                }
                else if (group.WeakPoints > 0 && hits.Count >= group.WeakCount)
                {
                    score += group.WeakPoints;
                    reasons.Add($"Some {group.Label} API imports: {string.Join(", ", hits)}");
                }
            }

            // Only applies on top of the entropy or packer-name rules, adding 15 more when at most
            // three distinct imports were found.
            if (pe.Imports.Count <= 3 && (highEntropy || packer))
            {
                score += 15;
                reasons.Add("Almost no imports on a packed binary");
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            score += 5;
        }
        return score;
    }

    /// <summary>Entropy of the raw bytes of a section.</summary>
    static double SectionEntropy(byte[] data, PeSection s)
    {
        // The span is clamped to the end of the file, so a section whose raw size runs past the
        // data is measured only on the bytes present. A section starting beyond the end scores
        // entropy 0.
        long start = s.PointerToRawData;
        if (start >= data.Length) return 0;
        int len = (int)Math.Min(s.SizeOfRawData, data.Length - start);
        return ShannonEntropy(data.AsSpan((int)start, len));
    }

    /// <summary>
    /// Ranges from 0 for a run of one repeated byte to 8 when all 256 values occur equally often.
    /// An empty span returns 0.
    /// </summary>
    internal static double ShannonEntropy(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return 0;
        Span<int> hist = stackalloc int[256];
        foreach (var b in data) hist[b]++;

        double n = data.Length;
        double h = 0;
        foreach (var c in hist)
        {
            if (c == 0) continue;
            double p = c / n;
            h -= p * Math.Log2(p);
        }
        return h;
    }

    /// <summary>
    /// Well-known section names from common compilers and linkers; any other name counts as
    /// non-standard.
    /// </summary>
    static readonly HashSet<string> StandardSections = new(StringComparer.Ordinal)
    {
        ".text", ".data", ".rdata", ".rsrc", ".reloc", ".idata", ".edata", ".pdata", ".bss", ".tls",
        ".crt", ".didat", ".xdata", ".gfids", ".00cfg", ".retplne", ".voltbl", "code", "data", "bss",
        ".code", ".init", ".fini", ".sdata", ".orpc"
    };

    static readonly HashSet<string> PackerSections = new(StringComparer.Ordinal)
    {
        "upx0", "upx1", "upx2", ".aspack", ".adata", ".themida", ".vmp0", ".vmp1", ".petite", ".mpress1", ".mpress2"
    };

    /// <summary>
    /// StrongCount and WeakCount are the minimum numbers of distinct matching imports for each
    /// tier. A weak tier with 0 points is turned off.
    /// </summary>
    sealed record ImportGroup(string Label, HashSet<string> Names, int StrongCount, int StrongPoints,
        int WeakCount, int WeakPoints);

    static readonly ImportGroup[] ImportGroups =
    {
        new("process injection", new(StringComparer.Ordinal)
        {
            "virtualallocex", "writeprocessmemory", "createremotethread", "ntunmapviewofsection",
            "queueuserapc", "setthreadcontext", "ntcreatethreadex", "rtlcreateuserthread"
        }, StrongCount: 3, StrongPoints: 40, WeakCount: 1, WeakPoints: 15),
        new("keylogging", new(StringComparer.Ordinal)
        {
            "setwindowshookexa", "setwindowshookexw", "getasynckeystate", "getkeyboardstate"
        }, StrongCount: 2, StrongPoints: 20, WeakCount: 99, WeakPoints: 0),
        new("file encryption", new(StringComparer.Ordinal)
        {
            "cryptencrypt", "bcryptencrypt", "cryptgenkey", "findfirstfilew", "findnextfilew"
        }, StrongCount: 4, StrongPoints: 20, WeakCount: 99, WeakPoints: 0),
        new("anti-debugging", new(StringComparer.Ordinal)
        {
            "isdebuggerpresent", "checkremotedebuggerpresent", "ntqueryinformationprocess"
        }, StrongCount: 2, StrongPoints: 10, WeakCount: 99, WeakPoints: 0),
    };
}

/// <summary>Minimal PE parser: sections and import table. No dependencies.</summary>
internal sealed class PeImage
{
    /// <summary>
    /// These caps bound the work done on crafted headers: the section count, the total distinct
    /// import names, and the number of import descriptors read.
    /// </summary>
    const int MaxSections = 96;
    const int MaxImports = 50000;
    const int MaxDlls = 1024;

    public uint EntryPoint { get; private set; }
    public bool Is64Bit { get; private set; }
    public List<PeSection> Sections { get; } = new();
    public HashSet<string> Imports { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// Out-of-range reads show up as ArgumentOutOfRangeException from AsSpan or BinaryPrimitives,
    /// which the ArgumentException filter catches, so malformed input returns null instead of
    /// throwing.
    /// </summary>
    public static PeImage? TryParse(byte[] d)
    {
        try { return Parse(d); }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException or OverflowException) { return null; }
    }

    static PeImage? Parse(byte[] d)
    {
        // 0x40 is the size of the DOS header, whose offset 0x3C holds the position of the PE
        // signature.
        if (d.Length < 0x40 || d[0] != 'M' || d[1] != 'Z') return null;

        int e_lfanew = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(0x3C));
        // The 24 bytes are the 4-byte "PE\0\0" signature plus the 20-byte COFF file header, which
        // must both fit.
        if (e_lfanew < 0x40 || e_lfanew > d.Length - 24) return null;
        if (d[e_lfanew] != 'P' || d[e_lfanew + 1] != 'E' || d[e_lfanew + 2] != 0 || d[e_lfanew + 3] != 0) return null;

        int nSections = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(e_lfanew + 6));
        int optSize = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(e_lfanew + 20));
        int optOffset = e_lfanew + 24;
        // 0x60 is the smallest optional header that still holds the PE32 fields read below.
        if (optSize < 0x60 || optOffset + optSize > d.Length || nSections > MaxSections) return null;

        ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(optOffset));
        bool is64 = magic == 0x20B;
        // 0x10B is PE32 and 0x20B is PE32+; the two put the data-directory count and the directory
        // table at different offsets.
        if (magic != 0x10B && magic != 0x20B) return null;

        var img = new PeImage { Is64Bit = is64 };
        img.EntryPoint = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(optOffset + 16));

        int countOffset = optOffset + (is64 ? 108 : 92);
        int dirOffset = optOffset + (is64 ? 112 : 96);
        // If the declared optional header is too short to hold the directory count, the count is
        // treated as 0, which skips imports.
        uint numberOfRvaAndSizes = countOffset + 4 <= optOffset + optSize
            ? BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(countOffset))
            : 0;

        // Section table
        int secStart = optOffset + optSize;
        // Computed in long so that a large section count cannot overflow before the bounds check.
        if (secStart + nSections * 40L > d.Length) return null;
        for (int i = 0; i < nSections; i++)
        {
            int so = secStart + i * 40;
            var s = new PeSection
            {
                Name = Encoding.Latin1.GetString(d, so, 8).TrimEnd('\0'),
                VirtualSize = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(so + 8)),
                VirtualAddress = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(so + 12)),
                SizeOfRawData = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(so + 16)),
                PointerToRawData = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(so + 20)),
                Characteristics = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(so + 36)),
            };
            img.Sections.Add(s);
        }

        // Import table (IMAGE_IMPORT_DESCRIPTOR, directory #1)
        if (numberOfRvaAndSizes > 1 && dirOffset + 16 <= optOffset + optSize)
        {
            uint dirRva = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan(dirOffset + 8));
            if (dirRva != 0) img.ReadImports(d, dirRva);
        }
        return img;
    }

    /// <summary>
    /// Maps an RVA to a file offset through the first section whose range contains it, or returns
    /// -1 when the resulting offset falls outside the file.
    /// </summary>
    long RvaToOffset(byte[] d, uint rva)
    {
        foreach (var s in Sections)
        {
            long size = Math.Max(s.VirtualSize, s.SizeOfRawData);
            if (rva >= s.VirtualAddress && rva < s.VirtualAddress + size)
            {
                long off = s.PointerToRawData + (rva - s.VirtualAddress);
                return off < d.Length ? off : -1;
            }
        }
        // RVA inside the headers (small RVA below the first section)
        if (rva < d.Length && (Sections.Count == 0 || rva < Sections.Min(x => x.VirtualAddress)))
            return rva;
        return -1;
    }

    void ReadImports(byte[] d, uint importRva)
    {
        long dir = RvaToOffset(d, importRva);
        if (dir < 0) return;

        int w = Is64Bit ? 8 : 4;
        // IMAGE_IMPORT_DESCRIPTOR: 20 bytes; list ends with an all-zero entry
        for (int n = 0; n < MaxDlls; n++)
        {
            if (dir + 20 > d.Length) return;
            uint origFirstThunk = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)dir));
            uint nameRva = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)dir + 12));
            uint firstThunk = BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)dir + 16));
            if (nameRva == 0 && firstThunk == 0) return;

            // The original thunk list is preferred; the first thunk list is the fallback when it
            // is zero.
            uint thunkRva = origFirstThunk != 0 ? origFirstThunk : firstThunk;
            long thunk = RvaToOffset(d, thunkRva);
            // A descriptor whose thunks cannot be located is skipped, and the walk moves on to the
            // next one.
            if (thunk < 0) { dir += 20; continue; }

            // Each thunk list is limited to 20000 entries. The total stops once 50000 distinct
            // names are collected, since duplicates across DLLs collapse in the set.
            for (int i = 0; i < 20000 && Imports.Count < MaxImports; i++)
            {
                if (thunk + w > d.Length) break;
                ulong val = Is64Bit ? BinaryPrimitives.ReadUInt64LittleEndian(d.AsSpan((int)thunk))
                                    : BinaryPrimitives.ReadUInt32LittleEndian(d.AsSpan((int)thunk));
                if (val == 0) break;
                ulong ordinalFlag = Is64Bit ? 0x8000000000000000UL : 0x80000000UL;
                // Imports by ordinal carry no name and are skipped. Otherwise the low 31 bits are
                // the RVA of a hint/name entry.
                if ((val & ordinalFlag) == 0)
                {
                    long nameOff = RvaToOffset(d, (uint)(val & 0x7FFFFFFF));
                    if (nameOff >= 0 && nameOff + 2 < d.Length)
                    {
                        // The first 2 bytes of the hint/name entry are the hint, so the name
                        // starts after them.
                        var name = ReadAscii(d, (int)nameOff + 2);
                        if (name.Length > 0) Imports.Add(name.ToLowerInvariant());
                    }
                }
                thunk += w;
            }
            dir += 20;
        }
    }

    /// <summary>
    /// Reads up to 256 bytes, stopping at a NUL or at the end of the data. Latin1 turns each byte
    /// into exactly one character.
    /// </summary>
    static string ReadAscii(byte[] d, int start)
    {
        int end = start;
        while (end < d.Length && d[end] != 0 && end - start < 256) end++;
        return Encoding.Latin1.GetString(d, start, end - start);
    }
}

/// <summary>
/// Holds the raw values of one 40-byte section header, copied unchanged by PeImage.Parse; the name
/// has trailing NULs removed but keeps its case.
/// </summary>
internal sealed class PeSection
{
    public string Name { get; init; } = "";
    public uint VirtualSize { get; init; }
    public uint VirtualAddress { get; init; }
    public uint SizeOfRawData { get; init; }
    public uint PointerToRawData { get; init; }
    public uint Characteristics { get; init; }
}
