/*
 * Drives license activation through the settings page against a stubbed server, then reopens the
 * core on the same folder to see what was saved. A clock delegate lets the test move time forward
 * across reopens, and the machine id passed to each core decides whether the saved license
 * applies.
 */
using System.Security.Cryptography;
using System.Text;
using Tellario.Core.Licensing;
using Tellario.Core.Services;
using Tellario.Core.UI.ViewModels;

namespace Tellario.Core.Tests;

public sealed class LicenseTests
{
    /// <summary>
    /// Runs the page's activate command to completion and returns the page, so callers can read its
    /// message and Pro flag afterwards.
    /// </summary>
    private static async Task<SettingsViewModel> Activate(TellarioCore core, string email, string key = "KEY-1")
    {
        var ui = new TestUi();
        var settings = new SettingsViewModel(core, ui, ui, ui) { Email = email, LicenseKey = key };
        await ((AsyncRelayCommand)settings.ActivateCommand).ExecuteAsync();
        return settings;
    }

    [Fact]
    public async Task Activation_refused_for_empty_fields_by_the_server_and_when_offline()
    {
        using var dir = new TempDir();
        var http = new StubHttp(_ => StubHttp.Json("""{"valid":false,"message":"This key was revoked."}"""));
        using (var core = TestCore.Create(dir, http))
        {
            // A blank email is refused before any request goes out.
            Assert.Equal("Enter both your email and license key.", (await Activate(core, " ")).ActivationMessage);
            Assert.Empty(http.Requests);

            var settings = await Activate(core, "a@example.com");
            Assert.Equal("This key was revoked.", settings.ActivationMessage);
            Assert.False(settings.IsPro);
            string body = await Assert.Single(http.Requests).Content!.ReadAsStringAsync();
            // The body carries the lowercase SHA-256 hex of the machine id's UTF-8 bytes and not
            // the quoted raw id.
            Assert.Contains(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("test-machine"))), body);
            Assert.DoesNotContain("\"test-machine\"", body);
        }

        // With no answer function the stub fails every request, and a failed activation writes no
        // license file.
        using var offline = TestCore.Create(dir);
        Assert.StartsWith("Could not reach", (await Activate(offline, "a@example.com")).ActivationMessage);
        Assert.False(File.Exists(offline.Paths.LicenseFile));
    }

    [Fact]
    public async Task A_valid_activation_is_saved_for_this_machine_and_lapses_with_grace_and_expiry()
    {
        using var dir = new TempDir();
        var now = DateTimeOffset.UtcNow;
        string expires = now.AddDays(30).ToString("O");
        var http = new StubHttp(_ => StubHttp.Json($$"""{"valid":true,"expires_at":"{{expires}}"}"""));
        // Every reopen shares the folder, the stub and the captured now, so moving now ages the
        // saved license.
        TellarioCore Open(string machine = "test-machine") => TestCore.Create(dir, http, () => now, machineId: machine);

        using (var core = Open())
        {
            var settings = await Activate(core, "a@example.com");
            Assert.True(settings.IsPro, settings.ActivationMessage);
            Assert.StartsWith("Tellario Pro activated", settings.ActivationMessage);
        }

        using (var core = Open())
            Assert.True(core.License.IsPro());
        using (var core = Open("another-machine"))
            Assert.False(core.License.IsPro());

        string file = dir.Paths.LicenseFile;
        string saved = File.ReadAllText(file);
        // The saved file is base64url; swapping '-' and '_' back gives standard base64 for
        // decoding, and the write below reverses the swap.
        byte[] raw = Convert.FromBase64String(saved.Replace('-', '+').Replace('_', '/'));
        raw[9 + 10] ^= 1; // the IV bit over the email's first letter: still valid JSON, only the HMAC tells
        File.WriteAllText(file, Convert.ToBase64String(raw).Replace('+', '-').Replace('/', '_'));
        using (var core = Open())
            Assert.False(core.License.IsPro());
        // Puts the untouched file back before the time checks.
        File.WriteAllText(file, saved);

        // Eight days on, Pro is paused while the stored status stays Pro.
        now = now.AddDays(8); // no verification since the activation
        using (var core = Open())
        {
            Assert.False(core.License.IsPro());
            Assert.StartsWith("Pro features paused", core.License.Banner());
            Assert.Equal(LicenseStatus.Pro, core.License.State.Status);
        }

        // At 38 days the 30-day expiry has passed, so the status turns Expired and the banner, the
        // page and the overall status all say so.
        now = now.AddDays(30);
        using (var core = Open())
        {
            Assert.False(core.License.IsPro());
            Assert.Equal(LicenseStatus.Expired, core.License.State.Status);
            Assert.Equal(LicenseManager.ExpiredBanner, new SettingsViewModel(core, new TestUi(), new TestUi(), new TestUi()).LicenseBannerText);
            Assert.Contains("Pro license expired", core.Status.Evaluate().Reasons);
        }
    }
}
