/*
 * Keeps an in-memory license state (Free, Pro or Expired) in one object and persists only a
 * confirmed Pro license, encrypted with a key derived from the machine id. Load restores that
 * state from disk, ActivateAsync unlocks Pro after the server confirms it, and PeriodicCheckAsync
 * re-verifies on a timer started by StartBackground. Every mutable field is guarded by a single
 * lock, while network calls, file writes and the Changed event run outside it. A definitive server
 * denial or a passed expiry downgrades the license and deletes the file. An unreachable server
 * leaves Pro intact until the offline grace runs out, and then only pauses it.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Tellario.Core.Licensing
{
    /// <summary>
    /// One snapshot of the license state.
    /// </summary>
    public sealed record LicenseState(
        LicenseStatus Status,
        string Email,
        DateTimeOffset? ExpiresAt,
        DateTimeOffset? LastVerified,
        string Banner);

    /// <summary>
    /// Outcome of ActivateAsync, whose Message is meant to be shown to the user as is.
    /// </summary>
    public sealed record ActivationResult(bool Success, string Message);

    public sealed class LicenseManager : IDisposable
    {
        /// <summary>
        /// Endpoint that VerifyRemoteAsync posts to, both for activation and for periodic
        /// re-verification.
        /// </summary>
        public const string VerifyUrl = "https://tellario.example/api/license_verify.php";
        public const string RenewUrl = "https://tellario.example/renew.php";
        /// <summary>
        /// Becomes the stored banner whenever DowngradeLocked moves to Expired, and is also what
        /// Describe returns for Expired.
        /// </summary>
        public const string ExpiredBanner = "License Expired - Renew at tellario.example";

        /// <summary>Pro keeps working this long without a successful verification.</summary>
        public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

        private readonly string _licenseFile;
        private readonly HttpClient _http;
        private readonly IMachineIdProvider _machineId;
        private readonly Func<DateTimeOffset> _clock;
        private readonly LicenseOptions _options;
        /// <summary>
        /// Guards every mutable field below, including _cts and _loop.
        /// </summary>
        private readonly object _lock = new();
        private readonly Lazy<byte[]> _key;

        /// <summary>
        /// Credential sent to the server. DowngradeLocked clears it, while _stateEmail keeps the
        /// address for display in State.
        /// </summary>
        private string _email = "";
        /// <summary>
        /// License key sent with _email, and cleared together with it on any downgrade.
        /// </summary>
        private string _key_ = "";
        private string _stateEmail = "";
        private LicenseStatus _status = LicenseStatus.Free;
        private DateTimeOffset? _expiresAt;
        private DateTimeOffset? _lastVerified;
        /// <summary>
        /// While false, the next PeriodicCheckAsync sends activate=true so the device registration
        /// is retried.
        /// </summary>
        private bool _deviceRegistered;
        /// <summary>
        /// Banner shown unless the offline grace has been exceeded. BannerLocked then substitutes
        /// the paused message.
        /// </summary>
        private string _banner = "";

        private CancellationTokenSource? _cts;
        private Task? _loop;
        /// <summary>
        /// Raised after a state change, always outside the lock.
        /// </summary>
        public event Action? Changed;

        /// <summary>
        /// With load set to false, the state stays Free until Load is called explicitly.
        /// </summary>
        public LicenseManager(string licenseFile, HttpClient http, IMachineIdProvider machineId,
            Func<DateTimeOffset>? clock = null, LicenseOptions? options = null, bool load = true)
        {
            _licenseFile = licenseFile;
            _http = http;
            _machineId = machineId;
            // Every expiry and grace comparison goes through this clock, so an injected clock
            // controls all of them.
            _clock = clock ?? (() => DateTimeOffset.UtcNow);
            _options = options ?? new LicenseOptions();
            // The key is derived lazily: Load() only needs it for a license file that is actually present.
            _key = new Lazy<byte[]>(() => FernetCrypto.DeriveKey(_machineId.GetMachineId()));
            if (load)
                Load();
        }

        // ------------------------------------------------------------------ snapshot

        public LicenseState State
        {
            // Reads all fields under one lock so the snapshot never mixes two states.
            get
            {
                lock (_lock)
                    return new LicenseState(_status, _stateEmail, _expiresAt, _lastVerified, BannerLocked());
            }
        }

        // ------------------------------------------------------------------ persistence

        /// <summary>Read the license from disk. A missing, corrupt or undecryptable file is
        /// treated as no license.</summary>
        public void Load()
        {
            byte[] token;
            // A missing or unreadable file returns early and leaves the current fields unchanged
            // rather than resetting them.
            try { token = File.ReadAllBytes(_licenseFile); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

            // A null result means the token could not be decrypted with this machine's derived
            // key, and the current state is left untouched.
            byte[]? plain = FernetCrypto.TryDecrypt(token, _key.Value);
            if (plain == null)
                return;

            // Malformed JSON is swallowed below, and since the fields are assigned only after
            // parsing, it also leaves the state unchanged.
            try
            {
                using var doc = JsonDocument.Parse(plain);
                var root = doc.RootElement;
                // Missing or non-string properties read as "", so device_registered counts only
                // when it is exactly "1".
                string Text(string name) =>
                    root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
                // A missing property gives null, which for expires_at leads to Expired below.
                DateTimeOffset? Time(string name) => root.TryGetProperty(name, out var v) ? LicenseExpiry.Parse(v) : null;

                lock (_lock)
                {
                    _email = Text("email");
                    _key_ = Text("key");
                    _stateEmail = _email;
                    _status = LicenseStatus.Pro; // only Pro licenses are ever written to disk, so it is Pro until proven otherwise
                    _expiresAt = Time("expires_at");
                    _lastVerified = Time("last_verified");
                    _deviceRegistered = Text("device_registered") == "1";
                    _banner = "";

                    // A missing expiry, or one at or before now (for example one that ended
                    // yesterday), immediately downgrades to Expired, which deletes the file and
                    // sets ExpiredBanner.
                    if (_expiresAt is not { } expiry || expiry <= _clock())
                        DowngradeLocked(LicenseStatus.Expired);
                }
            }
            catch (JsonException) { }
        }

        /// <summary>
        /// Returns false only when the directory or the file cannot be written. The in-memory state
        /// is unaffected either way.
        /// </summary>
        private bool Save()
        {
            string json;
            // The snapshot is serialized under the lock, and the file I/O happens after the lock
            // is released. Timestamps use the round-trip "O" format that Load parses back, and
            // null becomes "".
            lock (_lock)
                json = JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, string>
                {
                    ["email"] = _email,
                    ["key"] = _key_,
                    ["expires_at"] = _expiresAt is { } e ? e.ToString("O") : "",
                    ["last_verified"] = _lastVerified is { } v ? v.ToString("O") : "",
                    ["device_registered"] = _deviceRegistered ? "1" : "0",
                });

            try
            {
                // GetFullPath makes a bare file name resolve to a directory, so CreateDirectory
                // gets a real parent path.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_licenseFile))!);
                File.WriteAllText(_licenseFile, FernetCrypto.Encrypt(System.Text.Encoding.UTF8.GetBytes(json), _key.Value));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;   // unwritable location: this session keeps the license, the next launch must re-verify
            }
        }

        /// <summary>Drop to Free and remove the license file. Call with the lock held.</summary>
        private void DowngradeLocked(LicenseStatus status)
        {
            // The email is captured before it is cleared so that State still reports whose license
            // was dropped.
            string email = _email;
            _email = _key_ = "";
            // Delete failures are ignored, so an undeletable file may reappear on the next Load.
            try { File.Delete(_licenseFile); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _status = status;
            _stateEmail = email;
            _expiresAt = _lastVerified = null;
            _deviceRegistered = false;
            // Only Expired gets a banner here. Free clears it unless Downgrade overrides it.
            _banner = status == LicenseStatus.Expired ? ExpiredBanner : "";
        }

        /// <summary>
        /// A non-blank banner replaces the one DowngradeLocked set, and a null or whitespace banner
        /// keeps it.
        /// </summary>
        private void Downgrade(LicenseStatus status, bool notify = true, string? banner = null)
        {
            lock (_lock)
            {
                DowngradeLocked(status);
                if (!string.IsNullOrWhiteSpace(banner))
                    _banner = banner!;
            }
            // Changed fires after the lock is released, so handlers never run while holding it.
            if (notify)
                Changed?.Invoke();
        }

        /// <summary>Call with the lock held: Pro with no successful verification within the offline grace.</summary>
        private bool GraceExceededLocked() =>
            _status == LicenseStatus.Pro && (_lastVerified is not { } v || _clock() - v > OfflineGrace);

        // ------------------------------------------------------------------ queries

        public bool InGraceExceeded()
        {
            // True for Pro with no recorded verification, or one older than OfflineGrace. For
            // example, a last verification 8 days ago gives true, while 6 days ago gives false.
            lock (_lock)
                return GraceExceededLocked();
        }

        /// <summary>Pro, unexpired, and within the offline grace.</summary>
        public bool IsPro()
        {
            lock (_lock)
            {
                // Expiry is checked against the clock here, even before a periodic check has
                // downgraded the state.
                if (_status != LicenseStatus.Pro || _expiresAt is not { } expiry || expiry <= _clock())
                    return false;
                return !GraceExceededLocked();
            }
        }

        /// <summary>True if a saved license is known to be past its expiry date.</summary>
        public bool IsExpired()
        {
            // Reflects the stored status only: a Pro whose date has passed reads false until Load
            // or PeriodicCheckAsync downgrades it.
            lock (_lock)
                return _status == LicenseStatus.Expired;
        }

        public string Describe()
        {
            lock (_lock)
            {
                // Active needs Pro, a future expiry and a verification within the grace. A Pro
                // failing either test falls through to the re-verify message.
                if (_status == LicenseStatus.Pro && _expiresAt is { } expiry && expiry > _clock() && !GraceExceededLocked())
                    return $"Tellario Pro - Active until {_expiresAt.Value.ToLocalTime():yyyy-MM-dd}";
                if (_status == LicenseStatus.Pro)
                    return "Tellario Pro - Offline grace period ended, connect to the internet to re-verify";
                return _status == LicenseStatus.Expired ? ExpiredBanner : "Tellario Free";
            }
        }

        /// <summary>
        /// The banner text for the UI. While Pro has exceeded the offline grace, the paused
        /// message is shown; otherwise the stored banner.
        /// </summary>
        public string Banner()
        {
            lock (_lock)
                return BannerLocked();
        }

        /// <summary>
        /// The paused message overrides any stored banner while the grace is exceeded, and the
        /// stored banner returns after the next successful verification.
        /// </summary>
        private string BannerLocked() =>
            _status == LicenseStatus.Pro && GraceExceededLocked()
                ? "Pro features paused: could not verify license for 7 days. Connect to the internet."
                : _banner;

        // ------------------------------------------------------------------ network

        internal async Task<VerifyResponse> VerifyRemoteAsync(string email, string key, bool activate, CancellationToken ct)
        {
            // The linked source adds a timeout on top of the caller's token. The first catch tells
            // the two apart: a timeout becomes Offline, while the caller's own cancellation
            // propagates.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_options.VerifyTimeout);

            try
            {
                var payload = new
                {
                    email,
                    key,
                    hwid = DeviceIdentity.Hwid(_machineId),
                    device_name = DeviceIdentity.DeviceName,
                    platform = DeviceIdentity.OsDescription,
                    app_version = DeviceIdentity.AppVersion,
                    activate,
                };

                // The HTTP status code is not checked. The parsed body alone decides the outcome.
                using var response = await _http.PostAsJsonAsync(VerifyUrl, payload, timeout.Token).ConfigureAwait(false);
                await using var body = await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
                using var doc = await JsonDocument.ParseAsync(body, cancellationToken: timeout.Token).ConfigureAwait(false);
                var root = doc.RootElement;

                // A body that is not an object or lacks "valid" is treated as unreachable, not as
                // a denial.
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("valid", out var validElement))
                    return new VerifyResponse(VerifyOutcome.Offline); // an error envelope, not a verification result

                string? message = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                string? code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                // Expiry is parsed for both valid and invalid replies. ActivateAsync and
                // PeriodicCheckAsync decide what to do with it.
                DateTimeOffset? expiresAt = root.TryGetProperty("expires_at", out var exp) ? LicenseExpiry.Parse(exp) : null;

                // Only JSON true or false count. A string or number in "valid" yields Offline.
                return validElement.ValueKind switch
                {
                    JsonValueKind.True => new VerifyResponse(VerifyOutcome.Valid, message, expiresAt),
                    JsonValueKind.False => new VerifyResponse(VerifyOutcome.Invalid, message, expiresAt, code),
                    _ => new VerifyResponse(VerifyOutcome.Offline),
                };
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return new VerifyResponse(VerifyOutcome.Offline); // timed out
            }
            catch (Exception ex) when (
                ex is HttpRequestException
                   or JsonException
                   or IOException)
            {
                // Network failures or a truncated or non-JSON body: all "offline", and all within the
                // user's grace period.
                return new VerifyResponse(VerifyOutcome.Offline);
            }
        }

        /// <summary>
        /// Verify with explicit activation; only a confirmed Pro unlock is persisted. Offline and
        /// denied activations leave the current state untouched.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(string email, string key, CancellationToken ct = default)
        {
            // Input is trimmed before checking, so whitespace-only fields are rejected without a
            // network call.
            email = email.Trim();
            key = key.Trim();
            if (email.Length == 0 || key.Length == 0)
                return new ActivationResult(false, "Enter both your email and license key.");

            VerifyResponse reply = await VerifyRemoteAsync(email, key, activate: true, ct).ConfigureAwait(false);
            if (reply.Outcome == VerifyOutcome.Offline)
                return new ActivationResult(false, "Could not reach tellario.example. Check your connection and try again.");
            if (reply.Outcome == VerifyOutcome.Invalid)
                return new ActivationResult(false, string.IsNullOrEmpty(reply.Message) ? "License is not valid. Renew at tellario.example." : reply.Message);
            // A Valid reply without an expiry, or with one already past, is still a failure, and
            // the state stays untouched.
            if (reply.ExpiresAt is null || reply.ExpiresAt <= _clock())
                return new ActivationResult(false, "License has expired. Renew at tellario.example.");

            // All fields change under one lock, so readers see either the old license or the new
            // one.
            lock (_lock)
            {
                _email = email;
                _key_ = key;
                _stateEmail = email;
                _status = LicenseStatus.Pro;
                _expiresAt = reply.ExpiresAt;
                _lastVerified = _clock();
                _deviceRegistered = true;
                _banner = ""; // a confirmed unlock clears any stale offline or expired banner
            }

            // Save runs outside the lock. Changed fires even if saving failed, since the session
            // still holds Pro.
            bool persisted = Save();
            Changed?.Invoke();
            string message = $"Tellario Pro activated - active until {reply.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}.";
            return new ActivationResult(true,
                persisted ? message : message + " (The license could not be saved and must be activated again after a restart.)");
        }

        /// <summary>Forget the license and drop to Free.</summary>
        public void Deactivate() => Downgrade(LicenseStatus.Free);

        // ------------------------------------------------------------------ verification

        /// <summary>
        /// One verification pass: re-verify against the server, downgrade only on a definitive
        /// Invalid, keep everything on Offline. Re-registers the device if the original
        /// activation's device registration failed.
        /// </summary>
        public async Task PeriodicCheckAsync(CancellationToken ct = default)
        {
            // Credentials are copied under the lock so the network call runs without holding it.
            string email, key;
            bool activate;
            lock (_lock)
            {
                if (_status != LicenseStatus.Pro)
                    return;
                email = _email;
                key = _key_;
                // Resends activation only while the device is not yet registered.
                activate = !_deviceRegistered;
            }

            VerifyResponse reply = await VerifyRemoteAsync(email, key, activate, ct).ConfigureAwait(false);
            switch (reply.Outcome)
            {
                // The stored expiry is kept if the server omits one. The state is saved first,
                // then downgraded if the returned expiry is missing or past.
                case VerifyOutcome.Valid:
                    DateTimeOffset? expiry = reply.ExpiresAt;
                    lock (_lock)
                    {
                        _expiresAt = expiry ?? _expiresAt;
                        _lastVerified = _clock();
                        _deviceRegistered = true;
                    }
                    Save();
                    if (expiry is null || expiry <= _clock())
                        Downgrade(LicenseStatus.Expired);
                    break;
                case VerifyOutcome.Invalid:
                    // Only the device_removed and device_limit codes carry the server message into
                    // the banner. Other denials drop to Free with no banner.
                    Downgrade(LicenseStatus.Free, banner: reply.Code is "device_removed" or "device_limit" ? reply.Message : null);
                    break;
                // Offline changes nothing stored. It only notifies, so the UI can show the paused
                // banner once the grace is exceeded.
                default:
                    if (InGraceExceeded())
                        Changed?.Invoke(); // paused message; Pro itself is left intact
                    break;
            }

            // Catches a local expiry that passed while the server was unreachable. For example, an
            // Offline pass one hour after the stored expiry still ends in Expired.
            bool expired;
            lock (_lock)
                expired = _status == LicenseStatus.Pro && _expiresAt is { } exp && exp <= _clock();
            if (expired)
                Downgrade(LicenseStatus.Expired);
        }

        // ------------------------------------------------------------------ background loop

        /// <summary>
        /// The background loop: waits the initial delay first, then checks at every interval.
        /// The checks do nothing for non-Pro.
        /// </summary>
        public void StartBackground()
        {
            // Does nothing while a loop is still running. A completed loop is replaced with a
            // fresh token.
            CancellationToken token;
            lock (_lock)
            {
                if (_loop is { IsCompleted: false })
                    return;
                _cts = new CancellationTokenSource();
                token = _cts.Token;
                _loop = Task.Run(() => LoopAsync(token));
            }
        }

        /// <summary>
        /// Waits InitialDelay before the first check, then CheckInterval between checks.
        /// Cancellation during any wait ends the loop quietly.
        /// </summary>
        private async Task LoopAsync(CancellationToken ct)
        {
            try
            {
                await Task.Delay(_options.InitialDelay, ct).ConfigureAwait(false);
                while (!ct.IsCancellationRequested)
                {
                    // Cancellation is rethrown so the outer catch exits the loop, and any other
                    // failure is dropped so the next interval still runs.
                    try { await PeriodicCheckAsync(ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception) { } // a failed pass must not kill the loop
                    await Task.Delay(_options.CheckInterval, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Takes the handles under the lock but cancels and waits after releasing it, because a
        /// running check needs the same lock and waiting while holding it would block it.
        /// </summary>
        public void Stop()
        {
            Task? loop;
            CancellationTokenSource? cts;
            lock (_lock)
            {
                loop = _loop;
                cts = _cts;
                _loop = null;
                _cts = null;
            }
            cts?.Cancel();
            // Waits at most three seconds, then disposes the source whether or not the loop has
            // finished.
            try { loop?.Wait(TimeSpan.FromSeconds(3)); } catch (AggregateException) { }
            cts?.Dispose();
        }

        /// <summary>
        /// Disposing only stops the loop. The HttpClient is not disposed here.
        /// </summary>
        public void Dispose() => Stop();
    }
}
