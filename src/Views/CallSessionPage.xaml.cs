/*
 * Shows one voice call and drives it from query parameters: incoming calls get an accept/decline
 * layout, while placed calls get an active layout and, on appearing, poll the backend call
 * endpoint about once a second until the status reaches connected or a terminal state, or the
 * attempts run out. Reaching connected, or accepting an incoming call through the device agent,
 * starts the media session and subscribes to its status and hangup events. Ending, declining or a
 * remote hangup stops media, may report completion with a PATCH, and pops the page. Three flags
 * coordinate this: media started, events attached, and completion reported.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Obrilia.Extensions;
using Obrilia.Services;

namespace Obrilia.Views;

[QueryProperty(nameof(CallId), "callId")]
[QueryProperty(nameof(CallKey), "callKey")]
[QueryProperty(nameof(Caller), "caller")]
[QueryProperty(nameof(AvatarUrl), "avatar")]
[QueryProperty(nameof(Status), "status")]
[QueryProperty(nameof(IsIncomingCall), "isIncoming")]
public partial class CallSessionPage : ContentPage
{
    /// <summary>
    /// Supplies access tokens and HTTP clients for both the status poll and the completion PATCH.
    /// </summary>
    private readonly AuthService _auth;
    /// <summary>
    /// Null when no service container or registration exists, so every use checks for null first.
    /// </summary>
    private readonly CallMediaSessionService? _mediaSession;
    /// <summary>
    /// Set only from the result of StartAsync; it guards repeat starts, suppresses the decline
    /// signal once media is live, and is required before completion is reported.
    /// </summary>
    private bool _mediaStarted;
    /// <summary>
    /// Keeps the two event subscriptions from being added again when a failed start leads to a
    /// later retry.
    /// </summary>
    private bool _mediaEventsAttached;
    /// <summary>
    /// Set only after a successful PATCH, so a second end path, such as a remote hangup after the
    /// end button, does not report twice.
    /// </summary>
    private bool _callCompletionReported;

    /// <summary>
    /// Used in the labels, as the suffix of the status URL, in the PATCH body and in the device
    /// agent signals.
    /// </summary>
    public string? CallId { get; set; }
    /// <summary>
    /// Required together with CallId before media can start.
    /// </summary>
    public string? CallKey { get; set; }
    public string? Caller { get; set; }
    public string? AvatarUrl { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Selects the layout, skips polling and blocks the completion report.
    /// </summary>
    public bool IsIncomingCall { get; set; }

    public CallSessionPage()
    {
        InitializeComponent();
        // Without a service container, falls back to a new AuthService built with a null argument.
        _auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        _mediaSession = App.Services?.GetService<CallMediaSessionService>();
    }

    /// <summary>
    /// The layout is rebuilt on every navigation, so it reflects query values assigned before
    /// arrival.
    /// </summary>
    protected override async void OnNavigatedTo(NavigatedToEventArgs args)
    {
        base.OnNavigatedTo(args);

        // Configure UI based on incoming vs outgoing call
        ConfigureLayout();
    }

    private void ConfigureLayout()
    {
        if (IsIncomingCall)
        {
            // Show incoming call layout
            IncomingCallLayout.IsVisible = true;
            ActiveCallLayout.IsVisible = false;

            ConfigureIncomingCall();
        }
        else
        {
            // Show active call layout
            IncomingCallLayout.IsVisible = false;
            ActiveCallLayout.IsVisible = true;

            ConfigureActiveCall();
        }
    }

    private void ConfigureIncomingCall()
    {
        CallerLabel.Text = Caller;
        // With an unknown or missing status, the incoming layout shows "Ringing".
        var formattedStatus = FormatCallStatus(Status, isIncomingCall: true);
        CallInfoLabel.Text = $"Status: {formattedStatus} | Call ID: {CallId}";

        // Load avatar if provided
        if (!string.IsNullOrWhiteSpace(AvatarUrl))
        {
            // A failing image source assignment is swallowed and the avatar keeps its previous
            // source.
            try
            {
                CallerAvatar.Source = AvatarUrl;
            }
            catch { }
        }
    }

    private void ConfigureActiveCall()
    {
        ActiveCallerLabel.Text = Caller;
        // With an unknown or missing status, the active layout shows "Calling".
        var formattedStatus = FormatCallStatus(Status, isIncomingCall: false);
        ActiveCallInfoLabel.Text = $"Status: {formattedStatus} | Call ID: {CallId}";

        if (!string.IsNullOrWhiteSpace(AvatarUrl))
        {
            try
            {
                ActiveCallerAvatar.Source = AvatarUrl;
            }
            catch { }
        }
    }

    /// <summary>
    /// Each time the page appears for an outgoing call, a new polling loop begins.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // For a placed outgoing call, keep polling the backend until the callee accepts.
        if (IsIncomingCall)
            return;

        await WaitForRemoteAcceptanceAsync();
    }

    private async Task WaitForRemoteAcceptanceAsync()
    {
        // 120 attempts with a 1000 ms delay after each give at least two minutes plus the time
        // spent on requests.
        const int maxAttempts = 120; // ~2 minutes
        const int pollDelayMs = 1000;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            // The call was ended here and the page closed: stop asking
            if (!Navigation.NavigationStack.Contains(this))
                return;

            try
            {
                // A blank token ends polling silently, without any alert or navigation.
                var accessToken = await _auth.GetOrRefreshAccessTokenAsync();
                if (string.IsNullOrWhiteSpace(accessToken))
                    return;

                var client = _auth.CreateHttpClientWithAutoRefresh();
                var endpoint = GetCallEndpoint();
                // The endpoint always ends with '/', so the URL is the base followed directly by
                // CallId.
                var response = await client.GetAsync($"{endpoint}{CallId}");

                // A non-success response still uses up one attempt before the loop retries.
                if (!response.IsSuccessStatusCode)
                {
                    await Task.Delay(pollDelayMs);
                    continue;
                }

                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A missing or blank "status" yields null, which FormatCallStatus turns into
                // "Calling".
                var status = GetElementString(root, "status");

                // The label update is posted to the main thread because the code after the awaits
                // may not be running on the UI thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    var formattedStatus = FormatCallStatus(status, isIncomingCall: false);
                    ActiveCallInfoLabel.Text = $"Status: {formattedStatus} | Call ID: {CallId}";
                });

                // Polling stops once the call is connected, whether or not media starts; the start
                // result is not checked.
                if (string.Equals(status, "connected", StringComparison.OrdinalIgnoreCase))
                {
                    await EnsureMediaSessionAsync();
                    return;
                }

                // For these three statuses the alert is shown and the page is popped on the main
                // thread, while the loop returns at once.
                if (string.Equals(status, "failed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "ended", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(status, "declined", StringComparison.OrdinalIgnoreCase))
                {
                    MainThread.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlertAsync("Call", $"Call {status}.", "OK");
                        if (Navigation.NavigationStack.Contains(this))
                            await Navigation.PopAsync();
                    });
                    return;
                }
            }
            catch
            {
                // Keep waiting briefly for transient network/backend issues.
            }

            // Exceptions fall through to this delay, so network errors are retried at the same
            // pace.
            await Task.Delay(pollDelayMs);
        }

        // Reached only after every attempt passes without a connected or terminal status.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            await DisplayAlertAsync("Call", "No response from remote party.", "OK");
            if (Navigation.NavigationStack.Contains(this))
                await Navigation.PopAsync();
        });
    }

    /// <summary>
    /// Fires from the incoming layout; on success the decline button is relabelled "End" and takes
    /// the hang-up role.
    /// </summary>
    private async void OnAcceptClicked(object sender, EventArgs e)
    {
        var signaled = await TrySignalCallAsync();
        if (signaled)
        {
            AcceptButton.IsVisible = false;
            DeclineButton.Text = "End";
            await EnsureMediaSessionAsync();
        }
        else
        {
            await DisplayAlertAsync("Call", "Unable to signal call acceptance right now. Please try again.", "OK");
        }
    }

    private async void OnDeclineClicked(object sender, EventArgs e)
    {
        // A decline is signalled only for an incoming call that has not started media; the
        // signal's result is ignored.
        if (IsIncomingCall && !_mediaStarted && App.DeviceAgent != null)
            await App.DeviceAgent.SignalCallResponseAsync(CallId, "decline");

        if (_mediaSession != null)
            await _mediaSession.StopAsync();

        // For incoming calls this returns without any request, because TryCompleteCallAsync skips
        // them.
        await TryCompleteCallAsync();
        await Navigation.PopAsync();
    }

    private async void OnEndCallClicked(object sender, EventArgs e)
    {
        if (_mediaSession != null)
            await _mediaSession.StopAsync();

        await TryCompleteCallAsync();
        await Navigation.PopAsync();
    }

    private async Task<bool> TrySignalCallAsync()
    {
        // Returning false here makes OnAcceptClicked show its retry alert.
        if (string.IsNullOrWhiteSpace(CallId))
            return false;

        var agent = App.DeviceAgent;
        if (agent == null)
            return false;

        return await agent.SignalCallResponseAsync(CallId, "accept");
    }

    private async Task<bool> EnsureMediaSessionAsync()
    {
        // Repeated calls after a successful start return true without restarting media.
        if (_mediaStarted)
            return true;

        if (_mediaSession == null)
        {
            UpdateCallStatus("Media unavailable on this device.", includeCallId: false);
            return false;
        }

        if (string.IsNullOrWhiteSpace(CallId) || string.IsNullOrWhiteSpace(CallKey))
        {
            UpdateCallStatus("Missing media session details.", includeCallId: false);
            return false;
        }

        // Handlers are attached before StartAsync, so status events raised during startup are
        // caught.
        if (!_mediaEventsAttached)
        {
            _mediaSession.StatusChanged += OnMediaStatusChangedAsync;
            _mediaSession.RemoteHangup += OnRemoteHangupAsync;
            _mediaEventsAttached = true;
        }

        var options = new CallMediaSessionOptions(
            callId: CallId,
            callKey: CallKey,
            isIncomingCall: IsIncomingCall);

        // A failed start leaves the flag false, so a later call can try again.
        _mediaStarted = await _mediaSession.StartAsync(options);

        if (_mediaStarted)
            UpdateCallStatus("Live media ready", includeCallId: false);

        return _mediaStarted;
    }

    private Task OnMediaStatusChangedAsync(string status)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            UpdateCallStatus(status, includeCallId: false);
        });

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called by the media session; notifyRemote is false because the other side has already left.
    /// </summary>
    private async Task OnRemoteHangupAsync()
    {
        if (_mediaSession != null)
            await _mediaSession.StopAsync(notifyRemote: false);

        await TryCompleteCallAsync();

        // The alert and the pop are wrapped separately, so a failing alert still lets the page
        // close.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await DisplayAlertAsync("Call", "The other participant ended the call.", "OK");
            }
            catch
            {
            }

            try
            {
                if (Navigation.NavigationStack.Contains(this))
                    await Navigation.PopAsync();
            }
            catch
            {
            }
        });
    }

    private async Task TryCompleteCallAsync()
    {
        // Completion is reported only once, for an outgoing call whose media started and that has
        // an id.
        if (_callCompletionReported || !_mediaStarted || IsIncomingCall || string.IsNullOrWhiteSpace(CallId))
            return;

        try
        {
            var accessToken = await _auth.GetOrRefreshAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(accessToken))
                return;

            var client = _auth.CreateHttpClientWithAutoRefresh();
            var endpoint = GetCallEndpoint();

            // The PATCH targets the base endpoint without an id suffix, sending the id as JSON,
            // for example {"callId":"abc"}.
            using var request = new HttpRequestMessage(HttpMethod.Patch, endpoint)
            {
                Content = JsonContent.Create(new { callId = CallId })
            };

            var response = await client.SendAsync(request);
            // A failed response leaves the flag false, so a later end path may send the report
            // again.
            if (response.IsSuccessStatusCode)
                _callCompletionReported = true;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes to whichever label belongs to the visible layout.
    /// </summary>
    private void UpdateCallStatus(string status, bool includeCallId = true)
    {
        if (IsIncomingCall)
        {
            CallInfoLabel.Text = includeCallId
                ? $"Status: {status} | Call ID: {CallId}"
                : $"Status: {status}";
        }
        else
        {
            ActiveCallInfoLabel.Text = includeCallId
                ? $"Status: {status} | Call ID: {CallId}"
                : $"Status: {status}";
        }
    }

    private static string FormatCallStatus(string? status, bool isIncomingCall)
    {
        // For example, " RINGING " becomes "ringing" and maps to "Ringing", while "ended" takes
        // the default branch.
        return status?.Trim().ToLowerInvariant() switch
        {
            "calling" => "Calling",
            "ringing" => "Ringing",
            "connected" => "Connected",
            "failed" => "Failed",
            _ => isIncomingCall ? "Ringing" : "Calling"
        };
    }

    private static string GetCallEndpoint()
    {
        // Reads the base URL from application resources and uses the built-in address when it is
        // absent.
        return GetResourceEndpoint("NathcallEndpoint", "https://api-routes.example/voicecall/call/");
    }

    private static string GetResourceEndpoint(string key, string fallback)
    {
        try
        {
            if (Application.Current?.Resources?.TryGetValue(key, out var value) == true
                && value is string endpoint
                && !string.IsNullOrWhiteSpace(endpoint))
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
    /// Returns the first non-blank value among the given names, in order; a non-object root gives
    /// null.
    /// </summary>
    private static string? GetElementString(JsonElement root, params string[] names)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var element))
            {
                var value = GetValueAsString(element);
                if (!string.IsNullOrWhiteSpace(value))
                    return value;
            }
        }

        return null;
    }

    private static string? GetValueAsString(JsonElement value)
    {
        // Numbers keep their raw JSON text and booleans become "True" or "False"; null, objects
        // and arrays give null.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString()?.Trim(),
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => bool.TrueString,
            JsonValueKind.False => bool.FalseString,
            _ => null,
        };
    }

}
