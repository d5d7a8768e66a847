/*
 * Keeps the account session against endpoints resolved through AccountPage.GetResourceEndpoint.
 * LoginAsync either stores tokens and user or, when the server asks for two-factor, keeps the user
 * id on this instance for Verify2FATokenAsync, which stores the session on success. Tokens sit in
 * SecureStorage with an optional expiry in Unix seconds; the user JSON sits in Preferences, and
 * each store raises UserChanged. GetOrRefreshAccessTokenAsync returns the stored token until it
 * expires and then trades the refresh token for a new one. Clients from
 * CreateHttpClientWithAutoRefresh attach that token and, on a 401, refresh once and resend.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Obrilia.Views;

namespace Obrilia.Services
{
    /// <summary>
    /// Account session: log-in, two-factor, tokens (SecureStorage) and the stored user (Preferences "user")
    /// </summary>
    public class AuthService
    {
        private const string AccessTokenKey = "access_token";
        private const string RefreshTokenKey = "refresh_token";
        /// <summary>
        /// Absolute expiry as Unix seconds in text, written only when the server sends a lifetime.
        /// </summary>
        private const string AccessTokenExpiresKey = "access_token_expires";
        private const string UserKey = "user";

        private readonly HttpClient _http;
        /// <summary>
        /// One handler for the service's lifetime; clients wrap it with disposeHandler false, so
        /// disposing a client leaves it usable for the next.
        /// </summary>
        private readonly AutoRefreshHandler _autoRefreshHandler;
        /// <summary>
        /// User id of a log-in waiting for its second factor; 0 means none. It lives on this
        /// instance, so verification must go through the same AuthService that logged in.
        /// </summary>
        private int _pre2FAUserId;

        /// <summary>
        /// Static, so subscribers hear user changes from every instance; the argument is the
        /// freshly parsed user.
        /// </summary>
        public static event EventHandler<UserInfo?>? UserChanged;

        public AuthService(HttpClient? httpClient = null)
        {
            _http = httpClient ?? new HttpClient();
            _autoRefreshHandler = new AutoRefreshHandler(this);
        }

        /// <summary>
        /// The server's user with the fields only the account page shows
        /// </summary>
        public class UserInfo : global::UserInfo
        {
            /// <summary>
            /// Property names mirror the JSON keys because the default JsonSerializer options used
            /// here match names exactly.
            /// </summary>
            public string? country_of_residence { get; set; }
            public bool auth_2fa { get; set; }
        }

        /// <summary>
        /// userId is filled only together with requiresTwoFactor; otherwise it is 0.
        /// </summary>
        public async Task<(bool success, string message, bool requiresTwoFactor, int userId)> LoginAsync(string email, string password)
        {
            var endpoint = AccountPage.GetResourceEndpoint("LoginEndpoint", "https://api-routes.example/login/");
            var response = await _http.PostAsJsonAsync(endpoint, new { email, password });
            var body = await response.Content.ReadAsStringAsync();

            // Prefers the body's detail or error text, else a status line such as "401
            // Unauthorized".
            if (!response.IsSuccessStatusCode)
                return (false, ReadError(body) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}", false, 0);

            using (var doc = JsonDocument.Parse(body))
            {
                var root = doc.RootElement;
                // Only a JSON true starts two-factor; false, a string or no key goes on to store
                // the session.
                if (root.TryGetProperty("requires_2fa", out var requires) && requires.ValueKind == JsonValueKind.True)
                {
                    var userId = root.GetProperty("user_id").GetInt32();
                    SetPre2FAUserId(userId);
                    return (false, "Two-factor authentication required", true, userId);
                }

                // Called inside the using because root points into the document, which is unusable
                // once disposed.
                await StoreSessionAsync(root);
            }

            return (true, "Login successful", false, 0);
        }

        /// <summary>
        /// Serializes any payload with default options; only the status code decides the result and
        /// the body is not read.
        /// </summary>
        public async Task<bool> RegisterAsync(object payload)
        {
            var endpoint = AccountPage.GetResourceEndpoint("RegisterEndpoint", "https://api-routes.example/register/");
            using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(endpoint, content);
            return response.IsSuccessStatusCode;
        }

        public async Task<(bool hasAccessToken, bool hasRefreshToken)> GetTokenStatusAsync()
        {
            var access = await SecureStorage.GetAsync(AccessTokenKey);
            var refresh = await SecureStorage.GetAsync(RefreshTokenKey);
            return (!string.IsNullOrWhiteSpace(access), !string.IsNullOrWhiteSpace(refresh));
        }

        public async Task<string?> GetOrRefreshAccessTokenAsync()
        {
            var access = await SecureStorage.GetAsync(AccessTokenKey);
            var expires = await SecureStorage.GetAsync(AccessTokenExpiresKey);

            // The token is kept while its expiry is missing, unparsable or still ahead: with
            // expiry 1300 it is reused at second 1299 and refreshed at 1300. Without an expiry
            // only a 401 through the auto-refresh handler leads to a refresh.
            if (!string.IsNullOrWhiteSpace(access) &&
                (!long.TryParse(expires, out var expiresAt) || DateTimeOffset.UtcNow.ToUnixTimeSeconds() < expiresAt))
            {
                return access;
            }

            // Null when there is no refresh token or the refresh fails.
            return await RefreshAccessTokenAsync();
        }

        public Task<string?> GetRefreshTokenAsync()
        {
            return SecureStorage.GetAsync(RefreshTokenKey);
        }

        public async Task<bool> EnsureValidSessionAsync()
        {
            // May reach the network when the stored token has expired.
            return !string.IsNullOrWhiteSpace(await GetOrRefreshAccessTokenAsync());
        }

        /// <summary>
        /// HttpClient that sends the bearer token and, on a 401, refreshes the token once and retries;
        /// every client shares this service's one handler and its connections
        /// </summary>
        public HttpClient CreateHttpClientWithAutoRefresh()
        {
            return new HttpClient(_autoRefreshHandler, disposeHandler: false);
        }

        public Task<UserInfo?> GetCurrentUserAsync()
        {
            var json = Preferences.Get(UserKey, string.Empty);
            if (string.IsNullOrWhiteSpace(json))
                return Task.FromResult<UserInfo?>(null);

            // Reads only local storage; stored text that isn't valid JSON makes Deserialize throw.
            return Task.FromResult(JsonSerializer.Deserialize<UserInfo>(json));
        }

        public async Task<UserInfo?> RefreshCurrentUserAsync()
        {
            var endpoint = AccountPage.GetResourceEndpoint("CurrentUserEndpoint", "https://api-routes.example/user/");
            var response = await CreateHttpClientWithAutoRefresh().GetAsync(endpoint);
            if (!response.IsSuccessStatusCode)
                return null;

            return StoreUser(await response.Content.ReadAsStringAsync());
        }

        public Task LogoutAsync()
        {
            // Only local state is cleared; nothing is sent to the server.
            SecureStorage.Remove(AccessTokenKey);
            SecureStorage.Remove(RefreshTokenKey);
            SecureStorage.Remove(AccessTokenExpiresKey);
            Preferences.Remove(UserKey);
            ClearPre2FAState();
            return Task.CompletedTask;
        }

        public void SetPre2FAUserId(int userId)
        {
            _pre2FAUserId = userId;
        }

        public void ClearPre2FAState()
        {
            _pre2FAUserId = 0;
        }

        public async Task<TwoFactorVerifyResult> Verify2FATokenAsync(string token)
        {
            var endpoint = AccountPage.GetResourceEndpoint("TwoFactorVerifyEndpoint", "https://api-routes.example/2fa/verify/");
            // Sends 0 as user_id when no log-in left a pending id.
            var response = await _http.PostAsJsonAsync(endpoint, new { user_id = _pre2FAUserId, token });
            var body = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // HTTP 423 Locked marks the account as locked.
                return new TwoFactorVerifyResult
                {
                    ErrorMessage = ReadError(body),
                    AccountLocked = (int)response.StatusCode == 423
                };
            }

            using (var doc = JsonDocument.Parse(body))
            {
                // A successful body carries the same tokens and user as a plain log-in.
                await StoreSessionAsync(doc.RootElement);
            }

            ClearPre2FAState();
            return new TwoFactorVerifyResult { Success = true };
        }

        public async Task<TwoFactorSetupResult> Get2FASetupAsync()
        {
            var endpoint = AccountPage.GetResourceEndpoint("TwoFactorSetupEndpoint", "https://api-routes.example/2fa/setup/");
            // Needs a signed-in session, so it goes through the auto-refresh client.
            var response = await CreateHttpClientWithAutoRefresh().GetAsync(endpoint);
            if (!response.IsSuccessStatusCode)
                return new TwoFactorSetupResult();

            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return new TwoFactorSetupResult
            {
                QRCodeBase64 = doc.RootElement.GetProperty("qr_code").GetString(),
                TempSecret = doc.RootElement.GetProperty("secret").GetString()
            };
        }

        public async Task<TwoFactorEnableResult> Enable2FAAsync(string code, string secret)
        {
            var endpoint = AccountPage.GetResourceEndpoint("TwoFactorEnableEndpoint", "https://api-routes.example/2fa/enable/");
            var response = await CreateHttpClientWithAutoRefresh().PostAsJsonAsync(endpoint, new { code, secret });
            if (response.IsSuccessStatusCode)
                return new TwoFactorEnableResult { Success = true };

            return new TwoFactorEnableResult { ErrorMessage = ReadError(await response.Content.ReadAsStringAsync()) };
        }

        private async Task<string?> RefreshAccessTokenAsync()
        {
            var refresh = await SecureStorage.GetAsync(RefreshTokenKey);
            if (string.IsNullOrWhiteSpace(refresh))
                return null;

            // Any exception here, including a malformed body or a missing access key, also gives
            // null.
            try
            {
                var endpoint = AccountPage.GetResourceEndpoint("TokenRefreshEndpoint", "https://api-routes.example/token/refresh/");
                // Uses the plain client: through the auto-refresh handler this request would
                // itself call GetOrRefreshAccessTokenAsync, which can land back here.
                var response = await _http.PostAsJsonAsync(endpoint, new { refresh });
                if (!response.IsSuccessStatusCode)
                    return null;

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // Stores the new access token, and a new refresh token only if one is returned.
                await StoreTokensAsync(doc.RootElement);
                return doc.RootElement.GetProperty("access").GetString();
            }
            catch
            {
                // No connection: no token.
                return null;
            }
        }

        private async Task StoreSessionAsync(JsonElement root)
        {
            await StoreTokensAsync(root);
            // Tokens go first, then the raw user object from the same body.
            StoreUser(root.GetProperty("user").GetRawText());
        }

        private static async Task StoreTokensAsync(JsonElement root)
        {
            // access is required; GetProperty throws when it is absent.
            await SecureStorage.SetAsync(AccessTokenKey, root.GetProperty("access").GetString());

            if (root.TryGetProperty("refresh", out var refresh) && refresh.ValueKind == JsonValueKind.String)
                await SecureStorage.SetAsync(RefreshTokenKey, refresh.GetString());

            // Turns a lifetime in seconds into an absolute expiry: at Unix time 1000 a lifetime of
            // 300 stores "1300". When lifetime is absent, an expiry stored earlier stays in place
            // and applies to the new token.
            if (root.TryGetProperty("lifetime", out var lifetime) && lifetime.ValueKind == JsonValueKind.Number)
                await SecureStorage.SetAsync(AccessTokenExpiresKey, DateTimeOffset.UtcNow.AddSeconds(lifetime.GetInt32()).ToUnixTimeSeconds().ToString());
        }

        private UserInfo? StoreUser(string json)
        {
            // The raw text is kept so GetCurrentUserAsync later parses the same JSON.
            Preferences.Set(UserKey, json);
            var user = JsonSerializer.Deserialize<UserInfo>(json);
            UserChanged?.Invoke(this, user);
            return user;
        }

        /// <summary>
        /// Returns detail before error: {"error":"a","detail":"b"} gives "b". A body that isn't
        /// JSON or isn't an object gives null, since the thrown exception is swallowed.
        /// </summary>
        internal static string? ReadError(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                foreach (var name in new[] { "detail", "error" })
                {
                    if (doc.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                        return value.GetString();
                }
            }
            catch
            {
            }

            return null;
        }

        private sealed class AutoRefreshHandler : DelegatingHandler
        {
            private readonly AuthService _auth;

            public AutoRefreshHandler(AuthService auth) : base(new HttpClientHandler())
            {
                _auth = auth;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // A caller-set Authorization header is left as is.
                if (request.Headers.Authorization == null)
                {
                    var token = await _auth.GetOrRefreshAccessTokenAsync();
                    if (!string.IsNullOrWhiteSpace(token))
                        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                }

                var response = await base.SendAsync(request, cancellationToken);
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                    return response;

                // One refresh per request: a second 401 after the resend is returned as is.
                var refreshed = await _auth.RefreshAccessTokenAsync();
                // If the refresh fails, the original 401 goes back to the caller.
                if (string.IsNullOrWhiteSpace(refreshed))
                    return response;

                // The first response is disposed before the same request is resent with the new
                // token.
                response.Dispose();
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", refreshed);
                return await base.SendAsync(request, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Success false with a null ErrorMessage means the server body had no detail or error text.
    /// </summary>
    public class TwoFactorVerifyResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public bool AccountLocked { get; set; }
    }

    public class TwoFactorSetupResult
    {
        public string? QRCodeBase64 { get; set; }
        public string? TempSecret { get; set; }
    }

    public class TwoFactorEnableResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
    }
}
