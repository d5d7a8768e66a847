/*
 * Lets the user pick a contact and start an outgoing call, and shows a history of past calls on a
 * second panel. Contacts are built from chat participants: the user's own handles are collected
 * first, then each participant of each chat is merged into one entry per handle, leaving out the
 * user's own handles. The result is sorted and then filtered by the lookup text into
 * FilteredContacts. On appearing, cached chats and logs from Preferences are shown first, and
 * chats are then refetched when the session and token are valid. Call logs are fetched only when
 * the logs panel is first opened, and a successful response is cached. Starting a call posts the
 * recipient, reads the call id from the reply and navigates to the call session route.
 */
using Obrilia.Models;
using Obrilia.Services;
using Microsoft.Maui.Controls;
using System.Collections.ObjectModel;
using System.Text.Json;

namespace Obrilia.Views;

public partial class CallPage : ContentPage
{
    /// <summary>
    /// Minimum horizontal pan distance before a completed pan switches panels.
    /// OnDirectoryPanUpdated compares TotalX against it in both directions.
    /// </summary>
    const double SwipeThreshold = 48;
    /// <summary>
    /// Preferences key holding the raw call-log response body. EnsureCallLogsLoadedAsync writes it
    /// and LoadCallLogsFromCache reads it, so logs can show before any network request.
    /// </summary>
    const string LocalCallLogsPreferenceKey = "local_call_logs";
    readonly AuthService _auth;
    readonly ChatService _chatService;
    /// <summary>
    /// Normalized handles of the signed-in user, compared ignoring case. MergeContact skips any
    /// participant found here, so the set must be filled before contacts are built. Handles are
    /// only ever added, never removed.
    /// </summary>
    readonly HashSet<string> _myHandles = new(StringComparer.OrdinalIgnoreCase);

    // Directory pages: 0 = contacts + lookup, 1 = call logs
    int _directoryPageIndex = 0;
    /// <summary>
    /// Becomes true only after a successful log fetch. A failed or token-less attempt is therefore
    /// retried on the next switch to the logs panel, while a success stops any further fetches for
    /// this page instance.
    /// </summary>
    bool _callLogsLoaded;

    /// <summary>
    /// The contact that Start Call dials. Tapping or selecting a contact sets it, and
    /// OnDeclineClicked clears it.
    /// </summary>
    CallContact? _selectedContact;
    /// <summary>
    /// The full sorted list. FilteredContacts is the view's item source and is rebuilt from this
    /// list by ApplyFilter.
    /// </summary>
    public ObservableCollection<CallContact> Contacts { get; } = new();
    public ObservableCollection<CallContact> FilteredContacts { get; } = new();
    public ObservableCollection<CallLogEntry> CallLogs { get; } = new();

    public CallPage()
    {
        InitializeComponent();
        // Falls back to locally built services when the app's service provider is missing or does
        // not supply them.
        _auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        _chatService = App.Services?.GetService<ChatService>() ?? new ChatService(new HttpClient(), _auth);
        ContactsCollectionView.ItemsSource = FilteredContacts;
        CallLogsCollectionView.ItemsSource = CallLogs;
        // Sets panel visibility and tab colors before the page first appears.
        ShowDirectoryPage(0);
    }

    /// <summary>
    /// Own handles are resolved before anything else so the user never shows up as a contact.
    /// Cached data is shown immediately, and the network refresh runs only with a valid session and
    /// a non-blank token.
    /// </summary>
    protected override async void OnAppearing()
    {
        Footer.SetActiveTab("Calls");
        await ResolveCurrentUserHandlesAsync();
        LoadContactsFromCache();
        LoadCallLogsFromCache();

        if (await _auth.EnsureValidSessionAsync())
        {
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            if (!string.IsNullOrWhiteSpace(token))
                await RefreshContactsAsync();
        }
    }

    /// <summary>
    /// Re-filters the in-memory list on every keystroke; no network call is made.
    /// </summary>
    async void OnLookupTextChanged(object sender, TextChangedEventArgs e)
    {
        var text = e.NewTextValue ?? string.Empty;
        ApplyFilter(text);
    }

    /// <summary>
    /// Blank text shows every contact. Otherwise a contact matches when its nathlink or any of its
    /// room names contains the text, ignoring case; for example, "ann" matches a room named
    /// "Annex". The collection is cleared and refilled in place, so the bound view keeps the same
    /// instance.
    /// </summary>
    void ApplyFilter(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            FilteredContacts.Clear();
            foreach (var item in Contacts)
                FilteredContacts.Add(item);
            return;
        }

