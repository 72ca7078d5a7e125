using System.IO.Compression;
using System.Text;
using Tellario.Core.Engine;
using Tellario.Core.Scanning;

namespace Tellario.Core.Tests;

/// <summary>
/// End-to-end detection over a TestCore kept in a temporary folder.
/// </summary>
public sealed class DetectionTests
{
    [Fact]
    public async Task Custom_scan_detects_by_signature_yara_pe_and_script_heuristics()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);
        File.WriteAllText(Path.Combine(core.Paths.RulesDir, "marker.yar"),
            "rule Tellario_Marker { strings: $m = \"TELLARIO-TEST-MARKER\" condition: $m }");
        // Passing the status as the message shows the compile reason when the reload fails.
        Assert.True(core.Yara.Reload(), core.Yara.Status);
        // Two files: the seeded default.yar plus marker.yar.
        Assert.Equal("2 rule file(s) active", core.Yara.Status);
        dir.Write("eicar.com", TempDir.Eicar);
        dir.Write("notes.txt", "xx TELLARIO-TEST-MARKER xx");
        File.WriteAllBytes(Path.Combine(dir.Files, "inject.exe"), InjectorPe());
        // Carries both a hidden-window flag and a remote download, and each must appear as a
        // reason.
        dir.Write("drop.ps1", "powershell -nop -w hidden -enc SQBFAFgA\n(New-Object Net.WebClient).DownloadString('http://x.test/a')");
        dir.Write("clean.txt", "nothing to see");

        var summary = await core.RunScanAsync(ScanKind.Custom, [dir.Files]);

        var threats = summary.Threats.ToDictionary(t => Path.GetFileName(t.Path));
        Assert.Equal(["drop.ps1", "eicar.com", "inject.exe", "notes.txt"], threats.Keys.Order());
        // All five files count as scanned, clean.txt included, though only four are threats.
        Assert.Equal(5, summary.Scanned);
        var eicar = threats["eicar.com"];
        Assert.Equal((DetectionKind.Signature, Verdict.Malware, "EICAR-Test-File"), (eicar.Detection, eicar.Verdict, eicar.ThreatName));
        var marker = threats["notes.txt"];
        Assert.Equal((DetectionKind.Yara, Verdict.Malware, "Tellario_Marker"), (marker.Detection, marker.Verdict, marker.YaraRule));
        var pe = threats["inject.exe"];
        // Suspicious imports alone give Suspicious with score 40, not Malware.
        Assert.Equal((DetectionKind.Heuristic, Verdict.Suspicious, 40), (pe.Detection, pe.Verdict, pe.Score));
        // The imports are reported in lower case and in alphabetical order.
        Assert.Contains(pe.Reasons, r => r.Contains("createremotethread, virtualallocex, writeprocessmemory"));
        var script = threats["drop.ps1"];
        Assert.Equal((DetectionKind.Heuristic, Verdict.Malware), (script.Detection, script.Verdict));
        Assert.Contains("Script behaviour: hidden window", script.Reasons);
        Assert.Contains("Script behaviour: remote download", script.Reasons);
    }

    [Fact]
    public void Pro_scans_zip_members_nested_within_limits_and_leaves_oversized_archives_packed()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);
        string inner = Path.Combine(dir.Root, "inner.zip");
        // inner.zip is written outside Files, so only pack.zip is scanned.
        WriteZip(inner, ("docs/eicar.com", Encoding.ASCII.GetBytes(TempDir.Eicar)));
        string pack = Path.Combine(dir.Files, "pack.zip");
        WriteZip(pack, ("readme.txt", "hello"u8.ToArray()), ("inner.zip", File.ReadAllBytes(inner)));

        var hit = core.Engine.ScanFile(pack, pro: true);

        // Three members: readme.txt, inner.zip and the nested eicar.com. Inner is the member path
        // joined with '/'.
        Assert.Equal((pack, "inner.zip/docs/eicar.com", "EICAR-Test-File", 3), (hit.Path, hit.Inner, hit.ThreatName, hit.Members));
        // Unpacked members must not be left in the scratch folder.
        Assert.Empty(Directory.GetFiles(core.Paths.ScratchDir));
        // Without pro the archive is not unpacked, so the nested file goes unseen.
        Assert.False(core.Engine.ScanFile(pack, pro: false).IsThreat);

        string bomb = Path.Combine(dir.Files, "bomb.zip");
        // Two million zero bytes compress far past a ratio of 100, so the whole archive stays
        // packed and the EICAR member inside is not found either.
        WriteZip(bomb, ("zeros.bin", new byte[2_000_000]), ("eicar.com", Encoding.ASCII.GetBytes(TempDir.Eicar)));
        var packed = core.Engine.ScanFile(bomb, pro: true);
        Assert.Equal((false, 0), (packed.IsThreat, packed.Members));
        Assert.Contains(packed.Reasons, r => r.Contains("not unpacked: compression ratio above 100"));
    }

    [Fact]
    public void Rule_file_that_does_not_compile_fails_reload_with_the_reason()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);
        File.WriteAllText(Path.Combine(core.Paths.RulesDir, "broken.yar"), "rule Broken {\n condition: no_such_thing\n}");

        Assert.False(core.Yara.Reload());
        Assert.StartsWith("rule error: broken.yar: line 2: ", core.Yara.Status);
        Assert.Contains("no_such_thing", core.Yara.Status);
    }

    [Fact]
    public async Task A_target_list_that_fails_while_read_leaves_the_scanner_free_for_the_next_scan()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);
        dir.Write("eicar.com", TempDir.Eicar);
        // The sequence throws on its first read, which happens inside RunScanAsync.
        var unreadable = Enumerable.Range(0, 1).Select<int, string>(_ => throw new IOException("list unreadable"));

        await Assert.ThrowsAsync<IOException>(() => core.RunScanAsync(ScanKind.Custom, unreadable));

        // The failed scan must not leave the scanner marked as running.
        Assert.False(core.Scans.IsRunning);
        Assert.Single((await core.RunScanAsync(ScanKind.Custom, [dir.Files])).Threats);
    }

    [Fact]
    public void Rules_handed_to_the_engine_apply_to_a_file_it_cached_as_clean()
    {
        using var dir = new TempDir();
        using var core = TestCore.Create(dir);
        string notes = dir.Write("notes.txt", "xx TELLARIO-TEST-MARKER xx");
        // With no marker rule yet, the file is clean and goes into the cache.
        Assert.False(core.Engine.ScanFile(notes, cacheAllowed: true).IsThreat);
        string rules = Path.Combine(dir.Root, "rules");
        Directory.CreateDirectory(rules);
        File.WriteAllText(Path.Combine(rules, "marker.yar"),
            "rule Tellario_Marker { strings: $m = \"TELLARIO-TEST-MARKER\" condition: $m }");
        using var scanner = new Yara.YaraRuleScanner(rules);
        Assert.True(scanner.Reload(), scanner.Status);

        // Handing over new rules must bypass the clean cache entry, or the next scan would miss
        // the marker.
        core.Engine.SetRuleScanner(scanner);

        Assert.Equal("Tellario_Marker", core.Engine.ScanFile(notes, cacheAllowed: true).YaraRule);
    }

    private static void WriteZip(string path, params (string Name, byte[] Data)[] members)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in members)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
    }

    /// <summary>A minimal PE32 (one .text section at RVA = file offset 0x200) importing the three injection APIs.</summary>
    private static byte[] InjectorPe()
    {
        var b = new byte[0x400];
        void U32(int at, uint v) => BitConverter.TryWriteBytes(b.AsSpan(at), v);
        void Str(int at, string s) => Encoding.ASCII.GetBytes(s).CopyTo(b, at);
        // e_lfanew at 0x3C points to the PE signature at 0x40; the file header follows at 0x44 and
        // the optional header at 0x58.
        Str(0, "MZ"); U32(0x3C, 0x40); Str(0x40, "PE");
        U32(0x44, 0x1014C); U32(0x54, 0xE0);                          // i386, 1 section; optional header size
        // The import directory is data directory 1: 0xB8 plus 8 gives 0xC0.
        U32(0x58, 0x10B); U32(0x68, 0x200); U32(0xB4, 16); U32(0xC0, 0x200); // PE32, entry point, 16 dirs, imports
        // The section header sits at 0x58 + 0xE0 = 0x138. Virtual and raw addresses are both
        // 0x200, so an RVA equals its file offset.
        Str(0x138, ".text"); U32(0x140, 0x200); U32(0x144, 0x200); U32(0x148, 0x200); U32(0x14C, 0x200);
        U32(0x15C, 0x60000020);                                        // code, execute, read
        // Import descriptor at 0x200: both thunk arrays at 0x240, DLL name at 0x230. The zero
        // bytes after it end the descriptor list.
        U32(0x200, 0x240); U32(0x20C, 0x230); U32(0x210, 0x240); Str(0x230, "kernel32.dll");
        string[] apis = ["VirtualAllocEx", "WriteProcessMemory", "CreateRemoteThread"];
        for (int i = 0; i < apis.Length; i++)
        {
            // Each thunk points to a hint/name entry, a two-byte hint followed by the name, 0x20
            // apart: 0x260, 0x280, 0x2A0. The zero after the third thunk ends the list.
            U32(0x240 + 4 * i, (uint)(0x260 + 0x20 * i));
            Str(0x262 + 0x20 * i, apis[i]);
        }

        return b;
    }
}
