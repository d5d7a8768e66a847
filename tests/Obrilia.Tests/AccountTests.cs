/*
 * Account tests for registering, logging in, the account page, two-factor login and logging out,
 * each driven through the phone's screen. Every test creates its own users with Api.RegisterAsync,
 * starts a fresh phone and types and taps as a user would. It then checks the result on the screen
 * and against the server, using the tokens the app stored in SecureStorage. The raw SendAsync and
 * PostAsync helpers at the end do not check the status, so tests can assert 401 and 404 answers.
 * Setting redirects one app endpoint to a path the server lacks, which makes a step fail on
 * purpose.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;
using Obrilia.Services;
using OtpNet;

namespace Obrilia.Tests;

public sealed class AccountTests(ServerFixture fixture) : AppTest(fixture)
{
    [Fact]
    public async Task Register_checks_the_fields_and_passwords_refuses_a_taken_email_and_registers()
    {
        // This user exists only to occupy an email address, which the phone then tries to register
        // a second time.
        var taken = await Api.RegisterAsync(Server, NewName("taken"), logIn: false);
        StartPhone();
        var name = NewName("reg");
        // The username is still empty, so the required-fields check fails before the differing
        // passwords are compared.
        Run("tap RegisterLabel", $"type EmailEntry {taken.Email}", "type PasswordEntry1 secret1", "type PasswordEntry2 secret2", "tap RegisterButton");
        Assert.Contains("ErrorLabel: All fields are required.", Screen);

        Run($"type UsernameEntry {name}", "tap RegisterButton");
        Assert.Contains("ErrorLabel: Passwords do not match.", Screen);

        // With matching passwords the form passes the app's checks, and the taken email makes the
        // server refuse the registration.
        Run("type PasswordEntry2 secret1", "tap RegisterButton");
        WaitFor("[alert] Registration failed: Please check your details and try again. [OK]");
        Run("answer OK", $"type EmailEntry {name}@example.com", "tap RegisterButton");
        WaitFor("[alert] Success: Registration successful.");
        Run("answer OK");
        Assert.Contains("=== LoginPage", Screen);
        // Logging in directly with the new email and the typed password shows that the account was
        // really created on the server.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("/login/", new { email = $"{name}@example.com", password = "secret1" })).StatusCode);
    }

    [Fact]
    public async Task Login_checks_the_fields_alerts_the_servers_message_toggles_the_password_and_keeps_the_tokens()
    {
        var api = await Api.RegisterAsync(Server, NewName("log"), logIn: false);
        StartPhone();
        Run("tap LoginButton");
        Assert.Contains("ErrorLabel: Email and password required.", Screen);

        // A wrong password for an existing email produces the alert, which the OK answer below
        // closes.
        Run($"type EmailEntry {api.Email}", "type PasswordEntry wrong1", "tap LoginButton");
        WaitFor("[alert] Login failed: Invalid email or password. [OK]");
        Run("answer OK");

        Run($"type PasswordEntry {api.Password}");
        // The masked text is seven stars, as many as "secret1" has characters, and each tap of the
        // toggle switches between plain text and stars.
        Assert.Contains("PasswordEntry: [*******] (Password)", Screen);
        Run("tap PasswordToggleButton");
        Assert.Contains($"PasswordEntry: [{api.Password}] (Password)", Screen);
        Assert.Contains("PasswordToggleButton: [Hide]", Screen);
        Run("tap PasswordToggleButton");
        Assert.Contains("PasswordEntry: [*******] (Password)", Screen);
        Assert.Contains("PasswordToggleButton: [Show]", Screen);

        Run("tap LoginButton");
        WaitFor("=== LoadingPage");
        // The tokens the app stored are tried directly against the server: the access token
        // fetches this user and the refresh token is accepted.
        var user = await SendAsync(HttpMethod.Get, "/user/", null, Secure("access_token"));
        Assert.Contains(api.Email, await user.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("/token/refresh/", new { refresh = Secure("refresh_token") })).StatusCode);
    }

    [Fact]
    public async Task Account_page_shows_the_user_and_two_factor_setup_enables_it_with_a_right_code()
    {
        var api = await Api.RegisterAsync(Server, NewName("acc"), logIn: false);
        StartPhone();
        LogIn(api);
        Run("tap SettingsButton", "tap AccountButton");
        // The name comes from Api.RegisterAsync, which registers "First" plus the nathlink as
        // first name and "Last" as last name.
        WaitFor($"FullNameLabel: First{api.Nathlink} Last");
        Assert.Contains($"EmailLabel: {api.Email}", Screen);
        Assert.Contains($"NavlinkLabel: {api.Nathlink}", Screen);
        Assert.Contains("RoleLabel: Role: user", Screen);
        Assert.Contains("MultiFactorAuthenticationLabel: 2FA enabled: No", Screen);

        Run("tap ManageTwoFactorButton");
        WaitFor("QRCodeImage: [image]");
        // The secret is read off the screen as Base32 (A–Z, 2–7), at least 16 characters, and is
        // then used to compute codes.
        var secret = Regex.Match(Screen, @"SecretLabel: ([A-Z2-7]{16,})").Groups[1].Value;
        Assert.NotEmpty(secret);

        // A wrong code leaves the setup open with an error, and only the current code enables
        // two-factor.
        Run($"type VerificationCodeEntry {WrongCode(secret)}", "tap ConfirmButton");
        Assert.Contains("ErrorLabel: Invalid code.", Screen);
        Run($"type VerificationCodeEntry {Code(secret)}", "tap ConfirmButton");
        WaitFor("[alert] Success: Two-factor authentication has been enabled. [OK]");
        Run("answer OK");
        WaitFor("MultiFactorAuthenticationLabel: 2FA enabled: Yes");
        Assert.Contains("=== AccountPage", Screen);
    }

    [Fact]
    public async Task Two_factor_login_checks_six_digits_counts_attempts_cancels_and_continues_with_the_right_code()
    {
        // Logged in through the API, so EnableTwoFactorAsync can call the protected 2FA endpoints
        // before the phone is involved.
        var api = await Api.RegisterAsync(Server, NewName("tfa"));
        var secret = await EnableTwoFactorAsync(api);
        StartPhone();
        Run($"type EmailEntry {api.Email}", $"type PasswordEntry {api.Password}", "tap LoginButton");
        WaitFor("=== TwoFactorVerificationPage");

        // "12" has only two digits, so the six-digit check rejects it and no attempt is counted,
        // as the counter after the next wrong code shows.
        Run("type TokenEntry 12", "tap VerifyButton");
        Assert.Contains("ErrorLabel: Please enter a 6-digit code", Screen);
        Run($"type TokenEntry {WrongCode(secret)}", "tap VerifyButton");
        Assert.Contains("ErrorLabel: Invalid code.", Screen);
        Assert.Contains("AttemptLabel: Attempt 1 of 5", Screen);

        Run("tap Cancel");
        Assert.Contains("=== LoginPage", Screen);
        // The email and password are still in the entries after Cancel, so tapping Login starts a
        // new sign-in.
        Run("tap LoginButton");
        WaitFor("=== TwoFactorVerificationPage");
        // No attempt label on the new verification page shows that the counter started again from
        // zero.
        Assert.DoesNotContain("Attempt", Screen);
        Run($"type TokenEntry {Code(secret)}", "tap VerifyButton");
        WaitFor("=== LoadingPage");
        Assert.NotNull(Secure("refresh_token"));
    }

    [Fact]
    public async Task Two_factor_login_tells_codes_cannot_be_resent_and_locks_out_after_five_wrong_codes()
    {
        var api = await Api.RegisterAsync(Server, NewName("lock"));
        var secret = await EnableTwoFactorAsync(api);
        StartPhone();
        Run($"type EmailEntry {api.Email}", $"type PasswordEntry {api.Password}", "tap LoginButton");
        WaitFor("=== TwoFactorVerificationPage");
        Run("tap Resend Code");
        Assert.Contains("[alert] Info: Verification codes are generated by your authenticator app and cannot be resent. [OK]", Screen);
        Run("answer OK");

        // Four wrong codes already sent for this sign-in (another client); the fifth, on the phone, locks the account.
        var userId = (await api.GetAsync("/user/")).GetProperty("id").GetInt32();
        // These four responses are not checked, and the phone's wrong code below is the fifth for
        // this user.
        for (var attempt = 1; attempt <= 4; attempt++)
            await PostAsync("/2fa/verify/", new { user_id = userId, token = WrongCode(secret) });
        Run($"type TokenEntry {WrongCode(secret)}", "tap VerifyButton");
        Assert.Contains("ErrorLabel: Account locked due to too many failed attempts. Contact support.", Screen);
        WaitFor("=== LoginPage");
        // After the lockout no access token is stored, so the app is not signed in.
        Assert.Null(Secure("access_token"));
    }

    [Fact]
    public async Task Log_out_deregisters_the_device_signs_out_the_refresh_token_and_returns_to_login()
    {
        var api = await Api.RegisterAsync(Server, NewName("out"), logIn: false);
        StartPhone();
        LogIn(api);
        // The tokens are read before logging out, so they can be tested against the server
        // afterwards.
        var refresh = Secure("refresh_token")!;
        var deviceKey = Secure("device_api_key")!;

        Run("tap SettingsButton", "tap AccountButton", "tap LogoutButton");
        Assert.Contains("[alert] Log out: Sign out of Obrilia on this device and return to the login screen? [Log out] [Cancel]", Screen);
        Run("answer Log out");
        WaitFor("=== LoginPage");
        // After logout the window's page is the AppShell again.
        Phone.OnUi(() => Assert.IsType<AppShell>(Microsoft.Maui.Controls.Application.Current!.Windows[0].Page));

        // The old refresh token is now refused, which shows the app signed out on the server.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PostAsync("/token/refresh/", new { refresh })).StatusCode);
        // The old device key no longer passes the hello on the realtime port, which shows the
        // device was deregistered.
        using (var device = new Realtime(Server.TcpPort, deviceKey))
            Assert.Equal("error", (await device.NextAsync()).GetProperty("type").GetString());
        Assert.Null(Secure("access_token"));
        Assert.Null(Secure("refresh_token"));
        Assert.Null(Secure("device_api_key"));
        // Logout also clears the stored user preference, not only the tokens.
        Assert.Equal(string.Empty, Preferences.Get("user", string.Empty));
    }

    [Fact]
    public async Task Log_out_offers_retry_or_cancel_when_deregistration_or_sign_out_fails()
    {
        var api = await Api.RegisterAsync(Server, NewName("retry"), logIn: false);
        StartPhone();
        LogIn(api);
        var refresh = Secure("refresh_token")!;
        // Deregistration is pointed at a path the server does not serve, so it fails with 404, and
        // the old value is kept for restoring.
        var devices = Setting("DeviceInfoUrl", Server.BaseUrl + "/missing/");
        Run("tap SettingsButton", "tap AccountButton", "tap LogoutButton", "answer Log out");
        WaitFor("[alert] Error: Device deregistration failed: 404 Not Found [Retry] [Cancel]");
        // Cancel keeps the user on the account page with the controls enabled and the refresh
        // token untouched.
        Run("answer Cancel");
        Assert.Contains("=== AccountPage", Screen);
        Assert.DoesNotContain("(disabled)", Screen);
        Assert.Equal(refresh, Secure("refresh_token"));

        // With deregistration working again, only the sign-out request fails now.
        Setting("DeviceInfoUrl", devices);
        Setting("SignOutEndpoint", Server.BaseUrl + "/missing/");
        Run("tap LogoutButton", "answer Log out");
        WaitFor("[alert] Error: Sign out failed: 404 Not Found [Retry] [Cancel]");
        // Retry sends the request again to the same wrong path, so the same alert comes back.
        Run("answer Retry");
        WaitFor("[alert] Error: Sign out failed: 404 Not Found [Retry] [Cancel]");
        Run("answer Cancel");
        Assert.Contains("=== AccountPage", Screen);
        Assert.DoesNotContain("(disabled)", Screen);
        Assert.Equal(refresh, Secure("refresh_token"));
        // The sign-out never reached the server, so the refresh token still works there.
        Assert.Equal(HttpStatusCode.OK, (await PostAsync("/token/refresh/", new { refresh })).StatusCode);
    }

    [Fact]
    public async Task Auth_refreshes_the_token_on_401_or_expiry_and_falls_back_to_the_stored_user()
    {
        // The phone is started first so the app's settings point at this server before AuthService
        // is used directly.
        StartPhone();
        var api = await Api.RegisterAsync(Server, NewName("auth"), logIn: false);
        var auth = new AuthService();
        // The data folder is new, so there is no current user before logging in.
        Assert.Null(await auth.GetCurrentUserAsync());
        Assert.True((await auth.LoginAsync(api.Email, api.Password)).success);

        // The server no longer takes the access token: the handler refreshes it and sends the request again.
        await SecureStorage.SetAsync("access_token", "stale");
        Assert.Equal(api.Nathlink, (await auth.RefreshCurrentUserAsync())?.nathlink);
        var access = Secure("access_token");
        Assert.NotEqual("stale", access);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "/user/", null, access)).StatusCode);

        // Its clients share one connection: refreshing again and again opens no new ones.
        int Open() => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == Server.HttpPort && c.State == TcpState.Established);
        var open = Open();
        for (var i = 0; i < 5; i++)
            Assert.NotNull(await auth.RefreshCurrentUserAsync());
        // Allowing one more connection than before tolerates a single new one, while five
        // refreshes that each opened a connection would fail the check.
        Assert.InRange(Open(), 0, open + 1);

        // Expired by its lifetime: refreshed before it is used.
        await SecureStorage.SetAsync("access_token_expires", "0");
        var renewed = await auth.GetOrRefreshAccessTokenAsync();
        Assert.NotEqual(access, renewed);
        Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "/user/", null, renewed)).StatusCode);

        // Signed out on the server: no refresh, no fresh user; the stored one is what the pages fall back to.
        await SendAsync(HttpMethod.Post, "/sign-out/", new { token = Secure("refresh_token") }, renewed);
        Assert.Null(await auth.RefreshCurrentUserAsync());
        Assert.Equal(api.Nathlink, (await auth.GetCurrentUserAsync())?.nathlink);

        await auth.LogoutAsync();
        Assert.Null(await auth.GetCurrentUserAsync());
        // After logout neither an access token nor a refresh token is reported.
        Assert.Equal((false, false), await auth.GetTokenStatusAsync());
    }

    /// <summary>
    /// The current code for the secret, using OtpNet's defaults of a 30-second step and six digits.
    /// </summary>
    static string Code(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    // A six-digit code that none of the codes the server accepts now (one step either side) is.
    static string WrongCode(string secret)
    {
        var totp = new Totp(Base32Encoding.ToBytes(secret));
        // These are the codes for the previous, current and next 30-second steps.
        var near = new[] { -30, 0, 30 }.Select(s => totp.ComputeTotp(DateTime.UtcNow.AddSeconds(s))).ToList();
        // Candidates are "000000" through "999999". At most three of the ten can be near codes, so
        // First always finds one; if the current code is "000000", the result is "111111".
        return Enumerable.Range(0, 10).Select(d => new string((char)('0' + d), 6)).First(c => !near.Contains(c));
    }

    static async Task<string> EnableTwoFactorAsync(Api api)
    {
        // The secret and code go straight through this user's API session, not through the phone.
        var secret = (await api.GetAsync("/2fa/setup/")).GetProperty("secret").GetString()!;
        await api.PostAsync("/2fa/enable/", new { code = Code(secret), secret });
        return secret;
    }

    // Points one of the app's settings elsewhere; gives back the value it had.
    string Setting(string key, string value)
    {
        var old = string.Empty;
        // Runs on the UI thread and replaces the key in every merged dictionary that has it. It
        // returns the last old value found, or an empty string if none has the key.
        Phone.OnUi(() =>
        {
            foreach (var dictionary in Microsoft.Maui.Controls.Application.Current!.Resources.MergedDictionaries)
                if (dictionary.TryGetValue(key, out var current))
                    (old, dictionary[key]) = ((string)current, value);
        });
        return old;
    }

    /// <summary>
    /// A fresh client with an absolute URL and an optional bearer token. Unlike Api.SendAsync, it
    /// does not require a success status.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string? bearer)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(method, Server.BaseUrl + path) { Content = body is null ? null : JsonContent.Create(body) };
        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        return await http.SendAsync(request);
    }

    Task<HttpResponseMessage> PostAsync(string path, object body) => SendAsync(HttpMethod.Post, path, body, null);
}