        var filtered = Contacts.Where(c => 
            c.Nathlink.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
            (c.RoomNames?.Any(h => h.Contains(searchText, StringComparison.OrdinalIgnoreCase)) ?? false)
        ).ToList();

        FilteredContacts.Clear();
        foreach (var item in filtered)
            FilteredContacts.Add(item);
    }

    /// <summary>
    /// Takes the room count and the recent room from RoomNames, which is empty-safe. A contact with
    /// null RoomNames shows 0 and "None".
    /// </summary>
    void OnContactTapped(object sender, TappedEventArgs e)
    {
        if (e.Parameter is CallContact contact)
        {
            _selectedContact = contact;
            SelectedContactLabel.Text = $"Selected: {contact.Nathlink}";
            SharedRoomsLabel.Text = $"Shared rooms: {contact.RoomNames?.Count ?? 0}";
            RecentRoomLabel.Text = $"Recent room: {contact.RoomNames?.FirstOrDefault() ?? "None"}";
            LastActiveLabel.Text = contact.LastActivity.HasValue
                ? $"Last activity: {contact.LastActivity:yyyy-MM-dd HH:mm}"
                : "Last activity: Unknown";
            
            StartCallButton.IsEnabled = true;
            NathlinkEntry.Unfocus();
        }
    }

    async void OnStartCallClicked(object sender, EventArgs e)
    {
        if (_selectedContact is null)
            return;

        await TryStartCallAsync(_selectedContact.Nathlink);
    }

    /// <summary>
    /// Any thrown exception ends in the same error alert. A blank token stops the call before any
    /// request is made.
    /// </summary>
    async Task TryStartCallAsync(string recipientNathlink)
    {
        try
        {
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
            {
                await DisplayAlert("Error", "Authentication failed. Please log in again.", "OK");
                return;
            }

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var endpoint = "https://calls.example/nathcall/call/";
            // An app resource named "NathcallEndpoint" replaces the default URL, but only when
            // that resource is a string.
            if (Application.Current?.Resources.TryGetValue("NathcallEndpoint", out var endpointObj) == true)
            {
                if (endpointObj is string endpointString)
                    endpoint = endpointString;
            }

            var json = JsonSerializer.Serialize(new { recipient_nathlink = recipientNathlink });
            var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

            using var response = await client.PostAsync(endpoint, content);

            // The alert shows the status code together with the raw response body.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                await DisplayAlert("Error", $"Failed to start call: {response.StatusCode} - {errorContent}", "OK");
                return;
            }

            var result = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;

            // The call id is read from "detail" first and then from "id". Without a call id there
            // is no navigation, but a missing key or avatar does not stop the call.
            var callId = GetElementString(root, "detail") ?? GetElementString(root, "id");
            var callKey = GetElementString(root, "call_key");
            var callerAvatar = GetElementString(root, "avator") ?? GetElementString(root, "avatar");
            var status = GetElementString(root, "status") ?? "caling";

            if (string.IsNullOrWhiteSpace(callId))
            {
                await DisplayAlert("Error", "Call ID not found in server response", "OK");
                return;
            }

            // Each value is escaped, so characters such as & or = in a nathlink cannot break the
            // query. A missing key or avatar is sent as an empty string, and isIncoming=false
            // marks the call as outgoing.
            await Shell.Current.GoToAsync($"callsession?callId={Uri.EscapeDataString(callId)}&callKey={Uri.EscapeDataString(callKey ?? "")}&caller={Uri.EscapeDataString(recipientNathlink)}&avatar={Uri.EscapeDataString(callerAvatar ?? "")}&status={Uri.EscapeDataString(status)}&isIncoming=false");
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", $"Failed to start call: {ex.Message}", "OK");
        }
    }

    /// <summary>
    /// Errors are swallowed so the cached contacts stay on screen. A blank token also leaves the
    /// current list untouched.
    /// </summary>
    async Task RefreshContactsAsync()
    {
        try
        {
            await ResolveCurrentUserHandlesAsync();
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return;

            var response = await _chatService.FetchChatsAsync(token);
            // A null response or null Results gives an empty list, which ApplyContacts then
            // applies, clearing the contacts.
            var contacts = BuildContactsFromApiChats(response?.Results);
            ApplyContacts(contacts);
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing, blank or unparsable "local_chats" value results in an empty contact list rather
    /// than an error.
    /// </summary>
    void LoadContactsFromCache()
    {
        try
        {
            // Reads the stored user synchronously, so cached contacts exclude the user even when
            // this method runs without the async handle resolution.
            ResolveCurrentUserHandlesFromPreferences();
            var raw = Preferences.Get("local_chats", string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
            {
                ApplyContacts([]);
                return;
            }

            var cachedChats = JsonSerializer.Deserialize<List<ChatItem>>(raw, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var contacts = BuildContactsFromChats(cachedChats);
            ApplyContacts(contacts);
        }
        catch
        {
            ApplyContacts([]);
        }
    }

    /// <summary>
    /// Sorts by nathlink ignoring case, then reapplies the current lookup text so the user's filter
    /// survives a refresh. A null entry text counts as blank and shows every contact.
    /// </summary>
    void ApplyContacts(IEnumerable<CallContact> contacts)
    {
        var sorted = contacts.OrderBy(c => c.Nathlink, StringComparer.OrdinalIgnoreCase).ToList();
        Contacts.Clear();
        foreach (var contact in sorted)
            Contacts.Add(contact);
        ApplyFilter(NathlinkEntry.Text);
    }

    /// <summary>
    /// Errors are ignored and the previous logs are kept.
    /// </summary>
    void LoadCallLogsFromCache()
    {
        try
        {
            var raw = Preferences.Get(LocalCallLogsPreferenceKey, string.Empty);
            var logs = ParseCallLogs(raw);
            ApplyCallLogs(logs);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Checks only for a token, not for the session. The body is read before the status is checked,
    /// but only a successful body is cached and parsed. The cache holds the same raw text, so the
    /// next launch parses it with the same ParseCallLogs path.
    /// </summary>
    async Task EnsureCallLogsLoadedAsync()
    {
        if (_callLogsLoaded)
            return;

        try
        {
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            if (string.IsNullOrWhiteSpace(token))
                return;

            var endpoint = "https://calls.example/nathcall/calllogs/";
            // An app resource named "NathcallLogsEndpoint" overrides the default URL in the same
            // way as the call endpoint.
            if (Application.Current?.Resources.TryGetValue("NathcallLogsEndpoint", out var endpointObj) == true)
            {
                if (endpointObj is string endpointString)
                    endpoint = endpointString;
            }

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await client.GetAsync(endpoint);
            var raw = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                _callLogsLoaded = true;
                Preferences.Set(LocalCallLogsPreferenceKey, raw);
                var logs = ParseCallLogs(raw);
                ApplyCallLogs(logs);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Orders logs newest first. Entries without a timestamp sort as DateTime.MinValue, so they
    /// fall to the end, and ties are broken by counterparty ignoring case.
    /// </summary>
    void ApplyCallLogs(IEnumerable<CallLogEntry> logs)
    {
        var sorted = logs
            .OrderByDescending(log => log.Timestamp ?? DateTime.MinValue)
            .ThenBy(log => log.Counterparty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        CallLogs.Clear();
        foreach (var log in sorted)
            CallLogs.Add(log);
    }

    /// <summary>
    /// Groups the cached chats' participants into one accumulator per normalized handle. A
    /// DisplayTimestamp equal to the default DateTime is treated as unknown activity.
    /// </summary>
    List<CallContact> BuildContactsFromChats(IEnumerable<ChatItem>? chats)
    {
        var map = new Dictionary<string, ContactAccumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (var chat in chats ?? Enumerable.Empty<ChatItem>())
        {
            var roomName = NormalizeHandle(chat.Name);
            var lastActivity = chat.DisplayTimestamp != default ? chat.DisplayTimestamp : (DateTime?)null;
            foreach (var participant in chat.Participants ?? new List<string>())
                MergeContact(map, participant, roomName, lastActivity);
        }
        return map.Values.Select(acc => acc.ToContact()).ToList();
    }

    List<CallContact> BuildContactsFromApiChats(IEnumerable<ApiChatItem>? chats)
    {
        var map = new Dictionary<string, ContactAccumulator>(StringComparer.OrdinalIgnoreCase);
        foreach (var chat in chats ?? Enumerable.Empty<ApiChatItem>())
        {
            var roomName = NormalizeHandle(chat.Name);
            // Uses the latest message that has a timestamp, falling back to CreatedAt. For
            // example, messages at 09:00 and 11:30 give 11:30, and a chat with no timestamped
            // messages gives CreatedAt.
            var lastActivity = (chat.Messages?
                .Where(m => m.Timestamp.HasValue)
                .OrderByDescending(m => m.Timestamp)
                .Select(m => m.Timestamp)
                .FirstOrDefault()) ?? chat.CreatedAt;

            foreach (var participant in chat.Participants ?? new List<string>())
                MergeContact(map, participant, roomName, lastActivity);
        }
        return map.Values.Select(acc => acc.ToContact()).ToList();
    }

    /// <summary>
    /// Blank input, malformed JSON, or a selected root that is not an array all yield an empty
    /// list. Items that ParseCallLog rejects are skipped, and the remaining items are kept.
    /// </summary>
    List<CallLogEntry> ParseCallLogs(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return new List<CallLogEntry>();

        try
        {
            using var doc = JsonDocument.Parse(raw);
            var logsRoot = SelectCallLogsRoot(doc.RootElement);
            if (logsRoot.ValueKind != JsonValueKind.Array)
                return new List<CallLogEntry>();

            var logs = new List<CallLogEntry>();
            foreach (var item in logsRoot.EnumerateArray())
            {
                var log = ParseCallLog(item);
                if (log is not null)
                    logs.Add(log);
            }

            return logs;
        }
        catch
        {
            return new List<CallLogEntry>();
        }
    }

    /// <summary>
    /// Only JSON objects produce an entry. The caller is looked up under "caller" or
    /// "caller_nathlink". A blank counterparty becomes "Unknown", the value that
    /// OnCallLogSelectionChanged checks for, and the "time" field is stored as Duration.
    /// </summary>
    CallLogEntry? ParseCallLog(JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object)
            return null;

        string caller = GetHandleValue(item, "caller", "caller_nathlink");
        var participants = GetHandleList(item, "participants");
        string counterparty = ResolveCounterparty(caller, participants);
        string? status = GetElementString(item, "status");
        DateTime? timestamp = GetElementDateTime(item, "created_at", "timestamp", "started_at", "updated_at", "date");
        string? time = GetElementString(item, "time");

        return new CallLogEntry
        {
            Counterparty = string.IsNullOrWhiteSpace(counterparty) ? "Unknown" : counterparty,
            Direction = ResolveCallDirection(caller, status),
            Status = status,
            Timestamp = timestamp,
            Duration = time
        };
    }

    /// <summary>
    /// Blank handles and the user's own handles are skipped, and each call adds one shared room.
    /// RecentRoom follows a strictly later activity, so an equal time keeps the earlier room. For
    /// example, rooms A at 10:00, B at 12:00 and C at 12:00 give SharedRooms 3, LastActivity 12:00
    /// and RecentRoom B.
    /// </summary>
    void MergeContact(Dictionary<string, ContactAccumulator> map, string participant, string roomName, DateTime? lastActivity)
    {
        var handle = NormalizeHandle(participant);
        if (string.IsNullOrWhiteSpace(handle) || _myHandles.Contains(handle))
            return;

        if (!map.TryGetValue(handle, out var accumulator))
        {
            accumulator = new ContactAccumulator(handle);
            map[handle] = accumulator;
        }

        accumulator.SharedRooms += 1;
        if (!string.IsNullOrWhiteSpace(roomName))
            accumulator.RoomNames.Add(roomName);

        if (lastActivity.HasValue &&
            (!accumulator.LastActivity.HasValue || lastActivity.Value > accumulator.LastActivity.Value))
        {
            accumulator.LastActivity = lastActivity;
            accumulator.RecentRoom = roomName;
        }
    }

    /// <summary>
    /// Writing the nathlink into the lookup entry triggers OnLookupTextChanged, which narrows the
    /// list to matches. Clearing SelectedItem afterwards lets the same contact be chosen again. The
    /// event raised by that clearing has an empty selection, so the null check ignores it.
    /// </summary>
    void OnContactSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var current = e.CurrentSelection?.OfType<CallContact>().FirstOrDefault();

        if (current is not null)
        {
            _selectedContact = current;
            NathlinkEntry.Text = current.Nathlink;
            SelectedContactLabel.Text = $"Selected: {current.Nathlink}";
            SharedRoomsLabel.Text = $"Shared rooms: {current.SharedRooms}";
            RecentRoomLabel.Text = $"Recent room: {current.RecentRoomText}";
            LastActiveLabel.Text = $"Last activity: {current.LastActiveText}";
            StartCallButton.IsEnabled = true;
        }

        if (sender is CollectionView cv)
            cv.SelectedItem = null;
    }

    void OnAcceptClicked(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Resets the detail labels and disables Start Call. Clearing the text also restores the full
    /// list through OnLookupTextChanged.
    /// </summary>
    void OnDeclineClicked(object sender, EventArgs e)
    {
        _selectedContact = null;
        NathlinkEntry.Text = string.Empty;
        SelectedContactLabel.Text = "Type or tap a nathlink to see more details.";
        SharedRoomsLabel.Text = "Shared rooms: 0";
        RecentRoomLabel.Text = "Recent room: None";
        LastActiveLabel.Text = "Last activity: Unknown";
        StartCallButton.IsEnabled = false;
    }

    /// <summary>
    /// A log with a known counterparty switches to the contacts panel and puts that name in the
    /// lookup, filtering the list down to it without selecting a contact. An "Unknown" log changes
    /// nothing.
    /// </summary>
    void OnCallLogSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var current = e.CurrentSelection?.OfType<CallLogEntry>().FirstOrDefault();
        if (current is not null)
        {
            if (!string.Equals(current.Counterparty, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                ShowDirectoryPage(0);
                NathlinkEntry.Text = current.Counterparty;
            }
        }

        if (sender is CollectionView cv)
            cv.SelectedItem = null;
    }

    void OnContactsTabClicked(object sender, EventArgs e)
    {
        ShowDirectoryPage(0);
    }

    /// <summary>
    /// The panel is switched first, so it is already visible while the fetch runs.
    /// </summary>
    async void OnLogsTabClicked(object sender, EventArgs e)
    {
        ShowDirectoryPage(1);
        await EnsureCallLogsLoadedAsync();
    }

    /// <summary>
    /// Only a completed pan counts. A left swipe on contacts, for example TotalX -60, opens the
    /// logs panel and starts the fetch without awaiting it, because this handler is synchronous. A
    /// right swipe on logs goes back, and a pan of -30 is ignored.
    /// </summary>
    void OnDirectoryPanUpdated(object sender, PanUpdatedEventArgs e)
    {
        if (e.StatusType != Microsoft.Maui.GestureStatus.Completed)
            return;

        if (e.TotalX <= -SwipeThreshold && _directoryPageIndex == 0)
        {
            ShowDirectoryPage(1);
            _ = EnsureCallLogsLoadedAsync();
            return;
        }

        if (e.TotalX >= SwipeThreshold && _directoryPageIndex == 1)
            ShowDirectoryPage(0);
    }

    /// <summary>
    /// Clamps the index to the two panels, so 5 becomes 1 and -2 becomes 0.
    /// </summary>
    void ShowDirectoryPage(int pageIndex)
    {
        _directoryPageIndex = Math.Clamp(pageIndex, 0, 1);
        ContactsPanel.IsVisible = _directoryPageIndex == 0;
        LogsPanel.IsVisible = _directoryPageIndex == 1;
        UpdateDirectoryTabState();
    }

    /// <summary>
    /// The selected tab gets the filled style and the other tab a transparent background.
    /// </summary>
    void UpdateDirectoryTabState()
    {
        var contactsSelected = _directoryPageIndex == 0;
        ContactsTabButton.BackgroundColor = contactsSelected ? Color.FromArgb("#D4AF37") : Colors.Transparent;
        ContactsTabButton.TextColor = contactsSelected ? Color.FromArgb("#0B0B0B") : Color.FromArgb("#AFAFAF");
        LogsTabButton.BackgroundColor = contactsSelected ? Colors.Transparent : Color.FromArgb("#D4AF37");
        LogsTabButton.TextColor = contactsSelected ? Color.FromArgb("#AFAFAF") : Color.FromArgb("#0B0B0B");
    }

    /// <summary>
    /// Prefers a freshly refreshed user and falls back to the stored one, adding its nathlink,
    /// username and email. Handles from Preferences are added afterwards even when both calls fail.
    /// </summary>
    async Task ResolveCurrentUserHandlesAsync()
    {
        try
        {
            var user = await _auth.RefreshCurrentUserAsync() ?? await _auth.GetCurrentUserAsync();
            if (user is not null)
            {
                AddMyHandle(user.nathlink);
                AddMyHandle(user.username);
                AddMyHandle(user.email);
            }
        }
        catch
        {
        }

        ResolveCurrentUserHandlesFromPreferences();
    }

    void ResolveCurrentUserHandlesFromPreferences()
    {
        try
        {
            var raw = Preferences.Get("user", string.Empty);
            if (string.IsNullOrWhiteSpace(raw))
                return;

            using var doc = JsonDocument.Parse(raw);
            var root = SelectUserRoot(doc.RootElement);
            // The nathlink is read from either "nathlink" or "navlink" in the stored user JSON.
            AddMyHandle(GetString(root, "nathlink", "navlink"));
            AddMyHandle(GetString(root, "username"));
            AddMyHandle(GetString(root, "email"));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Values are normalized the same way as participants, so comparisons in MergeContact line up.
    /// Blank results are dropped, and the set ignores duplicates.
    /// </summary>
    void AddMyHandle(string? value)
    {
        var normalized = NormalizeHandle(value);
        if (!string.IsNullOrWhiteSpace(normalized))
            _myHandles.Add(normalized);
    }
}
