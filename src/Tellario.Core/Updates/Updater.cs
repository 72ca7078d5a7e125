/*
 * Fetches signature and version documents over the given HttpClient and downloads installers. A
 * signature check validates the document, compares its version with the loaded one, parses it as a
 * signature database, saves and reloads it, then writes rule files and raises SignaturesUpdated.
 * Checks are serialized by a semaphore, an errored check sets a backoff that later unforced checks
 * return instead of fetching, and Start and Stop run a cancelable loop of unforced checks. An
 * installer lands in a fresh scratch folder, is checked against its SHA-256 and optional verifier,
 * and is deleted with its folder on any failure.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Tellario.Core.Engine;
using Tellario.Core.Infrastructure;
using Tellario.Core.Signatures;
using Tellario.Core.Trust;

namespace Tellario.Core.Updates;

/// <summary>
/// Signature and program updates from tellario.example, all through the HttpClient handed in. The background cycle
/// (signatures only) is Pro; a forced check (the Settings page) always runs.
/// </summary>
public sealed class Updater : IDisposable
{
    private const string TrustedHost = "tellario.example";

    private readonly DetectionEngine _engine;
    private readonly Func<bool> _isPro;
    private readonly AppPaths _paths;
    private readonly HttpClient _http;
    private readonly ITrustVerifier? _trust;
    private readonly UpdaterOptions _options;
    /// <summary>
    /// Allows one signature check at a time, so the background loop and a forced check never
    /// replace the signature file together.
    /// </summary>
    private readonly SemaphoreSlim _checking = new(1, 1);
    private readonly object _lock = new();

    /// <summary>
    /// MinValue means no backoff; an errored check moves it to now plus Backoff and any other
    /// outcome resets it.
    /// </summary>
    private DateTimeOffset _signatureBackoff = DateTimeOffset.MinValue;
    private string _lastSignatureCheck = "";
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public Updater(DetectionEngine engine, Func<bool> isPro, AppPaths paths, HttpClient http, ITrustVerifier? trust = null, UpdaterOptions? options = null)
    {
        _engine = engine;
        _isPro = isPro;
        _paths = paths;
        _http = http;
        _trust = trust;
        _options = options ?? new UpdaterOptions();
    }

    /// <summary>Raised with the new version after a signature update was saved and loaded and its rule files written.</summary>
    public event Action<string>? SignaturesUpdated;

    /// <summary>Local time of the last signature check that reached for the server ("yyyy-MM-dd HH:mm"); "" before the first.</summary>
    public string LastSignatureCheck
    {
        get { lock (_lock) return _lastSignatureCheck; }
    }

    /// <summary>https on tellario.example (exact host, default port) only.</summary>
    public static bool IsTrustedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && uri.IsDefaultPort
        && uri.UserInfo.Length == 0
        && string.Equals(uri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);

    public async Task<UpdateResult> CheckSignaturesAsync(bool force, CancellationToken ct = default)
    {
        // Locked is checked before backoff, so an unforced check without Pro never reports a
        // backoff.
        if (!force && !_isPro())
        {
            return new UpdateResult(UpdateOutcome.Locked, "Automatic signature updates come with Tellario Pro.");
        }
        if (!force && Waiting(_signatureBackoff) is { } backoff)
        {
            return backoff;
        }

        // A cancellation while waiting here throws to the caller before the check time or backoff
        // changes.
        await _checking.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            UpdateResult result;
            try
            {
                result = await UpdateSignaturesAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsFailure(ex, ct))
            {
                // A cancellation the caller asked for is not caught, so it propagates and leaves
                // LastSignatureCheck and the backoff untouched.
                result = new UpdateResult(UpdateOutcome.Error, "Could not update the signatures: " + Reason(ex));
            }

            lock (_lock)
            {
                _lastSignatureCheck = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                // With a one-hour Backoff, an error at 10:00 UTC makes unforced checks return
                // Backoff until 11:00; a forced check that succeeds clears it.
                _signatureBackoff = result.Outcome == UpdateOutcome.Error ? DateTimeOffset.UtcNow + _options.Backoff : DateTimeOffset.MinValue;
            }
            return result;
        }
        finally
        {
            _checking.Release();
        }
    }

    private async Task<UpdateResult> UpdateSignaturesAsync(CancellationToken ct)
    {
        // FetchAsync throws HttpRequestException on a non-success status, which the caller turns
        // into an Error result.
        byte[] body = await FetchAsync(_options.SignaturesUrl, ct).ConfigureAwait(false);
        var rules = new List<(string File, string Text)>();
        string version;
        using (JsonDocument document = JsonDocument.Parse(body))
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out JsonElement v)
                || v.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(v.GetString()))
            {
                throw new InvalidDataException("the signature document has no version.");
            }
            version = v.GetString()!;
            // Ordinal string equality: any different version, including an older one, goes on to
            // update.
            if (version == _engine.Signatures.Current.Version)
            {
                return new UpdateResult(UpdateOutcome.Current, $"The signatures are up to date (version {version}).");
            }
            if (root.TryGetProperty("rules", out JsonElement ruleSet))
            {
                if (ruleSet.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException("the signature document's rules are not a set of files.");
                }
                foreach (JsonProperty rule in ruleSet.EnumerateObject())
                {
                    // One unusable name or non-string rule text rejects the whole document before
                    // anything is written.
                    string file = RuleFileName(rule.Name) ?? throw new InvalidDataException($"the rule file name \"{rule.Name}\" is not usable.");
                    if (rule.Value.ValueKind != JsonValueKind.String)
                    {
                        throw new InvalidDataException($"the rule file \"{rule.Name}\" has no text.");
                    }
                    rules.Add((file, rule.Value.GetString()!));
                }
            }
        }

        using (var stream = new MemoryStream(body))
        {
            // This parse runs before the write, so an exception from it stops the update with the
            // saved signature file unchanged.
            SignatureDatabase.Parse(stream);
        }

        // The file is written before the reload; if the reload fails, the new file stays on disk
        // and the engine's error becomes the reported reason.
        JsonStore.WriteBytesAtomic(_paths.SignaturesFile, body);
        if (!_engine.TryReloadSignatures(_paths.SignaturesFile, out string error))
        {
            throw new InvalidDataException(error);
        }
        // Rule files are written only after a successful reload, so an I/O error here reports
        // Error with the new signatures already loaded.
        foreach ((string file, string text) in rules)
        {
            JsonStore.WriteBytesAtomic(Path.Combine(_paths.RulesDir, file), Encoding.UTF8.GetBytes(text));
        }

        // Raised while the semaphore is still held, possibly on a thread-pool thread because the
        // awaits use ConfigureAwait(false).
        SignaturesUpdated?.Invoke(version);
        return new UpdateResult(UpdateOutcome.Updated, $"Signatures updated to version {version} ({_engine.Signatures.Current.Count} known threats).");
    }

    public async Task<UpdateResult> CheckAppUpdateAsync(bool force, CancellationToken ct = default)
    {
        try
        {
            byte[] body = await FetchAsync(_options.VersionUrl, ct).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            // Yields "" for a missing, non-string or null property, and for a root that is not an
            // object.
            string Text(string name) =>
                root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out JsonElement e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

            // Version.TryParse needs at least major and minor, so "2" alone is not usable.
            if (!Version.TryParse(Text("version"), out Version? published))
            {
                throw new InvalidDataException("the version document has no usable version.");
            }
            // Compared as System.Version, so 1.10 is newer than 1.9; an equal or older published
            // version reports Current.
            if (published <= Version.Parse(AppVersion.Current))
            {
                return new UpdateResult(UpdateOutcome.Current, $"Tellario {AppVersion.Current} is the newest version.");
            }
            else if (Text("url").Length == 0 || Text("sha256").Length == 0)
            {
                throw new InvalidDataException("the version document names no download or no SHA-256.");
            }
            else
            {
                // The URL is only required to be non-empty here; DownloadInstallerAsync checks its
                // host.
                var info = new AppUpdateInfo(Text("version"), Text("url"), Text("sha256"), Text("release_notes"));
                return new UpdateResult(UpdateOutcome.Available, $"Version {info.Version} is available.", info);
            }
        }
        catch (Exception ex) when (IsFailure(ex, ct))
        {
            return new UpdateResult(UpdateOutcome.Error, "Could not check for a new version: " + Reason(ex));
        }
    }

    /// <summary>Downloads the installer into the scratch folder and returns its path once its SHA-256 (and, where a
    /// trust verifier is given, its signature) checks out; otherwise deletes it and throws <see cref="UpdateException"/>.</summary>
    public async Task<string> DownloadInstallerAsync(AppUpdateInfo info, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The host check comes first, so nothing is created on disk for any other address.
        if (!IsTrustedUrl(info.Url))
        {
            throw new UpdateException("The download address is not on tellario.example, so Tellario will not use it.");
        }

        // The name comes from the URL path with unsafe characters replaced; a path ending in "/"
        // gives "", and the fallback name is then built from the sanitized version.
        string name = SafeName(Path.GetFileName(new Uri(info.Url).AbsolutePath));
        // A new folder per download means CreateNew never meets an earlier file and cleanup
        // removes only this download.
        string folder = Path.Combine(_paths.ScratchDir, "update-" + Guid.NewGuid().ToString("N"));
        string file = Path.Combine(folder, name.Length > 0 ? name : $"TellarioSetup-{SafeName(info.Version)}.exe");
        try
        {
            Directory.CreateDirectory(folder);
            progress?.Report(0);
            // ResponseHeadersRead lets the body stream to disk in chunks instead of being buffered
            // whole, which is what makes progress reports possible.
            using (HttpResponseMessage response = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    throw new UpdateException($"The download failed: the server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                }
                // Without a Content-Length this is 0, and only the 0 and final 1 reports are made.
                long total = response.Content.Headers.ContentLength ?? 0;
                await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                await using var target = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    done += read;
                    if (total > 0)
                    {
                        // 40,960 of 163,840 bytes reports 0.25; Math.Min caps the value at 1 when
                        // more arrives than announced.
                        progress?.Report(Math.Min(1.0, (double)done / total));
                    }
                }
            }

            // Runs after the using block has closed both streams, so the hash covers the complete
            // file; the published value is trimmed and compared as hex without regard to case.
            if (!string.Equals(FileHasher.Sha256Hex(file), info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new UpdateException("The download does not match its published SHA-256, so it was deleted.");
            }
            if (_trust is not null && !_trust.IsTrusted(file))
            {
                throw new UpdateException("The download is not signed as Tellario's, so it was deleted.");
            }
            progress?.Report(1);
            return file;
        }
        catch (Exception ex)
        {
            try
            {
                // Any failure, including cancellation and the checks above, removes the whole
                // folder; cleanup errors are ignored so the original exception is the one that
                // propagates.
                Directory.Delete(folder, true);
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
            }
            // Listed failures are wrapped in UpdateException with a readable reason; an
            // UpdateException or a caller's cancellation is rethrown unchanged.
            if (ex is not UpdateException && IsFailure(ex, ct))
            {
                throw new UpdateException("The download failed: " + Reason(ex), ex);
            }
            throw;
        }
    }

    /// <summary>The background cycle: the first signature check after the initial delay, then one every interval.</summary>
    public void Start()
    {
        lock (_lock)
        {
            // A loop that is still running is left alone, so repeated calls never start a second
            // one.
            if (_loop is { IsCompleted: false })
            {
                return;
            }
            _cts = new CancellationTokenSource();
            CancellationToken token = _cts.Token;
            // The token is captured here, so the loop keeps it after Stop clears _cts.
            _loop = Task.Run(() => LoopAsync(token));
        }
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            // A cancellation during any delay or check ends the loop through the catch below.
            await Task.Delay(_options.InitialDelay, ct).ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                // Unforced, so without Pro every cycle returns Locked and an earlier error's
                // backoff is respected; the result is discarded.
                await CheckSignaturesAsync(false, ct).ConfigureAwait(false);
                await Task.Delay(_options.Interval, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void Stop()
    {
        Task? loop;
        CancellationTokenSource? cts;
        // The fields are cleared under the lock, so a later Start builds a fresh loop and token.
        lock (_lock)
        {
            loop = _loop;
            cts = _cts;
            _loop = null;
            _cts = null;
        }
        cts?.Cancel();
        try
        {
            // Waits at most three seconds for the loop to finish after cancellation.
            loop?.Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException)
        {
        }
        cts?.Dispose();
    }

    public void Dispose() => Stop();

    private UpdateResult? Waiting(DateTimeOffset until)
    {
        lock (_lock)
        {
            // Null means the check may proceed; otherwise the message shows the end of the backoff
            // in local time.
            return DateTimeOffset.UtcNow < until
                ? new UpdateResult(UpdateOutcome.Backoff, $"The last check failed; the next automatic one waits until {until.ToLocalTime():HH:mm}.")
                : null;
        }
    }

    private async Task<byte[]> FetchAsync(string url, CancellationToken ct)
    {
        using HttpResponseMessage response = await _http.GetAsync(url, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // For a missing file this reads like "the server answered 404 Not Found.".
            throw new HttpRequestException($"the server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Failures a check reports; a cancellation the caller asked for is not one.</summary>
    private static bool IsFailure(Exception ex, CancellationToken ct) =>
        ex is HttpRequestException or JsonException or InvalidDataException or IOException or UnauthorizedAccessException
        || (ex is OperationCanceledException && !ct.IsCancellationRequested);

    /// <summary>
    /// A cancellation reaching here was not asked for by the caller, so it is reported as a
    /// timeout.
    /// </summary>
    private static string Reason(Exception ex) => ex switch
    {
        OperationCanceledException => "the server did not answer in time.",
        JsonException => "the server's answer is not a valid document.",
        _ => ex.Message,
    };

    /// <summary>A rule file name from the document as a plain file name ending .yar/.yara; null when there is none.</summary>
    private static string? RuleFileName(string name)
    {
        // Backslashes become slashes first so GetFileName strips folders on any system:
        // "sub\a.yar" gives "a.yar", while ".yar" loses its dot to "yar", has no extension and
        // yields null.
        string file = SafeName(Path.GetFileName(name.Replace('\\', '/')));
        string extension = Path.GetExtension(file).ToLowerInvariant();
        return extension is ".yar" or ".yara" && file.Length > extension.Length ? file : null;
    }

    /// <summary>
    /// Every character other than ASCII letters, digits, '-', '_' and '.' becomes '_', and leading
    /// dots are removed: "setup (1).exe" becomes "setup__1_.exe".
    /// </summary>
    private static string SafeName(string name) =>
        new string(name.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' ? c : '_').ToArray()).TrimStart('.');
}
