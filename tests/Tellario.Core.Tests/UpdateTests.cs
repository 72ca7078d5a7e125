/*
 * Tests the updaters against stubbed downloads. A newer signature document is saved and its hashes
 * and rules are loaded into the engine, after which the same version reports current. Errors and
 * the free plan stop unforced checks. An app update installs only when the download both comes
 * from tellario.example and matches its SHA-256, and the app then shuts down.
 */
using System.Net;
using System.Text.Json;
using Tellario.Core.Infrastructure;
using Tellario.Core.UI.ViewModels;
using Tellario.Core.Updates;

namespace Tellario.Core.Tests;

public sealed class UpdateTests
{
    private static HttpResponseMessage Bytes(byte[] data) => new(HttpStatusCode.OK) { Content = new ByteArrayContent(data) };

    [Fact]
    public async Task NewSignatureDocumentIsSavedLoadedAndItsRuleActiveThenSameVersionIsCurrent()
    {
        using var dir = new TempDir();
        string sample = dir.Write("sample.bin", "tellario update sample");
        string marker = dir.Write("marker.txt", "xx TELLARIO-UPD-MARKER xx");
        // Version "2" is newer than the starting "0"; the hash entry names the sample file, and
        // the rule, stored under the key ../upd.yar, matches the marker text.
        string doc = JsonSerializer.Serialize(new
        {
            version = "2",
            timestamp = "2030-01-01T00:00:00Z",
            hashes = new Dictionary<string, string> { [FileHasher.Sha256Hex(sample)] = "Upd.Sample" },
            rules = new Dictionary<string, string> { ["../upd.yar"] = "rule Upd_Marker { strings: $a = \"TELLARIO-UPD-MARKER\" condition: $a }" },
        });
        var http = new StubHttp(r => StubHttp.Json(doc));
        using var core = TestCore.Create(dir, http);
        var ui = new TestUi();
        var settings = new SettingsViewModel(core, ui, ui, ui);

        await ((AsyncRelayCommand)settings.CheckSignaturesCommand).ExecuteAsync();

        Assert.Contains("version 2", settings.UpdateMessage);
        Assert.Equal("https://tellario.example/updates/signatures.json", http.Requests[0].RequestUri!.ToString());
        Assert.Equal(doc, File.ReadAllText(core.Paths.SignaturesFile));
        // The rule's ../upd.yar key lands as upd.yar inside the rules folder, not above it.
        Assert.True(File.Exists(Path.Combine(core.Paths.RulesDir, "upd.yar")));
        Assert.Equal("Upd.Sample", core.Engine.ScanFile(sample).ThreatName);
        Assert.Equal("Upd_Marker", core.Engine.ScanFile(marker).YaraRule);
        Assert.DoesNotContain("never", settings.SignaturesInfoText);

        // A second forced check against the same version reports current.
        Assert.Equal(UpdateOutcome.Current, (await core.Updater.CheckSignaturesAsync(true)).Outcome);
    }

    [Fact]
    public async Task ErrorThenLockedWithoutProThenBackoffWithPro()
    {
        using var dir = new TempDir();
        var http = new StubHttp(r => r.Method == HttpMethod.Post
            ? StubHttp.Json("""{"valid": true, "expires_at": "2099-01-01"}""")
            : StubHttp.Json("{}", HttpStatusCode.InternalServerError));
        using var core = TestCore.Create(dir, http);

        // The server answers 500 to every GET, so a forced check errors and the signatures stay at
        // version 0.
        Assert.Equal(UpdateOutcome.Error, (await core.Updater.CheckSignaturesAsync(true)).Outcome);
        Assert.Equal("0", core.Engine.Signatures.Current.Version);
        // An unforced check on the free plan is refused without a request.
        Assert.Equal(UpdateOutcome.Locked, (await core.Updater.CheckSignaturesAsync(false)).Outcome);

        Assert.True((await core.License.ActivateAsync("a@b.example", "KEY-1")).Success);
        // After activation (the POST), the unforced check backs off from the earlier error, again
        // without a request, so only the GET and the POST were sent.
        Assert.Equal(UpdateOutcome.Backoff, (await core.Updater.CheckSignaturesAsync(false)).Outcome);
        Assert.Equal(2, http.Requests.Count);
    }

    [Theory]
    [InlineData("https://tellario.example/dl/TellarioSetup.exe", true, true)]
    [InlineData("https://tellario.example/dl/TellarioSetup.exe", false, false)]
    [InlineData("https://evil.example/TellarioSetup.exe", true, false)]
    public async Task NewerVersionIsOfferedAndOnlyAVerifiedTrustedDownloadIsInstalled(string url, bool rightHash, bool installed)
    {
        using var dir = new TempDir();
        byte[] installer = "pretend installer"u8.ToArray();
        // All zeros differs from the installer's hash, which gives the wrong-hash case.
        string sha = rightHash ? Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(installer)) : new string('0', 64);
        string version = JsonSerializer.Serialize(new { version = "9.0.0", url, sha256 = sha, release_notes = "Faster." });
        // The .json path answers with the version document; any other path returns the installer
        // bytes.
        var http = new StubHttp(r => r.RequestUri!.AbsolutePath.EndsWith(".json") ? StubHttp.Json(version) : Bytes(installer));
        using var core = TestCore.Create(dir, http);
        var ui = new TestUi();
        var settings = new SettingsViewModel(core, ui, ui, ui);

        await ((AsyncRelayCommand)settings.CheckAppUpdateCommand).ExecuteAsync();

        // Lists what the download left in the scratch folder; the failing cases must leave nothing
        // there.
        string[] downloaded = Directory.GetFiles(core.Paths.ScratchDir, "*", SearchOption.AllDirectories);
        if (installed)
        {
            // The installer is launched first and the shutdown follows.
            Assert.Equal([downloaded.Single(), "shutdown"], ui.Opened);
            Assert.Equal(installer, File.ReadAllBytes(downloaded[0]));
            Assert.Equal(100, settings.DownloadProgress);
        }
        else
        {
            Assert.Empty(ui.Opened);
            Assert.Empty(downloaded);
            Assert.Contains(rightHash ? "not on tellario.example" : "SHA-256", settings.UpdateMessage);
            // A foreign host is refused before downloading (one request); a wrong hash is found
            // only after the download (two requests).
            Assert.Equal(rightHash ? 1 : 2, http.Requests.Count);
        }
    }
}
