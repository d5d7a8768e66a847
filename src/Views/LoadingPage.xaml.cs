/*
 * Runs the startup screen that makes sure the device has an API key before the app continues. The
 * constructor builds a DeviceAgentService and starts InitializeAgentAsync without awaiting it.
 * That method reads a stored key from SecureStorage, or posts device details to the registration
 * endpoint until a key comes back or the user cancels. With a key, it requests notification and
 * background permissions, publishes the agent in App.DeviceAgent, then registers and starts it,
 * and the agent's OnDeviceReady event pushes the chats page. Cancelling stops the agent, wipes
 * stored keys and chats, logs out and replaces the root page, while
 * App.DeviceRegistrationSucceeded tracks the outcome.
 */
using Obrilia.Services;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Net.Http;
using System.Text.Json;
using System.Text;
using Microsoft.Maui.Storage;

namespace Obrilia.Views;

public partial class LoadingPage : ContentPage
{
    private readonly DeviceAgentService _agent;

    public LoadingPage()
    {
        InitializeComponent();

        var deviceProvider = new DeviceInfoProvider();
        // The endpoint comes from the app resource "DeviceInfoUrl". The fallback applies when
        // Application.Current is null or the looked-up value is null.
        var httpBase = (string)Application.Current?.Resources["DeviceInfoUrl"]
                       ?? "https://api-routes.example/devices";
        _agent = new DeviceAgentService(deviceProvider, new LocalStorageService(), httpBase);

        // The push is queued on the main thread whichever thread raises the event. Push failures
        // are swallowed, so the loading page simply stays.
        _agent.OnDeviceReady += async () =>
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                try { await Navigation.PushAsync(new ChatsPage()); } catch { }
            });
        };

        // The constructor cannot await, so exceptions that escape InitializeAgentAsync are not
        // observed here.
        _ = InitializeAgentAsync(deviceProvider, httpBase);
    }

    private async Task InitializeAgentAsync(DeviceInfoProvider deviceProvider, string httpBase)
    {
        UpdateStatus("Checking device key...");

        // The flag is reset first so an earlier true does not carry over. A stored non-blank key
        // counts as success straight away.
        App.DeviceRegistrationSucceeded = false;
        var apiKey = await SecureStorage.GetAsync("device_api_key");
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            App.DeviceRegistrationSucceeded = true;
        }

        // The loop runs only when no key is stored. Each pass ends with a key, or with a prompt
        // where Retry posts again and Cancel resets and returns.
        while (string.IsNullOrEmpty(apiKey))
        {
            UpdateStatus("Registering device...");

            try
            {
                var deviceInfo = await deviceProvider.GetDeviceInfoAsync();
                // The properties serialize with their names as written, so the JSON mixes
                // snake_case keys (imei, ip_address, device_id_android) with PascalCase keys
                // (DeviceName, Port).
                var registration = new
                {
                    imei = deviceInfo.Imei,
                    ip_address = deviceInfo.IpAddress,
                    device_id_android = deviceInfo.DeviceId,
                    DeviceName = deviceInfo.DeviceName,
                    Port = deviceInfo.Port
                };

                var auth = new AuthService(null);
                var client = auth.CreateHttpClientWithAutoRefresh();

                var json = JsonSerializer.Serialize(registration);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                var resp = await client.PostAsync(httpBase, content);
                var body = await resp.Content.ReadAsStringAsync();
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(body);
                    // Both casings of the key name are accepted. A success response with neither
                    // leaves apiKey null, which leads to the retry prompt below.
                    if (doc.RootElement.TryGetProperty("API_Key", out var keyElement) ||
                        doc.RootElement.TryGetProperty("api_key", out keyElement))
                    {
                        apiKey = keyElement.GetString();
                        App.DeviceRegistrationSucceeded = !string.IsNullOrWhiteSpace(apiKey);
                    }
                }
                else
                {
                    // For example, this gives "500 Internal Server Error: " followed by the
                    // response body.
                    var err = $"{(int)resp.StatusCode} {resp.ReasonPhrase}: {body}";
                    UpdateStatus($"Registration failed: {err}");
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Registration failed: {ex.Message}");
            }

            // HTTP errors, exceptions and key-less success responses all end up here.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                var shouldRetry = await PromptRetryDeviceRegistrationAsync();
                if (!shouldRetry)
                {
                    await LogoutAndResetAsync();
                    return;
                }
            }
        }

        // App.DeviceAgent is set before the agent is registered and started, so OnDisappearing
        // leaves this agent running when ChatsPage is pushed over this page.
        if (!string.IsNullOrEmpty(apiKey))
        {
            await NotificationsService.RequestPermissionAsync();
            await MainThread.InvokeOnMainThreadAsync(() => BackgroundExecutionService.EnsureBackgroundAccessAsync(this));
            App.DeviceAgent = _agent;
            await _agent.RegisterDeviceAsync(apiKey);
            await _agent.StartAsync();
            App.DeviceRegistrationSucceeded = true;
            UpdateStatus("Connecting...");
        }
    }

    private void UpdateStatus(string text)
    {
        // The label write is queued on the main thread, so callers on background continuations
        // return before the text changes.
        MainThread.BeginInvokeOnMainThread(() => StatusLabel.Text = text);
    }

    private Task<bool> PromptRetryDeviceRegistrationAsync()
    {
        // DisplayAlert resolves to true for Retry and false for Cancel.
        return MainThread.InvokeOnMainThreadAsync(() =>
            DisplayAlert(
                "Device registration failed",
                "Would you like to retry device registration? Choosing Cancel will sign you out and clear local auth/device data.",
                "Retry",
                "Cancel"));
    }

    private async Task LogoutAndResetAsync()
    {
        UpdateStatus("Signing out...");

        App.DeviceRegistrationSucceeded = false;
        App.CurrentOpenRoomId = null;

        // Each cleanup step has its own try/catch, so one failure does not skip the rest or block
        // the move to login.
        try { await _agent.StopAsync(); } catch { }
        try { await _agent.ClearLocalStorageAsync(); } catch { }

        try
        {
            SecureStorage.Remove("device_api_key");
            SecureStorage.Remove("device_id");
        }
        catch { }

        try
        {
            Preferences.Remove("local_chats");
        }
        catch { }

        try
        {
            var auth = new AuthService(null);
            await auth.LogoutAsync();
        }
        catch { }

        App.DeviceAgent = null;

        await NavigateToLoginAsync();
    }

    private Task NavigateToLoginAsync()
    {
        return MainThread.InvokeOnMainThreadAsync(() =>
        {
            var navPage = new NavigationPage(new LoginPage());
            if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
            {
                NavigationPage.SetHasNavigationBar(navPage, false);
                navPage.BarBackgroundColor = Colors.Black;
                navPage.BarTextColor = Colors.White;
            }
            else
            {
                navPage.BarBackgroundColor = Colors.Black;
                navPage.BarTextColor = Colors.White;
            }

            // The first window's root page is replaced with a new AppShell. If there is no window,
            // nothing changes.
            var window = Application.Current?.Windows.FirstOrDefault();
            if (window != null)
            {
                window.Page = new AppShell();
            }
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // The agent is stopped only when it was never handed to App, either because registration
        // did not finish or because of a reset. The stop is not awaited.
        if (App.DeviceAgent != _agent)
        {
            _ = _agent.StopAsync();
        }
    }
}
