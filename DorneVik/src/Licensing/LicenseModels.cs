/*
 * Implements online subscription checks. LicenseService posts the key, the device hash, an
 * installation ID and a fresh nonce to the licensing API. It accepts the answer only if the
 * payload's RSA-PSS SHA-256 signature verifies against a public key fetched from the same API, and
 * the grant matches this device, installation and nonce, is active and is inside its time windows.
 * Successful checks persist the key and installation ID through LicenseStore, which encrypts them
 * with DPAPI for the current user. Each launch repeats the online check, and failures return a
 * LicenseCheckResult rather than throwing.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DorneVik.Licensing
{
    public sealed class LicenseGrant
    {
        public string Issuer { get; set; } = "";
        public string Audience { get; set; } = "";
        public string Subject { get; set; } = "";
        public string DeviceHash { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string Nonce { get; set; } = "";
        public string Status { get; set; } = "";
        /// <summary>free, pro, or elite. Missing values are treated as free by parsers.</summary>
        public string Tier { get; set; } = "free";
        /// <summary>
        /// VerifyGrant rejects the whole grant if this list is null or any ID fails the lowercase
        /// slug pattern.
        /// </summary>
        public List<string> EntitledGameIds { get; set; } = [];
        /// <summary>
        /// Unix seconds. VerifyGrant allows the issue time to be at most 60 seconds in the future
        /// and the lifetime (expiry minus issue) to be at most 600 seconds.
        /// </summary>
        public long IssuedAtUnix { get; set; }
        public long ExpiresAtUnix { get; set; }
        public long SubscriptionEndUnix { get; set; }
        /// <summary>
        /// Optional. When it is non-empty, it must match the same slug pattern as the entitled IDs.
        /// </summary>
        public string? SelectedGameId { get; set; }
    }

    public static class LicenseTierExtensions
    {
        public static bool IsPaid(this LicenseTier tier) => tier != LicenseTier.Free;

        /// <summary>
        /// Matching ignores case, and anything other than elite or pro, including null, maps to
        /// Free.
        /// </summary>
        public static LicenseTier Parse(this string? tier) => string.Equals(tier, "elite", StringComparison.OrdinalIgnoreCase)
            ? LicenseTier.Elite
            : string.Equals(tier, "pro", StringComparison.OrdinalIgnoreCase)
                ? LicenseTier.Pro
                : LicenseTier.Free;
    }

    public sealed class LicenseServerResponse
    {
        public bool Authorized { get; set; }
        public string? Payload { get; set; }
        public string? Signature { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        public long? ServerTimeUnix { get; set; }
    }

    public sealed class StoredLicense
    {
        public string LicenseKey { get; set; } = "";
        /// <summary>
        /// A 32-character hex GUID created at activation and reused on later validate and
        /// select-game requests, because the grant must echo it back.
        /// </summary>
        public string InstallationId { get; set; } = "";
    }

    public sealed class LicenseService
    {
        /// <summary>
        /// The DORNEVIK_API_ORIGIN environment variable overrides the origin. Because the relative
        /// path starts with a slash, any path on that origin is replaced, and the trailing slash
        /// makes relative requests such as validate resolve beneath it.
        /// </summary>
        private static readonly Uri DefaultApi = new(new Uri(Environment.GetEnvironmentVariable("DORNEVIK_API_ORIGIN") ?? "https://DorneVik.example"), "/api/v1/licenses/");
        /// <summary>
        /// Web defaults give camelCase names and case-insensitive property matching. They are used
        /// for the request body, the server response and the grant payload.
        /// </summary>
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        private readonly HttpClient _http;
        private readonly LicenseStore _store;
        private readonly DeviceIdentityService _device = new();

        public LicenseService(string dataDirectory, HttpClient? httpClient = null)
        {
            _store = new LicenseStore(dataDirectory);
            // A caller-supplied client is used as given, so its base address must already point at
            // the licenses path. Only the default client gets the 15-second timeout and the HTTP/2
            // preference.
            _http = httpClient ?? new HttpClient
            {
                BaseAddress = DefaultApi,
                Timeout = TimeSpan.FromSeconds(15),
                DefaultRequestVersion = System.Net.HttpVersion.Version20,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrHigher
            };
            // The user agent is added to a caller-supplied client as well.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd(
                "DorneVik/" + System.Windows.Forms.Application.ProductVersion + " Windows");
        }

        public StoredLicense? StoredLicense => _store.Read();

        /// <summary>
        /// Read returns null both for a missing file and for any read or decrypt error. Either case
        /// asks for activation rather than failing.
        /// </summary>
        public async Task<LicenseCheckResult> AuthorizeStoredAsync(CancellationToken cancellationToken)
        {
            var stored = _store.Read();
            if (stored is null)
                return LicenseCheckResult.RequiresActivation("Enter the license emailed to you after subscribing.");
            return await AuthorizeAsync(stored.LicenseKey, stored.InstallationId, true, cancellationToken);
        }

        public async Task<LicenseCheckResult> ActivateAsync(string key, CancellationToken cancellationToken)
        {
            key = NormalizeKey(key);
            // NormalizeKey uppercases the key and strips whitespace plus em and en dashes, but not
            // plain hyphens. The pattern then requires four groups of eight characters from A-Z
            // and 2-9.
            if (!Regex.IsMatch(key, "^MGF-[A-Z2-9]{8}-[A-Z2-9]{8}-[A-Z2-9]{8}-[A-Z2-9]{8}$"))
                return LicenseCheckResult.Failure("invalid_format", "That does not look like a DorneVik license. Check the entire key from your email.");
            // Activation always mints a new installation ID, so activating again presents a
            // different installation to the server.
            return await AuthorizeAsync(key, Guid.NewGuid().ToString("N"), false, cancellationToken, null);
        }

        public async Task<LicenseCheckResult> SelectGameAsync(string gameId, CancellationToken cancellationToken)
        {
            var stored = _store.Read();
            if (stored is null)
                return LicenseCheckResult.Failure("activation_required", "Activate the device license before selecting a game.");
            // A lowercase letter or digit comes first, then 2 to 127 more of those or hyphens,
            // giving 3 to 128 characters. VerifyGrant enforces the same pattern on grant game IDs.
            if (!Regex.IsMatch(gameId, "^[a-z0-9][a-z0-9\\-]{2,127}$"))
                return LicenseCheckResult.Failure("invalid_game", "This game could not be assigned a safe license identifier.");
            return await AuthorizeAsync(stored.LicenseKey, stored.InstallationId, false, cancellationToken, gameId);
        }

        public void ForgetLicense() => _store.Clear();

        /// <summary>
        /// All three entry points share this method. A game ID selects the select-game endpoint;
        /// otherwise validateOnly chooses between validate and activate.
        /// </summary>
        private async Task<LicenseCheckResult> AuthorizeAsync(string key, string installationId, bool validateOnly, CancellationToken cancellationToken, string? gameId = null)
        {
            try
            {
                var device = _device.Get();
                // Each request gets a new 256-bit nonce, and VerifyGrant requires the grant to
                // echo it, so a grant from an earlier request is refused.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                string productVersion = System.Windows.Forms.Application.ProductVersion ?? "1.0.0";
                int buildSeparator = productVersion.IndexOf('+');
                // Drops build metadata after '+', so "2.3.1+abc123" becomes "2.3.1". A '+' at
                // index 0 is kept, because only a positive index cuts.
                string reportedVersion = (buildSeparator > 0 ? productVersion[..buildSeparator] : productVersion).Trim();
                if (reportedVersion.Length == 0) reportedVersion = "1.0.0";
                // Blank values fall back to defaults, and each field is cut to a fixed maximum
                // (39, 159 and 255 characters) before it is sent.
                if (reportedVersion.Length > 39) reportedVersion = reportedVersion[..39];
                string operatingSystem = (device.OsVersion ?? "Windows").Trim();
                if (operatingSystem.Length == 0) operatingSystem = "Windows";
                if (operatingSystem.Length > 159) operatingSystem = operatingSystem[..159];
                string deviceName = (device.Name ?? "WindowsPC").Trim();
                if (deviceName.Length == 0) deviceName = "WindowsPC";
                if (deviceName.Length > 255) deviceName = deviceName[..255];
                var request = new
                {
                    licenseKey = key,
                    deviceHash = device.Hash,
                    deviceName,
                    osVersion = operatingSystem,
                    installationId,
                    clientVersion = reportedVersion,
                    nonce,
                    gameId = gameId ?? ""
                };
                using var response = await _http.PostAsJsonAsync(
                    gameId is null ? validateOnly ? "validate" : "activate" : "select-game",
                    request, Json, cancellationToken);
                var raw = await response.Content.ReadAsStringAsync(cancellationToken);
                LicenseServerResponse? result;
                // The body is parsed before the status code is checked, so an error status with a
                // JSON body still surfaces the server's own error code and message.
                try { result = JsonSerializer.Deserialize<LicenseServerResponse>(raw, Json); }
                catch (JsonException) { return LicenseCheckResult.Failure("server_response", "The licensing server returned an invalid response. No offline access was allowed."); }
                if (result is null || !response.IsSuccessStatusCode || !result.Authorized)
                    return LicenseCheckResult.Failure(result?.Error ?? "subscription_required", result?.Message ?? FailureMessage((int)response.StatusCode));

                if (string.IsNullOrWhiteSpace(result.Payload) || string.IsNullOrWhiteSpace(result.Signature))
                    return LicenseCheckResult.Failure("unsigned_grant", "The server did not provide a signed authorization grant.");

                // The public key is fetched again on each authorization. A non-success status
                // throws HttpRequestException, which the handler below reports as offline.
                var publicKey = await GetPublicKeyAsync(cancellationToken);
                var verified = VerifyGrant(result.Payload, result.Signature, publicKey, device.Hash, installationId, nonce);
                if (!verified.Valid) return LicenseCheckResult.Failure("invalid_grant", verified.Message);

                // The key is saved only after verification, so a failed check never overwrites the
                // stored license. A validate call rewrites the same values.
                _store.Save(new StoredLicense { LicenseKey = key, InstallationId = installationId });
                return LicenseCheckResult.Success(verified.Grant!);
            }
            catch (HttpRequestException)
            {
                return LicenseCheckResult.Failure("offline", "DorneVik could not reach DorneVik.example. Subscription authorization is required on every launch; connect to the internet and retry.");
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own timeout as TaskCanceledException. Cancelling the
                // caller's token also lands here and is reported as a timeout.
                return LicenseCheckResult.Failure("timeout", "The licensing server timed out. No offline access was allowed.");
            }
        }

        private async Task<string> GetPublicKeyAsync(CancellationToken cancellationToken)
        {
            using var response = await _http.GetAsync("public-key", cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }

        /// <summary>
        /// Checks run in this order: the signature over the exact payload bytes; the issuer,
        /// audience, device, installation and nonce binding; then status, tier, game IDs and time
        /// windows. The first failure returns its message. Any exception, such as bad Base64, bad
        /// PEM or a null grant, becomes the generic failure below.
        /// </summary>
        private static (bool Valid, LicenseGrant? Grant, string Message) VerifyGrant(string payload, string signature, string publicKey, string deviceHash, string installationId, string nonce)
        {
            try
            {
                var grant = JsonSerializer.Deserialize<LicenseGrant>(payload, Json);
                var bytes = System.Text.Encoding.UTF8.GetBytes(payload);
                var sig = Convert.FromBase64String(signature);
                using var rsa = RSA.Create();
                rsa.ImportFromPem(publicKey.AsSpan());
                if (!rsa.VerifyData(bytes, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                    return (false, null, "The authorization signature is invalid.");

                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                if (grant.Issuer != "DorneVik.example" || grant.Audience != "DorneVikWindows" ||
                    grant.DeviceHash != deviceHash || grant.InstallationId != installationId || grant.Nonce != nonce)
                    return (false, null, "The authorization grant does not belong to this app/device launch.");
                if (!string.Equals(grant.Status, "active", StringComparison.Ordinal))
                    return (false, null, "The subscription is not active.");
                if (grant.Tier is not ("free" or "pro" or "elite"))
                    return (false, null, "The authorization grant contains an unsupported license tier.");
                if (grant.EntitledGameIds is null ||
                    grant.EntitledGameIds.Any(id => !Regex.IsMatch(id, "^[a-z0-9][a-z0-9\\-]{2,127}$")) ||
                    (!string.IsNullOrEmpty(grant.SelectedGameId) && !Regex.IsMatch(grant.SelectedGameId, "^[a-z0-9][a-z0-9\\-]{2,127}$")))
                    return (false, null, "The authorization grant contains an invalid game entitlement.");
                // With now = 1,000, a grant issued at 1,030 and expiring at 1,500 passes. It is
                // refused if issued at 1,070 (more than 60 seconds ahead), if it expires at 1,000,
                // or if it lasts longer than 600 seconds.
                if (grant.IssuedAtUnix > now + 60 || grant.ExpiresAtUnix <= now || (grant.ExpiresAtUnix - grant.IssuedAtUnix) > 600)
                    return (false, null, "The authorization grant is expired or outside its permitted time window.");
                if (grant.SubscriptionEndUnix <= now)
                    return (false, null, "The paid subscription period has ended.");
                return (true, grant, "Subscription authorized.");
            }
            catch (Exception)
            {
                return (false, null, "The authorization grant could not be verified.");
            }
        }

        private static string NormalizeKey(string key) => Regex.Replace(key.Trim().ToUpperInvariant(), "[\\s—–]", "");

        /// <summary>
        /// Used only when the server response carried no message of its own.
        /// </summary>
        private static string FailureMessage(int statusCode) => statusCode switch
        {
            402 => "The subscription payment is inactive. Open your DorneVik account to update billing.",
            403 => "This license is already bound to another device. Contact DorneVik support for an authorized transfer.",
            404 => "The license key was not found. Check the key in your subscription email.",
            429 => "Too many checks were attempted. Wait briefly and retry.",
            _ => "The subscription server did not authorize this device."
        };
    }

    public sealed class LicenseCheckResult
    {
        public bool Authorized { get; private init; }
        public bool RequiresInput { get; private init; }
        public string Code { get; private init; } = "";
        public string Message { get; private init; } = "";
        public LicenseGrant? Grant { get; private init; }
        /// <summary>
        /// Recomputed from the grant on every read, so results without a grant report Free.
        /// </summary>
        public LicenseTier Tier => LicenseTierExtensions.Parse(Grant?.Tier);

        public static LicenseCheckResult Success(LicenseGrant grant) => new() { Authorized = true, Code = "authorized", Message = "Subscription authorized.", Grant = grant };
        public static LicenseCheckResult RequiresActivation(string message) => new() { RequiresInput = true, Code = "activation_required", Message = message };
        /// <summary>
        /// Failures leave both Authorized and RequiresInput false.
        /// </summary>
        public static LicenseCheckResult Failure(string code, string message) => new() { Code = code, Message = message };
    }

    public sealed class LicenseStore
    {
        private readonly string _path;
        /// <summary>
        /// DPAPI entropy. Data saved with different entropy, by another user or on another machine
        /// fails to unprotect, and Read then returns null.
        /// </summary>
        private static readonly byte[] Entropy = "DorneVik-LICENSE-v1"u8.ToArray();

        public LicenseStore(string dataDirectory)
        {
            // Creating the directory up front lets Save write without checking whether it exists.
            Directory.CreateDirectory(dataDirectory);
            _path = System.IO.Path.Combine(dataDirectory, "license.bin");
        }

        public StoredLicense? Read()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var protectedBytes = File.ReadAllBytes(_path);
                var clear = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<StoredLicense>(System.Text.Encoding.UTF8.GetString(clear));
            }
            catch
            {
                return null;
            }
        }

        public void Save(StoredLicense license)
        {
            var clear = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(license));
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(clear, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            // The data goes to a uniquely named temporary file that is then moved over the target,
            // so a reader sees either the old file or the complete new one, never a partial write.
            var temporary = _path + "." + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporary, protectedBytes);
            File.Move(temporary, _path, overwrite: true);
        }

        public void Clear()
        {
            // Deleting the file makes AuthorizeStoredAsync ask for activation on the next launch.
            if (File.Exists(_path)) File.Delete(_path);
        }
    }
}
