using System;
using System.Globalization;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using System.Net.Http.Json;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Obrilia.Extensions;
using Obrilia.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Obrilia.Views;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class AccountPage : ContentPage
{
    /// <summary>
    /// Auth service used to refresh the user, build authenticated HTTP clients, read the refresh
    /// token and clear the session. It is resolved once in the constructor.
    /// </summary>
    private readonly AuthService _auth;
    /// <summary>
    /// Re-entry guard for OnLogoutClicked. It is set before deregistration starts and cleared in
    /// its finally block, so a tap while a logout is running returns at once.
    /// </summary>
    private bool _isLoggingOut;
    public AccountPage()
    {
        // Builds the XAML labels that ApplyUser and ApplyStoredUserJson write to. When the service
        // container has no AuthService, a new instance is built with a null argument.
        InitializeComponent();
        // prefer DI-registered instance if available
        _auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
    }

    /// <summary>
    /// Paints the cached user JSON straight away, then starts a refresh that is not awaited. The
    /// page shows stored data first, and newer server data replaces it when it arrives.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // keep the navigation page title empty so the ContentPage formatting isn't overridden
        Title = string.Empty;
        // The event is static, so the handler added here holds a reference to this page until
        // OnDisappearing removes it. Pairing the two keeps one handler per visible page.
        Services.AuthService.UserChanged += OnUserChanged;

        ApplyStoredUserJson();
        // The task is discarded, so nothing here observes its exceptions.
        // RefreshUserInBackgroundAsync catches them itself.
        _ = RefreshUserInBackgroundAsync();
    }

    /// <summary>
    /// Fetches the current user and applies it by posting to the main thread, so labels are set
    /// there whichever thread the awaited call completes on. A null result or any exception leaves
    /// the cached rendering in place.
    /// </summary>
    private async System.Threading.Tasks.Task RefreshUserInBackgroundAsync()
    {
        try
        {
            var user = await _auth.RefreshCurrentUserAsync();
            if (user != null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ApplyUser(user);
                });
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Detaches the static UserChanged handler so a hidden page stops receiving updates.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        Services.AuthService.UserChanged -= OnUserChanged;
    }

    /// <summary>
    /// UserChanged may be raised from any thread, so all label work is posted to the main thread.
    /// </summary>
    private void OnUserChanged(object? sender, Services.AuthService.UserInfo? user)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // render from stored JSON first, then override with provided model if it contains meaningful data
            ApplyStoredUserJson();

            // The model only overrides the stored rendering when it has at least one displayable
            // text field. For example, a user whose names and contact fields are all null but
            // whose email_verified is true is skipped, and the stored values stay on screen.
            if (user != null && HasDisplayData(user))
            {
                ApplyUser(user);
            }
        });
    }

    /// <summary>
    /// Returns true when any of the twelve listed text fields, license name included, is non-blank.
    /// The boolean flags and used_memory do not count.
    /// </summary>
    private static bool HasDisplayData(Services.AuthService.UserInfo user)
    {
        if (user == null)
        {
            return false;
        }

        // Avoid wiping the UI when in-memory user object is a degenerate shape
        // like { first_name: null, forename: null, ... }.
        return !string.IsNullOrWhiteSpace(user.first_name)
               || !string.IsNullOrWhiteSpace(user.forename)
               || !string.IsNullOrWhiteSpace(user.last_name)
               || !string.IsNullOrWhiteSpace(user.username)
               || !string.IsNullOrWhiteSpace(user.nathlink)
               || !string.IsNullOrWhiteSpace(user.email)
               || !string.IsNullOrWhiteSpace(user.telephone_number)
               || !string.IsNullOrWhiteSpace(user.country_code)
               || !string.IsNullOrWhiteSpace(user.country_of_residence)
               || !string.IsNullOrWhiteSpace(user.role)
               || !string.IsNullOrWhiteSpace(user.user_type)
               || !string.IsNullOrWhiteSpace(user.license?.name);
    }

    /// <summary>
    /// The name prefers first_name over forename, joins it with last_name and drops blanks. For
    /// example, first_name null, forename "ana" and last_name "Ray" give "ana Ray". Country uses
    /// country_of_residence only when it is non-blank, otherwise country_code.
    /// </summary>
    private void ApplyUser(Services.AuthService.UserInfo user)
    {
        var name = string.Join(' ', new[] { user.first_name ?? user.forename, user.last_name }.Where(s => !string.IsNullOrWhiteSpace(s)));
        var country = !string.IsNullOrWhiteSpace(user.country_of_residence) ? user.country_of_residence : user.country_code;

        // With no name, it falls back to username and then email. `??` skips only null, so an
        // empty-string username is shown instead of the email.
        FullNameLabel.Text = !string.IsNullOrWhiteSpace(name) ? name : (user.username ?? user.email ?? string.Empty);
        EmailLabel.Text = user.email ?? string.Empty;
        var nathlink = user.nathlink;
        NavlinkLabel.Text = nathlink ?? string.Empty;
        NavlinkLabel.IsVisible = !string.IsNullOrWhiteSpace(nathlink);
        RoleLabel.Text = $"Role: {user.role ?? string.Empty}";
        CountryLabel.Text = $"Country: {country ?? string.Empty}";
        PhoneLabel.Text = $"Phone: {user.telephone_number ?? string.Empty}";
        LicenseNameLabel.Text = $"License: {user.license?.name ?? string.Empty}";
        // The caption is built as currency, a space, then the formatted price. TrimEnd removes the
        // trailing space when the price is empty, so currency "EUR" with no price gives "License
        // Cost: EUR".
        LicenseCostLabel.Text = $"License Cost: {user.license?.currency ?? string.Empty} {FormatLicensePrice(user.license?.price)}".TrimEnd();
        EmailVerificationLabel.Text = $"Email verified: {FormatYesNo(user.email_verified)}";
        AccountVerificationLabel.Text = $"Account verified: {FormatYesNo(user.is_verified)}";
        MultiFactorAuthenticationLabel.Text = $"2FA enabled: {FormatYesNo(user.auth_2fa)}";
        // Used memory is formatted with up to two decimals, for example 12.5 gives "Used memory:
        // 12.5 mb". A null value shows "0".
        UsedMemoryLabel.Text = $"Used memory: {FormatUsedMemory(user.used_memory)} mb";

        // Initials come from forename first, then first_name, username and email, followed by the
        // last name's initial.
        ProfileInitials.Text = BuildInitials(user.forename, user.first_name, user.last_name, user.username, user.email);
    }

    /// <summary>
    /// Renders from the "user" preference. A missing or blank value returns and leaves the labels
    /// as they are. Any parse or lookup error is caught, so labels set before the failure keep
    /// their new text and the rest keep their old text.
    /// </summary>
    private void ApplyStoredUserJson()
    {
        try
        {
            var json = Preferences.Get("user", string.Empty);
            if (string.IsNullOrWhiteSpace(json)) return;
            using var doc = JsonDocument.Parse(json);
            // Unwraps envelopes such as {"data":{"user":{...}}}. If the result is not a JSON
            // object, the TryGetProperty calls below throw and the catch ends rendering.
            var root = SelectUserRoot(doc.RootElement);

            // try several common property names for safety
            var first = GetString(root, "first_name", "forename", "firstName");
            // Each GetString call takes the first listed property holding a non-blank string or a
            // number, so later names act as fallbacks.
            var last = GetString(root, "last_name", "lastName");
            var username = GetString(root, "username");
            var email = GetString(root, "email");
            var nathlink = GetString(root, "nathlink", "navlink");
            // A missing or blank role falls back to user_type.
            var role = GetString(root, "role", "user_type");
            var country = GetString(root, "country_of_residence", "country_code", "country");
            var phone = GetString(root, "telephone_number", "phone_number", "phone");

            var full = string.Join(' ', new[] { first, last }.Where(s => !string.IsNullOrWhiteSpace(s)));
            FullNameLabel.Text = !string.IsNullOrWhiteSpace(full) ? full : (username ?? email ?? string.Empty);
            EmailLabel.Text = email ?? string.Empty;
            NavlinkLabel.Text = nathlink ?? string.Empty;
            NavlinkLabel.IsVisible = !string.IsNullOrWhiteSpace(nathlink);
            RoleLabel.Text = $"Role: {role ?? string.Empty}";
            CountryLabel.Text = $"Country: {country ?? string.Empty}";
            PhoneLabel.Text = $"Phone: {phone ?? string.Empty}";
            EmailVerificationLabel.Text = $"Email verified: {FormatYesNo(GetBoolean(root, "email_verified"))}";
            AccountVerificationLabel.Text = $"Account verified: {FormatYesNo(GetBoolean(root, "is_verified"))}";
            MultiFactorAuthenticationLabel.Text = $"2FA enabled: {FormatYesNo(GetBoolean(root, "auth_2fa"))}";
            // Shows used_memory as GetString returns it: a JSON number appears as its raw text,
            // such as "12.50", and an absent value shows "0".
            UsedMemoryLabel.Text = $"Used memory: {GetString(root, "used_memory") ?? "0"}";

            // License fields are read only when "license" is an object. Otherwise both labels are
            // reset to bare captions so values from an earlier render do not linger.
            if (root.TryGetProperty("license", out var licenseElement) && licenseElement.ValueKind == JsonValueKind.Object)
            {
                var licenseName = GetString(licenseElement, "name");
                var licenseCurrency = GetString(licenseElement, "currency");
                var licensePrice = GetString(licenseElement, "price");

                LicenseNameLabel.Text = $"License: {licenseName ?? string.Empty}";
                LicenseCostLabel.Text = $"License Cost: {licenseCurrency ?? string.Empty} {FormatLicensePrice(licensePrice)}".TrimEnd();
            }
            else
            {
                LicenseNameLabel.Text = "License:";
                LicenseCostLabel.Text = "License Cost:";
            }

            // The first name is passed as both forename and first name. For example, first "maria"
            // and last "lopez" give "ML".
            ProfileInitials.Text = BuildInitials(first, first, last, username, email);
        }
        catch
        {
            // ignore parse errors — leave placeholders
        }
    }

    /// <summary>
    /// Selects the user object by this order: a non-object root is returned unchanged, then the
    /// "user" object, then "data.user", then "data" itself, and finally the root.
    /// </summary>
    internal static JsonElement SelectUserRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            return root;
        }

        if (root.TryGetProperty("user", out var direct) && direct.ValueKind == JsonValueKind.Object)
        {
            return direct;
        }

        if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
        {
            if (data.TryGetProperty("user", out var nestedUser) && nestedUser.ValueKind == JsonValueKind.Object)
            {
                return nestedUser;
            }

            return data;
        }

        return root;
    }

    /// <summary>
    /// Tries each name in order. Blank strings are skipped so the next name is tried. Numbers
    /// return their raw JSON text. Booleans, nulls, arrays and objects are ignored. Returns null
    /// when no name matches.
    /// </summary>
    private static string? GetString(JsonElement root, params string[] names)
    {
        foreach (var n in names)
        {
            if (root.TryGetProperty(n, out var v))
            {
                if (v.ValueKind == JsonValueKind.String)
                {
                    var str = v.GetString();
                    if (!string.IsNullOrWhiteSpace(str)) return str;
                }
                if (v.ValueKind == JsonValueKind.Number)
                {
                    return v.ToString();
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Accepts JSON true and false, and strings that bool.TryParse understands, such as "True" or
    /// "false". Values like "1" or numbers are skipped. A null result is shown as "No" by
    /// FormatYesNo.
    /// </summary>
    private static bool? GetBoolean(JsonElement root, params string[] names)
    {
        foreach (var n in names)
        {
            if (root.TryGetProperty(n, out var v))
            {
                if (v.ValueKind == JsonValueKind.True) return true;
                if (v.ValueKind == JsonValueKind.False) return false;
                if (v.ValueKind == JsonValueKind.String && bool.TryParse(v.GetString(), out var parsed)) return parsed;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses with the invariant culture and NumberStyles.Number, which allows a sign, thousands
    /// separators and a decimal point. "F2" then formats in the current culture, so "1,234.5"
    /// becomes "1234.50" in an English culture. Unparsable text, such as "free", is returned
    /// unchanged.
    /// </summary>
    private static string FormatLicensePrice(string? rawPrice)
    {
        if (string.IsNullOrWhiteSpace(rawPrice))
        {
            return string.Empty;
        }

        try
        {
            if (decimal.TryParse(rawPrice, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed.ToString("F2");
            }

            return rawPrice;
        }
        catch
        {
            return rawPrice;
        }
    }

    /// <summary>
    /// Takes the first character of the first non-blank value among forename, firstName, username
    /// and email, adds the first character of lastName, and upper-cases the result. With only an
    /// email, the result is that email's first character.
    /// </summary>
    private static string BuildInitials(string? forename, string? firstName, string? lastName, string? username, string? email)
    {
        var initials = string.Empty;
        if (!string.IsNullOrWhiteSpace(forename)) initials += forename[0];
        else if (!string.IsNullOrWhiteSpace(firstName)) initials += firstName[0];
        else if (!string.IsNullOrWhiteSpace(username)) initials += username[0];
        else if (!string.IsNullOrWhiteSpace(email)) initials += email[0];

        if (!string.IsNullOrWhiteSpace(lastName)) initials += lastName[0];
        return initials.ToUpperInvariant();
    }

    /// <summary>
    /// async void because it is a UI event handler. Navigation failures are shown in an alert
    /// instead of escaping the handler.
    /// </summary>
    private async void OnBillingClicked(object? sender, EventArgs e)
    {
        try
        {
            await Navigation.PushAsync(new BillingPage());
        }
        catch (Exception ex)
        {
            await this.DisplayAlertAsync("Error", $"Failed to open billing page: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Pushes the 2FA setup page onto the current stack. Failures are reported in an alert.
    /// </summary>
    private async void OnManageTwoFactorClicked(object? sender, EventArgs e)
    {
        try
        {
            await Navigation.PushAsync(new TwoFactorSetupPage());
        }
        catch (Exception ex)
        {
            await this.DisplayAlertAsync("Error", $"Failed to open 2FA setup: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Logout order is confirm, deregister the device, sign out on the server, clear the local
    /// session, stop the device agent, remove the stored key, then replace the root page. The
    /// server calls run before LogoutAsync while the stored session they rely on is still present.
    /// If either server step returns false, the logout stops with the local session intact.
    /// </summary>
    private async void OnLogoutClicked(object? sender, EventArgs e)
    {
        if (_isLoggingOut)
        {
            return;
        }

        if (!await this.DisplayAlertAsync("Log out", "Sign out of Obrilia on this device and return to the login screen?", "Log out", "Cancel"))
        {
            return;
        }

        _isLoggingOut = true;
        // Showing the overlay also disables the logout button until the finally block runs.
        SetLogoutState(true, "Deregistering device...");
        try
        {
            // False means the user cancelled after an error, or the endpoint was blank.
            if (!await SendDeviceDeregistrationAsync())
            {
                return;
            }

            SetLogoutState(true, "Signing out...");

            if (!await SendSignOutAsync())
            {
                return;
            }

            // Remove user session data first
            await _auth.LogoutAsync();

            // Clear device runtime state
            if (App.DeviceAgent != null)
            {
                // Each agent call is wrapped on its own, so a failure while clearing storage still
                // lets StopAsync run. The static reference is cleared in either case.
                try { await App.DeviceAgent.ClearLocalStorageAsync(); } catch { }
                try { await App.DeviceAgent.StopAsync(); } catch { }
                App.DeviceAgent = null;
            }

            // Remove persisted device key
            try
            {
                // Failures here are ignored so the app still returns to the login screen.
                SecureStorage.Remove("device_api_key");
            }
            catch { }

            // Return to login
            await NavigateToLoginAsync();
        }
        finally
        {
            // Runs on every path, including after navigation and after cancellation, resetting the
            // overlay and the guard.
            _isLoggingOut = false;
            SetLogoutState(false);
        }
    }

    /// <summary>
    /// Returns true when nothing is registered or the server accepts the request. Returns false
    /// when the endpoint is blank or the user picks Cancel. It loops until one of these happens,
    /// building a fresh request on each Retry.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SendDeviceDeregistrationAsync()
    {
        var endpoint = GetResourceEndpoint("DeviceInfoUrl", "https://api-routes.example/devices/");
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            await this.DisplayAlertAsync("Error", "Device deregistration endpoint is not configured.", "OK");
            return false;
        }

        var deviceId = await SecureStorage.GetAsync("device_id");
        var apiKey = await SecureStorage.GetAsync("device_api_key");

        // With no device id and no API key there is nothing to deregister, so this counts as
        // success.
        if (string.IsNullOrWhiteSpace(deviceId) && string.IsNullOrWhiteSpace(apiKey))
        {
            return true;
        }

        while (true)
        {
            try
            {
                // Refreshes the user before each attempt and ignores the result. Any exception
                // lands in the outer catch, which offers Retry.
                await _auth.RefreshCurrentUserAsync();

                var client = _auth.CreateHttpClientWithAutoRefresh();
                object body;
                if (!string.IsNullOrWhiteSpace(deviceId))
                {
                    // The device id takes precedence. The API key is sent only when no id is
                    // stored.
                    body = new { device_id = deviceId };
                }
                else
                {
                    body = new { device_key = apiKey! };
                }

                var response = await client.PostAsJsonAsync(endpoint, body);
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }

                // Builds the error text from the body's "error" string, then its "message" string,
                // then the raw body. An empty body gives, for example, "Device deregistration
                // failed: 404 Not Found". A non-JSON body makes the parse throw, and the raw text
                // is shown instead.
                var raw = await response.Content.ReadAsStringAsync();
                string message;
                try
                {
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        using var doc = JsonDocument.Parse(raw);
                        if (doc.RootElement.TryGetProperty("error", out var errorProp) && errorProp.ValueKind == JsonValueKind.String)
                        {
                            message = errorProp.GetString() ?? raw;
                        }
                        else if (doc.RootElement.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String)
                        {
                            message = messageProp.GetString() ?? raw;
                        }
                        else
                        {
                            message = raw;
                        }
                    }
                    else
                    {
                        message = $"Device deregistration failed: {(int)response.StatusCode} {response.ReasonPhrase}";
                    }
                }
                catch
                {
                    message = string.IsNullOrWhiteSpace(raw)
                        ? $"Device deregistration failed: {(int)response.StatusCode} {response.ReasonPhrase}"
                        : raw;
                }

                // Retry continues the loop. Cancel ends deregistration with false.
                if (!await this.DisplayAlertAsync("Error", message, "Retry", "Cancel"))
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (!await this.DisplayAlertAsync("Error", $"Device deregistration failed: {ex.Message}", "Retry", "Cancel"))
                {
                    return false;
                }
            }
        }
    }
    
    /// <summary>
    /// Signing out requires both a 2xx status and a body confirming the logout. A 2xx with any
    /// other body is treated as a failure and offered for retry. Without a refresh token it alerts
    /// and returns false.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> SendSignOutAsync()
    {
        var endpoint = GetResourceEndpoint("SignOutEndpoint", "https://api-routes.example/sign-out/");
        var refreshToken = await _auth.GetRefreshTokenAsync();

        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            await this.DisplayAlertAsync("Error", "No refresh token is available for sign out.", "OK");
            return false;
        }

        while (true)
        {
            try
            {
                var client = _auth.CreateHttpClientWithAutoRefresh();
                // The refresh token is read once before the loop and reused on every retry.
                var response = await client.PostAsJsonAsync(endpoint, new { token = refreshToken });
                var raw = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode && HasSuccessfulLogoutMessage(raw))
                {
                    return true;
                }

                var message = string.IsNullOrWhiteSpace(raw)
                    ? $"Sign out failed: {(int)response.StatusCode} {response.ReasonPhrase}"
                    : raw;

                if (!await this.DisplayAlertAsync("Error", message, "Retry", "Cancel"))
                {
                    return false;
                }
            }
            catch
            {
                // Exceptions show a generic message rather than the exception text. Cancel leaves
                // the loop and returns false.
                if (!await this.DisplayAlertAsync("Error", "Sign out failed. Contact support.", "Retry", "Cancel"))
                {
                    break;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True shows the overlay and disables the button. False hides the overlay but still writes the
    /// default status text.
    /// </summary>
    private void SetLogoutState(bool isVisible, string status = "Signing out...")
    {
        LogoutButton.IsEnabled = !isVisible;
        LogoutOverlay.IsVisible = isVisible;
        LogoutStatusLabel.Text = status;
    }

    /// <summary>
    /// For a JSON object with a string "message", the result is that value's case-insensitive
    /// equality with the success text, with no fallback. For example, "Logged out successfully."
    /// with a trailing period fails. Otherwise, including on a parse error, it falls back to a
    /// substring search of the raw body.
    /// </summary>
    private static bool HasSuccessfulLogoutMessage(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (doc.RootElement.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String)
                {
                    return string.Equals(messageProp.GetString(), "Logged out successfully", StringComparison.OrdinalIgnoreCase);
                }
            }
        }
        catch
        {
            // fall back to raw text check below
        }

        return raw.IndexOf("Logged out successfully", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Returns an app-resource string with a trailing slash added, so "api/devices" becomes
    /// "api/devices/". A missing, non-string or blank resource, or any exception, returns the
    /// fallback unchanged.
    /// </summary>
    internal static string GetResourceEndpoint(string key, string fallback)
    {
        try
        {
            if (Application.Current?.Resources?.TryGetValue(key, out var value) == true &&
                value is string endpoint &&
                !string.IsNullOrWhiteSpace(endpoint))
            {
                return endpoint.EndsWith('/') ? endpoint : $"{endpoint}/";
            }
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Only true gives "Yes". Both false and null give "No".
    /// </summary>
    private static string FormatYesNo(bool? value) => value == true ? "Yes" : "No";

    /// <summary>
    /// "0.##" drops trailing zeros and rounds to two places using the current culture: 3.456 gives
    /// "3.46" and 7 gives "7".
    /// </summary>
    private static string FormatUsedMemory(decimal? usedMemory) => usedMemory.HasValue
        ? usedMemory.Value.ToString("0.##")
        : "0";

    /// <summary>
    /// Replaces the first window's root page with a new AppShell, discarding the current navigation
    /// stack. Nothing happens when no window exists. The work is synchronous, so it returns a
    /// completed task.
    /// </summary>
    private static Task NavigateToLoginAsync()
    {
        var nav = new NavigationPage(new LoginPage());
        ApplyNavigationStyling(nav);

        var window = Application.Current?.Windows.FirstOrDefault();
        if (window != null)
        {
            window.Page = new AppShell();
        }

        return Task.CompletedTask;
    }

    private static void ApplyNavigationStyling(NavigationPage nav)
    {
        // Android and iOS also hide the navigation bar. Every platform gets the black bar with
        // white text.
        if (DeviceInfo.Current.Platform == DevicePlatform.Android || DeviceInfo.Current.Platform == DevicePlatform.iOS)
        {
            NavigationPage.SetHasNavigationBar(nav, false);
            nav.BarBackgroundColor = Colors.Black;
            nav.BarTextColor = Colors.White;
        }
        else
        {
            nav.BarBackgroundColor = Colors.Black;
            nav.BarTextColor = Colors.White;
        }
    }
}
