/*
 * Verifies server-signed licence and trial tokens against an embedded P-256 public key, works out
 * the app's licence status from them, and runs the licensing and update commands the UI sends
 * through HandleAsync. Each token is a base64url "payload.signature" pair. Verify checks the
 * signature over the raw payload bytes, then the token type and the device it is bound to. Network
 * commands go through Post, and StoreToken writes a token to the JSON record (via Load and Save)
 * only after it verifies. Status rebuilds everything from that record on every call. Updates keeps
 * the last verified manifest in static state, so Check must run before Download and Install.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alnerel;

// Client half of the licensing: the server signs, the app only verifies.
internal static class Licensing
{
    // PEM public key for P-256.
    private const string PublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEr6gFbRz+6AcgA18+0kjl12ZDtCcg
A1dAGwYZjnMhF2hDGeoGTDZFQfYzXhuiRjxxbc2qLwQp6IO/u7fAY50DPw==
-----END PUBLIC KEY-----
""";

    private const string DefaultApi = "https://admin.melsalia.example/api/alnerel/v1";
    /// <summary>
    /// Only feeds the trialMsLeft shown before any trial token exists; a real trial's end comes
    /// from the signed token's expiresAt.
    /// </summary>
    private const int TrialDays = 14;

    // Where the credential lives; ALNEREL_DATA overrides it.
    private static readonly string Dir = Environment.GetEnvironmentVariable("ALNEREL_DATA")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Alnerel");
    /// <summary>
    /// Save also writes a ".tmp" file next to this one before moving it into place.
    /// </summary>
    private static readonly string StoreFile = Path.Combine(Dir, "license.dat");

    /// <summary>
    /// Read again on every access, so changing ALNEREL_API takes effect without a restart. Trailing
    /// slashes are trimmed so that joins like Api + "/config" never produce "//".
    /// </summary>
    public static string Api => (Environment.GetEnvironmentVariable("ALNEREL_API") ?? DefaultApi).TrimEnd('/');
    /// <summary>
    /// needsRefresh turns true once validUntil is less than seven days past seen; for example,
    /// validUntil three days ahead gives true.
    /// </summary>
    private static readonly TimeSpan RefreshBefore = TimeSpan.FromDays(7);

    // The timeout bounds every network call.
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// One shared client carries every licensing, config and update request.
    /// </summary>
    private static HttpClient CreateHttp()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        // Sends the product version in the User-Agent header.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Alnerel/" + Application.ProductVersion);
        return client;
    }
    private static readonly ECDsa Key = CreateKey();
    /// <summary>
    /// The key is imported once and shared by every Verify call. It holds only the public half, so
    /// it can check signatures but never make them.
    /// </summary>
    private static ECDsa CreateKey()
    {
        var k = ECDsa.Create();
        k.ImportFromPem(PublicKeyPem.AsSpan());
        return k;
    }

    // ── device identity ─────────────────────────────────────────────────────────────
    private static string? _machine;
    /// <summary>16 bytes of hex, stable per device.</summary>
    public static string MachineId() => _machine ??= Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes("alnerel-device|" + MachineRaw().Trim().ToLowerInvariant()))[..16]).ToLowerInvariant();

    /// <summary>
    /// Prefers the Windows MachineGuid from the 64-bit registry view, so 32-bit and 64-bit
    /// processes see the same value. MachineId lower-cases and trims this, prefixes it, hashes it
    /// with SHA-256, keeps the first 16 bytes (32 hex characters) and caches the result in
    /// _machine.
    /// </summary>
    private static string MachineRaw()
    {
        try
        {
            using var k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing, empty or non-string value falls through to the fallback, as does any
            // registry exception.
            if (k?.GetValue("MachineGuid") is string g && g.Length > 0) return g;
        }
        catch { /* fall through to the stable fallback */ }
        // With the fallback, two users on the same machine get different device ids.
        return Environment.MachineName + "|" + Environment.UserName;
    }

    // ── local record ────────────────────────────────────────────────────────────────
    private sealed class Stored
    {
        /// <summary>
        /// Raw token strings exactly as the server sent them. They are verified again on every read
        /// and never trusted from the file alone.
        /// </summary>
        public string? License { get; set; }
        public string? Trial { get; set; }
        /// <summary>
        /// Highest millisecond timestamp ever observed. Status never lets its notion of "now" drop
        /// below this.
        /// </summary>
        public long LastSeen { get; set; }
        /// <summary>
        /// Time of the last successful StoreToken.
        /// </summary>
        public long CheckedAt { get; set; }
        // The end of a subscription, kept so the status can still name the serial and plan.
        public string? EndedSerial { get; set; }
        public string? EndedPlan { get; set; }
        /// <summary>
        /// Local time at which a refresh reported subscription_ended.
        /// </summary>
        public long EndedAt { get; set; }
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, yields an empty record, so a
    /// corrupt store reads as "no credential" instead of throwing.
    /// </summary>
    private static Stored Load()
    {
        try
        {
            return File.Exists(StoreFile)
                ? JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(StoreFile)) ?? new Stored()
                : new Stored();
        }
        catch { return new Stored(); }
    }
    /// <summary>
    /// Writes to a temporary file and then moves it over the real one, so a crash part-way through
    /// leaves the previous record intact. Exceptions reach the caller.
    /// </summary>
    private static void Save(Stored s)
    {
        Directory.CreateDirectory(Dir);
        var tmp = StoreFile + ".tmp";
        File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(s));
        File.Move(tmp, StoreFile, true);
    }

    // ── verification ────────────────────────────────────────────────────────────────
    private static byte[] B64(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight((s.Length + 3) / 4 * 4, '='));

    /// <summary>The payload as JSON, or null for a forgery, a replay of another token type, or a
    /// credential that belongs to a different device. The signature is verified over the exact
    /// bytes that are parsed: there is no re-serialisation step to disagree with the server.</summary>
    public static JsonObject? Verify(string? token, string type, bool bindToDevice = true)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        try
        {
            var parts = token.Split('.');
            // Exactly one dot is required; a three-part token is rejected.
            if (parts.Length != 2) return null;
            // B64 maps the base64url alphabet back to standard base64 and pads to a multiple of
            // four; for example, 86 characters become 88.
            var payload = B64(parts[0]);
            var sig = B64(parts[1]);
            // A 64-byte signature is taken as raw r‖s (two 32-byte P-256 values); any other length
            // is parsed as DER.
            var fmt = sig.Length == 64 ? DSASignatureFormat.IeeeP1363FixedFieldConcatenation
                                       : DSASignatureFormat.Rfc3279DerSequence;
            // The signature is checked before the payload is parsed, so unsigned bytes never reach
            // the JSON parser.
            if (!Key.VerifyData(payload, sig, HashAlgorithmName.SHA256, fmt)) return null;
            if (JsonNode.Parse(payload) is not JsonObject o) return null;
            // The type check stops a trial token from being accepted as a licence, and the
            // reverse.
            if (o["type"]?.GetValue<string>() != type) return null;
            // bindToDevice is false only for update manifests, which are not issued per device.
            if (bindToDevice && o["machine"]?.GetValue<string>() != MachineId()) return null;
            return o;
        }
        catch { return null; }
    }

    // ── derived status ──────────────────────────────────────────────────────────────
    private static long L(JsonObject? o, string k) { try { return o?[k]?.GetValue<long>() ?? 0; } catch { return 0; } }
    /// <summary>
    /// Like L, which returns 0 for a missing or wrongly typed field, this returns null instead of
    /// throwing.
    /// </summary>
    private static string? S(JsonObject? o, string k) { try { return o?[k]?.GetValue<string>(); } catch { return null; } }
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// Returns an anonymous object for the UI. Every field is derived from the stored tokens, which
    /// are verified afresh on each call.
    /// </summary>
    public static object Status()
    {
        var store = Load();
        var lic = Verify(store.License, "license");
        var trial = Verify(store.Trial, "trial");

        // The newest evidence of wall time, seen here or minted by the server.
        var now = Now();
        // Example: now=1,000 and LastSeen=5,000 with no tokens gives seen=5,000. A token's
        // issuedAt can push seen further forward.
        var seen = Math.Max(now, Math.Max(store.LastSeen, Math.Max(L(lic, "issuedAt"), L(trial, "issuedAt"))));
        // Flags the clock as set back when it is more than one hour behind seen. Example:
        // seen=10,000,000 and now=6,000,000 gives 6,000,000 < 6,400,000, so the flag is true.
        var tampered = now < seen - 3600_000;
        // The record is written only when seen has advanced. A failed save is ignored so that
        // status is still returned.
        if (seen > store.LastSeen) { store.LastSeen = seen; try { Save(store); } catch { } }

        var hasLic = lic != null;
        var expiresAt = L(lic, "expiresAt");
        // An expiresAt of 0 means the subscription has no end date.
        var ended = hasLic && expiresAt > 0 && seen >= expiresAt;
        // Precedence: an ended subscription; then a verified licence, which is "activated" while
        // validUntil is ahead and "offline" after; then an unexpired trial; then an ended
        // subscription remembered after the licence was cleared; then an expired trial; then
        // "none".
        var state = ended ? "ended" : hasLic ? (L(lic, "validUntil") > seen ? "activated" : "offline")
            : trial != null && L(trial, "expiresAt") > seen ? "trial"
            : store.EndedSerial != null ? "ended"
            : trial != null ? "expired" : "none";

        // serial, plan and subEnd fall back to the stored Ended* values only in the "ended" state.
        return new
        {
            state,
            machine = MachineId(),
            clockBack = tampered,
            serial = S(lic, "serial") ?? (state == "ended" ? store.EndedSerial : null),
            name = S(lic, "name") ?? S(trial, "name"),
            email = S(lic, "email") ?? S(trial, "email"),
            plan = S(lic, "plan") ?? (state == "ended" ? store.EndedPlan : null),
            devices = L(lic, "devices"),
            maxDevices = L(lic, "maxDevices"),
            validUntil = L(lic, "validUntil"),
            months = L(lic, "months"),
            subStart = L(lic, "startsAt"),
            subEnd = expiresAt > 0 ? expiresAt : state == "ended" ? store.EndedAt : 0,
            needsRefresh = hasLic && L(lic, "validUntil") - seen < (long)RefreshBefore.TotalMilliseconds,
            trialId = S(trial, "trialId"),
            trialStart = L(trial, "startedAt"),
            trialEnd = L(trial, "expiresAt"),
            trialMsLeft = trial == null ? TrialDays * 86_400_000L : Math.Max(0, L(trial, "expiresAt") - seen),
            now = seen,
            checkedAt = store.CheckedAt,
        };
    }

    // ── network ─────────────────────────────────────────────────────────────────────
    public sealed class LicenseException(string code, string? message = null) : Exception(message ?? code)
    {
        /// <summary>
        /// A short machine-readable reason: "network", "http_&lt;status&gt;", "bad_signature",
        /// "bad_hash" or the server's own error string.
        /// </summary>
        public string Code { get; } = code;
    }

    /// <summary>
    /// Transport failures become "network". Any non-success status, non-object body or "error"
    /// field throws. The code is the server's error if one is present, otherwise "bad_response" for
    /// a 2xx, otherwise for example "http_500".
    /// </summary>
    private static async Task<JsonObject> Post(string path, object body)
    {
        HttpResponseMessage res;
        try
        {
            res = await Http.PostAsync(Api + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        }
        catch (Exception e) { throw new LicenseException("network", e.Message); }
        using (res)
        {
            JsonObject? o = null;
            // An unparsable body leaves o null, which the check below turns into an exception.
            try { o = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject; } catch { }
            if (!res.IsSuccessStatusCode || o == null || o["error"] != null)
                throw new LicenseException(S(o, "error") ?? (res.IsSuccessStatusCode ? "bad_response" : $"http_{(int)res.StatusCode}"),
                    S(o, "message"));
            return o;
        }
    }

    /// <summary>
    /// Each request carries the device id, the version without "+build" metadata, and the OS
    /// string. Fields from extra are merged on top and override same-named keys.
    /// </summary>
    private static JsonObject Base(JsonObject args, object? extra = null)
    {
        var body = new JsonObject
        {
            ["machine"] = MachineId(),
            ["appVersion"] = Application.ProductVersion.Split('+')[0],
            ["os"] = Environment.OSVersion.VersionString,
            ["email"] = S(args, "email"),
            ["name"] = S(args, "name"),
        };
        // Each node is detached from x before being added to body, because a JsonNode can have
        // only one parent. ToList takes a snapshot, so removing entries does not disturb the loop.
        if (extra != null && JsonSerializer.SerializeToNode(extra) is JsonObject x)
            foreach (var kv in x.ToList()) { x.Remove(kv.Key); body[kv.Key] = kv.Value; }
        return body;
    }

    /// <summary>Verify a server answer and keep it, signature included: a malformed
    /// or unsigned answer must never replace what is stored.</summary>
    private static JsonObject SignedIn(JsonObject r)
    {
        // Every sign-in path expects a trial token. If it fails verification, bad_signature is
        // thrown before anything is saved.
        StoreToken(r, "trial");
        // Status runs after the store, so it reflects the new token.
        var status = (JsonObject)JsonSerializer.SerializeToNode(Status())!;
        // Cloned because the original node still belongs to r.
        status["serials"] = r["serials"]?.DeepClone() ?? new JsonArray();
        status["account"] = new JsonObject { ["name"] = S(r, "name"), ["email"] = S(r, "email") };
        return status;
    }

    private static void StoreToken(JsonObject r, string type)
    {
        var token = S(r, "token");
        // Verified with device binding, so a token issued to another device is refused.
        if (Verify(token, type) == null) throw new LicenseException("bad_signature", "Server answer could not be verified");
        // The record is reloaded rather than passed in, so fields written since the caller last
        // read it are kept.
        var store = Load();
        if (type == "license")
        {
            store.License = token;
            // A registered subscription supersedes whatever ended.
            store.EndedSerial = null; store.EndedPlan = null; store.EndedAt = 0;
        }
        else store.Trial = token;
        store.CheckedAt = Now();
        Save(store);
    }

    /// <summary>One bridge command per UI action.</summary>
    public static async Task<object?> HandleAsync(string cmd, JsonObject args)
    {
        // Exceptions propagate to the bridge caller; LicenseException carries a Code the UI can
        // act on.
        switch (cmd)
        {
            case "licStatus":
                return Status();

            case "licSendCode":
            {
                // ttl and resendAfter are 0 when the server omits them.
                var r = await Post("/auth/send-code", Base(args));
                return new { ok = true, ttl = L(r, "ttl"), resendAfter = L(r, "resendAfter") };
            }

            case "licTrial":
            {
                long? claimedStart = null;
                // A missing or wrongly typed claimedStart stays null and is sent as null.
                try { claimedStart = args["claimedStart"]?.GetValue<long>(); } catch { }
                var legacy = false;
                try { legacy = args["legacy"]?.GetValue<bool>() ?? false; } catch { }
                return SignedIn(await Post("/trial/start", Base(args,
                    new { claimedStart, code = S(args, "code"), legacy })));
            }

            case "licRegister":
                return SignedIn(await Post("/auth/register", Base(args,
                    new { password = S(args, "password"), code = S(args, "code") })));

            case "licLogin":
                return SignedIn(await Post("/auth/login", Base(args, new { password = S(args, "password") })));

            case "licGoogleStart":
            {
                // A 64-hex-character nonce that links the browser sign-in to the licGooglePoll
                // calls that follow, which pass it back as "n".
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                var origin = Api.EndsWith("/api/alnerel/v1") ? Api[..^"/api/alnerel/v1".Length] : Api;
                return new { n = nonce, url = $"{origin}/alnerel-auth/google?n={nonce}" };
            }

            case "licGooglePoll":
            {
                var r = await Post("/auth/google/poll", Base(args, new { n = S(args, "n") }));
                // While pending, nothing is stored and the UI polls again.
                if (r["pending"]?.GetValue<bool>() == true) return new { pending = true };
                return SignedIn(r);
            }

            case "licActivate":
            {
                // Example: " ab-12 " becomes "AB-12".
                var serial = (args["serial"]?.GetValue<string>() ?? "").Trim().ToUpperInvariant();
                // A stored licence clears any remembered ended subscription.
                StoreToken(await Post("/license/activate", Base(args, new { serial })), "license");
                return Status();
            }

            case "licRefresh":
            {
                var store = Load();
                // Without a verified licence there is nothing to refresh, so no request is made.
                if (Verify(store.License, "license") is not JsonObject lic) return (object)Status();
                try
                {
                    StoreToken(await Post("/license/refresh",
                        Base(args, new { serial = S(lic, "serial"), token = store.License })), "license");
                }
                catch (LicenseException e) when (e.Code is "revoked" or "invalid_serial" or "not_activated" or "subscription_ended")
                {
                    // The record is reloaded before the licence is dropped. The filter above means
                    // network and other errors rethrow with the licence kept.
                    store = Load();
                    store.License = null;
                    if (e.Code == "subscription_ended")
                    {
                        // Keeping serial and plan lets Status still name the ended subscription.
                        store.EndedSerial = S(lic, "serial");
                        store.EndedPlan = S(lic, "plan");
                        store.EndedAt = Now();
                    }
                    Save(store);
                    // Rethrown after saving so the UI still learns the reason.
                    throw;
                }
                return Status();
            }

            case "licDeactivate":
            {
                var store = Load();
                // A Post failure throws here, before the local clear, so the licence stays stored
                // if the server cannot be reached.
                if (Verify(store.License, "license") is JsonObject lic)
                    await Post("/license/deactivate",
                        Base(args, new { serial = S(lic, "serial"), token = store.License }));
                store = Load();
                store.License = null;
                Save(store);
                return Status();
            }

            case "licConfig":
            {
                // Cached so it is still there off-line.
                var cache = Path.Combine(Dir, "config.json");
                try
                {
                    var raw = await Http.GetStringAsync(Api + "/config");
                    // Parsing happens before caching, so a body that fails to parse is never
                    // written over the cache.
                    var json = JsonNode.Parse(raw);
                    try { Directory.CreateDirectory(Dir); File.WriteAllText(cache, raw); } catch { }
                    return json;
                }
                catch
                {
                    // Any fetch or parse failure falls back to the cached copy, or null when there
                    // is none.
                    try { return File.Exists(cache) ? JsonNode.Parse(File.ReadAllText(cache)) : null; }
                    catch { return null; }
                }
            }

            case "updCheck":
                return await Updates.Check(args["manual"]?.GetValue<bool>() ?? false);

            case "updDownload":
                return await Updates.Download();

            case "updCancel":
                // Returns null.
                Updates.Cancel();
                return null;

            case "updInstall":
                return Updates.Install();

            default:
                throw new InvalidOperationException("Unknown command: " + cmd);
        }
    }
    /// <summary>
    /// Shares _latest, _file and _cts across calls; Download and Install throw until Check has
    /// stored a manifest.
    /// </summary>
    public static class Updates
    {
        /// <summary>
        /// Payload of the last manifest that passed verification and the URL check.
        /// </summary>
        private static JsonObject? _latest;
        /// <summary>
        /// Installer whose hash matched _latest when it was written.
        /// </summary>
        private static string? _file;

        private static CancellationTokenSource? _cts;

        /// <summary>Progress is pushed to the page rather than returned.</summary>
        public static Action<JsonObject>? Post;

        /// <summary>
        /// Example: "1.2.3-beta+abc" becomes 1.2.3. A single number such as "2" or an unparsable
        /// string gives 0.0.
        /// </summary>
        private static Version V(string? s) =>
            Version.TryParse((s ?? "0").Split('+', '-')[0], out var v) ? v : new Version(0, 0);

        /// <summary>Ask the server what is current. The manifest it returns is signed, and the
        /// download it points at is verified against that signature before Install offers it.</summary>
        public static async Task<object?> Check(bool manual)
        {
            var cur = Application.ProductVersion.Split('+')[0];
            JsonObject? r;
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"{Api}/app/latest?version={Uri.EscapeDataString(cur)}&channel=stable&machine={MachineId()}");
                using var res = await Http.SendAsync(req);
                // A 404 means nothing is published; it is reported as "no update" for the current
                // version.
                if (res.StatusCode == HttpStatusCode.NotFound)
                    return new { current = cur, version = cur, newer = false, mandatory = false, notes = "", size = 0L, publishedAt = (string?)null, downloaded = false };
                // This LicenseException passes through the catch below unchanged; every other
                // failure becomes "network".
                if (!res.IsSuccessStatusCode) throw new LicenseException($"http_{(int)res.StatusCode}");
                r = JsonNode.Parse(await res.Content.ReadAsStringAsync()) as JsonObject;
            }
            catch (LicenseException) { throw; }
            catch (Exception e) { throw new LicenseException("network", e.Message); }

            // Update manifests are not device-bound, hence false.
            var token = Verify(S(r, "token"), "update", false) ?? throw new LicenseException("bad_signature", "Update manifest could not be verified");
            if (!Uri.TryCreate(S(token, "url") ?? "", UriKind.Absolute, out var dl) || dl.Scheme != Uri.UriSchemeHttps && !(dl.Scheme == Uri.UriSchemeHttp && dl.IsLoopback))
                throw new LicenseException("bad_manifest", "Update URL must be https");

            // This is set only after verification. Download and Install work solely from it; a
            // download made for another manifest no longer counts.
            if (S(_latest, "sha256") != S(token, "sha256")) _file = null;
            // Stored only after both checks above have passed.
            _latest = token;
            var latest = S(token, "version");
            return new
            {
                current = cur,
                version = latest,
                newer = V(latest) > V(cur),
                mandatory = (token["mandatory"]?.GetValue<bool>() ?? false) || V(cur) < V(S(token, "minVersion")),
                notes = S(token, "notes") ?? "",
                size = L(token, "size"),
                publishedAt = S(token, "publishedAt"),
                downloaded = _file != null && File.Exists(_file),
            };
        }

        /// <summary>
        /// Cancelling makes the read loop throw OperationCanceledException to Download's caller.
        /// </summary>
        public static void Cancel() => _cts?.Cancel();

        public static async Task<object?> Download()
        {
            var meta = _latest ?? throw new InvalidOperationException("check first");
            var url = S(meta, "url")!;
            var sha = (S(meta, "sha256") ?? "").ToLowerInvariant();
            var size = L(meta, "size");

            var dir = Path.Combine(Path.GetTempPath(), "AlnerelUpdate");
            Directory.CreateDirectory(dir);
            // SafeVer keeps digits and dots only; for example, "1.4.0-rc" becomes "1.4.0".
            var file = Path.Combine(dir, "TelraVio-" + SafeVer(S(meta, "version")) + ".exe");

            // Already here and intact: no point re-downloading over a flaky link.
            if (File.Exists(file) && Sha256(file) == sha) { _file = file; return new { path = file, cached = true }; }

            // Any earlier download is cancelled before its token source is replaced.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            var tmp = file + ".part";
            // Headers are read first, so the body is streamed rather than buffered in memory.
            using (var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                res.EnsureSuccessStatusCode();
                // Falls back to the manifest size when there is no Content-Length.
                var total = res.Content.Headers.ContentLength ?? size;
                long got = 0, lastPost = 0;
                using (var src = await res.Content.ReadAsStreamAsync(ct))
                using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    var buf = new byte[64 * 1024];
                    int n;
                    while ((n = await src.ReadAsync(buf, ct)) > 0)
                    {
                        await dst.WriteAsync(buf.AsMemory(0, n), ct);
                        got += n;
                        // With 64 KiB reads, the first progress event fires after the ninth chunk
                        // (576 KiB > 512 KiB), with another at completion when the total is known.
                        if (got - lastPost > 512 * 1024 || got == total)
                        {
                            lastPost = got;
                            Post?.Invoke(new JsonObject { ["event"] = "update", ["phase"] = "download", ["got"] = got, ["total"] = total });
                        }
                    }
                }
            }

            // Never install a file whose hash does not match the signed manifest.
            if (Sha256(tmp) != sha) { File.Delete(tmp); throw new LicenseException("bad_hash", "Downloaded file is corrupted"); }
            // Only a file whose hash matched replaces the final name.
            File.Move(tmp, file, true);
            _file = file;
            return new { path = file, cached = false };
        }

        /// <summary>Launch the installer.</summary>
        public static object? Install()
        {
            // The file is hashed again at launch, so a file altered after download is refused.
            var meta = _latest ?? throw new InvalidOperationException("check first");
            if (_file == null || !File.Exists(_file) || Sha256(_file) != (S(meta, "sha256") ?? "").ToLowerInvariant())
                throw new LicenseException("bad_hash", "Download the update again");
            // Started through the shell with "--update"; returns true once launched.
            Process.Start(new ProcessStartInfo(_file, "--update") { UseShellExecute = true });
            return true;
        }

        private static string SafeVer(string? v) => new((v ?? "new").Where(c => char.IsDigit(c) || c == '.').ToArray());

        /// <summary>
        /// Lower-case hex, to compare with the lower-cased manifest hash.
        /// </summary>
        private static string Sha256(string file)
        {
            using var fs = File.OpenRead(file);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
    }
}
