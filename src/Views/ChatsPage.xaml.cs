/*
 * Shows the signed-in user's chat list. Each time the page appears, it first fills the bound Chats
 * collection from a JSON cache in Preferences, then fetches fresh chats through ChatService using
 * a token from AuthService. Each API item is mapped to a ChatItem and the list is sorted newest
 * first. The fetched list replaces Chats and is written back to the cache. The _isLoading flag
 * makes a fetch that starts while another is running return at once. Footer buttons recolour
 * themselves and navigate, and selecting or tapping a chat opens RoomPage with that chat's data.
 */
using System.Collections.ObjectModel;
using System.Net.Http.Json;
using System.Text.Json;
using Obrilia.Extensions;
using Obrilia.Models;
using Obrilia.Services;

namespace Obrilia.Views;

public partial class ChatsPage : ContentPage
{
    /// <summary>
    /// Both constructors bind this collection as the CollectionView's ItemsSource, so clearing and
    /// refilling it redraws the list. UpdateEmptyState shows EmptyLabel from its count.
    /// </summary>
    public ObservableCollection<ChatItem> Chats { get; } = new();
    /// <summary>
    /// Used by ResolveAvatar only when an API chat has neither PictureUrl nor Picture.
    /// </summary>
    private const string DefaultAvatar = "usericon.jpg";
    private readonly AuthService _auth;
    private readonly ChatService _chatService;
    private Button? _chatsBtn;
    private Button? _callsBtn;
    private Button? _groupsBtn;
    private Button? _settingsBtn;
    /// <summary>
    /// Set before the first await in FetchChatsAsync and reset in its finally block. A second call,
    /// such as the Chats button pressed during the OnAppearing fetch, returns without interleaving
    /// a second Clear/Add pass.
    /// </summary>
    private bool _isLoading;

    public ChatsPage()
    {
        // Resolve services from DI if available; tolerate missing DI in tests/previews.
        var services = App.Services;
        _auth = services?.GetService<AuthService>() ?? new AuthService(default!);
        // _auth must be assigned first, because the fallback ChatService is built with that same
        // AuthService instance.
        _chatService = services?.GetService<ChatService>() ?? new ChatService(new HttpClient(), _auth);

        // ChatsCollectionView only exists after InitializeComponent, so ItemsSource can't be set
        // before this call.
        InitializeComponent();
        ChatsCollectionView.ItemsSource = Chats;
    }

    /// <summary>
    /// Used when the caller injects services directly; no fallbacks are built.
    /// </summary>
    public ChatsPage(ChatService chatService, AuthService auth)
    {
        _chatService = chatService;
        _auth = auth;

        InitializeComponent();
        ChatsCollectionView.ItemsSource = Chats;
    }

    /// <summary>
    /// Runs on every appearance, so returning from a room shows the cache again and then refetches.
    /// Being async void, the method is not awaited by the caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Grab references to footer buttons and set initial selected state (Chats active)
        _chatsBtn = this.FindByName<Button>("ChatsButton");
        // A button missing from the XAML stays null; SetFooterSelected skips null buttons.
        _callsBtn = this.FindByName<Button>("CallsButton");
        _groupsBtn = this.FindByName<Button>("GroupsButton");
        _settingsBtn = this.FindByName<Button>("SettingsButton");

            // Ensure the footer shows "Chats" as the active tab by default
            try
            {
                // If no Footer is found, the null-conditional call does nothing and the fallback
                // colouring does not run. Only an exception reaches the catch.
                var footer = this.FindByName<Obrilia.Views.Shared.FooterView>("Footer");
                footer?.SetActiveTab("Chats");
            }
            catch
            {
                // fallback to existing coloring logic if anything goes wrong
                SetFooterSelected(_chatsBtn);
            }

        // Load quickly from cache first so UI is responsive, then attempt network refresh.
        LoadLocalChats();
        // Awaited after the synchronous cache load, so cached rows are visible while the network
        // call is pending.
        await FetchChatsAsync();
    }

    private void LoadLocalChats()
    {
        try
        {
            // The empty-string default covers a missing key; a blank value shows the empty state
            // without touching Chats.
            var json = Microsoft.Maui.Storage.Preferences.Get("local_chats", string.Empty);
            if (string.IsNullOrWhiteSpace(json)) { UpdateEmptyState(); return; }

            var list = System.Text.Json.JsonSerializer.Deserialize<List<ChatItem>>(json);
            // A null or empty cached list returns early, leaving any existing rows in Chats as
            // they are.
            if (list == null || list.Count == 0) { UpdateEmptyState(); return; }

            Chats.Clear();
            // This is the same newest-first order as FetchChatsAsync, so cached and fetched lists
            // line up. Deserialization errors are swallowed and the current rows are kept.
            foreach (var c in list.OrderByDescending(c => c.DisplayTimestamp).ThenByDescending(c => c.Id))
                Chats.Add(c);
        }
        catch { }
        UpdateEmptyState();
    }

    /// <summary>
    /// Builds a case-insensitive set of the user's identifiers, so "Ann" and "ann" count once. It
    /// takes them from the server user (refreshed, else current) and from the cached "user" JSON,
    /// and returns null when both yield nothing.
    /// </summary>
    private async Task<HashSet<string>?> ResolveCurrentUserHandlesAsync()
    {
        var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var currentUser = await _auth.RefreshCurrentUserAsync() ?? await _auth.GetCurrentUserAsync();
            if (currentUser != null)
            {
                if (!string.IsNullOrWhiteSpace(currentUser.nathlink))
                    handles.Add(currentUser.nathlink);
                if (!string.IsNullOrWhiteSpace(currentUser.username))
                    handles.Add(currentUser.username);
                if (!string.IsNullOrWhiteSpace(currentUser.email))
                    handles.Add(currentUser.email);
            }
        }
        catch
        {
            // Ignore and fall back to cached user JSON below.
        }

        // Read even when the server user succeeded, so the result is the union of both sources.
        try
        {
            var userJson = Microsoft.Maui.Storage.Preferences.Get("user", string.Empty);
            if (!string.IsNullOrWhiteSpace(userJson))
            {
                using var doc = JsonDocument.Parse(userJson);
                var root = doc.RootElement;
                AddHandle(root, "nathlink", handles);
                AddHandle(root, "navlink", handles);
                AddHandle(root, "username", handles);
                AddHandle(root, "email", handles);
            }
        }
        catch
        {
            // Ignore malformed cached user data.
        }

        return handles.Count > 0 ? handles : null;
    }

    /// <summary>
    /// Adds the property only when the root is an object, the property exists as a JSON string, and
    /// the value is not blank. Any other value kind is ignored.
    /// </summary>
    private static void AddHandle(JsonElement root, string propertyName, HashSet<string> handles)
    {
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(propertyName, out var value) &&
            value.ValueKind == JsonValueKind.String)
        {
            var handle = value.GetString();
            if (!string.IsNullOrWhiteSpace(handle))
                handles.Add(handle);
        }
    }

    /// <summary>
    /// Sorts oldest first and treats a missing Timestamp as DateTime.MinValue, so undated messages
    /// come first. Equal times fall back to Id order. A null input gives an empty list.
    /// </summary>
    private static List<Obrilia.Models.Message> OrderMessages(IEnumerable<Obrilia.Models.Message>? messages)
    {
        return (messages ?? Enumerable.Empty<Obrilia.Models.Message>())
            .OrderBy(m => m.Timestamp ?? DateTime.MinValue)
            .ThenBy(m => m.Id)
            .ToList();
    }

    private static Obrilia.Models.Message? PickLatestMessage(IReadOnlyList<Obrilia.Models.Message> orderedMessages)
    {
        // Under OrderMessages' ascending order, the last element is the newest message. It is null
        // for a chat with no messages.
        return orderedMessages.LastOrDefault();
    }

    /// <summary>
    /// A message without a Timestamp gets the current UTC time at mapping. ChatRoom comes from the
    /// chat id passed in, not from the message.
    /// </summary>
    private static ChatItem.Message MapMessage(Obrilia.Models.Message message, int chatId)
    {
        return new ChatItem.Message
        {
            Id = message.Id,
            Sender = message.SenderString,
            SenderName = message.SenderName,
            SenderId = message.SenderId,
            Content = message.Content,
            Timestamp = message.Timestamp ?? DateTime.UtcNow,
            ChatRoom = chatId,
            Read = message.Read,
            Received = message.Received,
            AudioUrl = message.AudioUrl,
            AttachmentUrl = message.AttachmentUrl,
            ReadByCount = message.ReadByCount,
            IsRead = message.IsRead
        };
    }

    private static string ResolveAvatar(Obrilia.Models.ApiChatItem apiItem)
    {
        // Picks PictureUrl first, then Picture, then DefaultAvatar.
        if (!string.IsNullOrWhiteSpace(apiItem.PictureUrl))
            return apiItem.PictureUrl;

        if (!string.IsNullOrWhiteSpace(apiItem.Picture))
            return apiItem.Picture;

        return DefaultAvatar;
    }

    /// <summary>
    /// Returns the API Name as given; MapChat turns null into an empty string.
    /// </summary>
    private static string? ResolveDisplayName(Obrilia.Models.ApiChatItem apiItem, HashSet<string>? myHandles)
    {
        // API already returns the correct display name perspective for the current user.
        return apiItem.Name;
    }

    internal static ChatItem MapChat(Obrilia.Models.ApiChatItem apiItem, HashSet<string>? myHandles)
    {
        // Messages are ordered once here and reused, both for LastMessage and for the full
        // Messages list.
        var orderedMessages = OrderMessages(apiItem.Messages);
        var latestMessage = PickLatestMessage(orderedMessages);

        return new ChatItem
        {
            Id = apiItem.Id,
            Name = ResolveDisplayName(apiItem, myHandles) ?? string.Empty,
            LastMessage = latestMessage != null ? MapMessage(latestMessage, apiItem.Id) : null,
            Timestamp = latestMessage?.Timestamp ?? apiItem.CreatedAt ?? DateTime.UtcNow,
            AvatarUrl = ResolveAvatar(apiItem),
            RoomType = apiItem.RoomType ?? string.Empty,
            ParticipantCount = apiItem.ParticipantCount > 0 ? apiItem.ParticipantCount : apiItem.Participants?.Count ?? 0,
            AllowPictureSet = apiItem.AllowPictureSet,
            Participants = apiItem.Participants?.Where(p => !string.IsNullOrWhiteSpace(p)).ToList(),
            UnreadCount = apiItem.UnreadCount,
            Messages = orderedMessages.Select(message => MapMessage(message, apiItem.Id)).ToList()
        };
    }

    private async Task FetchChatsAsync()
    {
        if (_isLoading)
            return;

        _isLoading = true;
        IsBusy = true;

        try
        {
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            // With no token, the user is alerted and LoginPage is pushed. The finally block still
            // clears the loading flags and refreshes the empty state.
            if (string.IsNullOrWhiteSpace(token)) { await this.DisplayAlertAsync("Unauthorized", "Your session has expired. Please log in.", "OK"); await Navigation.PushAsync(new Obrilia.Views.LoginPage()); return; }

                var response = await _chatService.FetchChatsAsync(token);

                // A null response keeps the rows currently shown, which may be the cached ones.
                if (response == null)
                {
                    await this.DisplayAlertAsync("Error", "Could not fetch chats from server.", "OK");
                    return;
                }

                var myHandles = await ResolveCurrentUserHandlesAsync();
                // Null Results yield an empty list, which clears Chats and overwrites the cache
                // with an empty JSON array. On the next appearance, LoadLocalChats treats that
                // array as empty.
                var chatList = (response.Results ?? new List<Obrilia.Models.ApiChatItem>())
                    .Select(chat => MapChat(chat, myHandles))
                    .OrderByDescending(chat => chat.DisplayTimestamp)
                    .ThenByDescending(chat => chat.Id)
                    .ToList();

                Chats.Clear();
                foreach (var chat in chatList)
                    Chats.Add(chat);

                // Persist latest chats locally so navigating to a room can load immediately.
                try
                {
                    // A failed cache write is ignored; the freshly fetched list stays on screen.
                    var json = System.Text.Json.JsonSerializer.Serialize(chatList);
                    Microsoft.Maui.Storage.Preferences.Set("local_chats", json);
                }
                catch { }
        }
        catch (Exception ex)
        {
            // Any other failure, from the token lookup to mapping, is shown with its exception
            // message.
            await this.DisplayAlertAsync("Error", "Could not fetch chats: " + ex.Message, "OK");
        }
        finally
        {
            _isLoading = false;
            IsBusy = false;
            UpdateEmptyState();
        }
    }

    private void OnRemainingItemsThresholdReached(object? sender, EventArgs e)
    {
    }

    private void UpdateEmptyState()
    {
        EmptyLabel.IsVisible = Chats.Count == 0;
    }

    private void OnSidebarClicked(object? sender, EventArgs e)
    {
        // Inside a Shell, this toggles the flyout; otherwise it falls back to pushing
        // SettingsPage.
        if (Shell.Current != null)
        {
            Shell.Current.FlyoutIsPresented = !Shell.Current.FlyoutIsPresented;
        }
        else
        {
            Navigation.PushAsync(new Obrilia.Views.SettingsPage());
        }
    }

    private void OnChatsClicked(object? sender, EventArgs e)
    {
        // Already on chats; refresh the list
        SetFooterSelected(_chatsBtn);
        // The task is discarded. If a fetch is already in progress, the _isLoading guard makes
        // this call return immediately.
        _ = FetchChatsAsync();
    }

    private void OnCallsClicked(object? sender, EventArgs e)
    {
        SetFooterSelected(_callsBtn);
        // PushAsync is not awaited here, unlike in OnSettingsClicked.
        Navigation.PushAsync(new Obrilia.Views.CallPage());
    }

    private void OnGroupsClicked(object? sender, EventArgs e)
    {
        SetFooterSelected(_groupsBtn);
        Navigation.PushAsync(new Obrilia.Views.GroupsPage());
    }

    private async void OnSettingsClicked(object? sender, EventArgs e)
    {
        SetFooterSelected(_settingsBtn);
        await Navigation.PushAsync(new Obrilia.Views.SettingsPage());
    }

    private void SetFooterSelected(Button? selected)
    {
        var defaultColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3");
        var selectedColor = Microsoft.Maui.Graphics.Color.FromArgb("#D4AF37");

        // Resets all found buttons to the default colour first, so exactly the selected one is
        // highlighted. A null selection leaves them all at the default.
        if (_chatsBtn != null) _chatsBtn.TextColor = defaultColor;
        if (_callsBtn != null) _callsBtn.TextColor = defaultColor;
        if (_groupsBtn != null) _groupsBtn.TextColor = defaultColor;
        if (_settingsBtn != null) _settingsBtn.TextColor = defaultColor;

        if (selected != null) selected.TextColor = selectedColor;
    }

    private async void OnStartChatClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new StartChatPage());
    }

    private async void OnChatSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            if (e.CurrentSelection?.Count > 0)
            {
                // Only the first selected item is used; anything that isn't a ChatItem is ignored.
                var selected = e.CurrentSelection[0] as ChatItem;
                if (selected != null)
                {
                    var displayName = selected.Name ?? string.Empty;
                    // The "u" format gives the universal sortable pattern "yyyy-MM-dd HH:mm:ssZ",
                    // which is passed to RoomPage as text.
                    var ts = selected.Timestamp.ToString("u");
                    await Navigation.PushAsync(new RoomPage(selected.Id.ToString(), displayName, ts, selected.RoomType, selected.AvatarUrl, selected.Messages));
                    // clear selection in UI
                    var cv = sender as CollectionView;
                    // Clearing the selection after navigation lets the same chat raise
                    // SelectionChanged again when picked later.
                    if (cv != null) cv.SelectedItem = null;
                }
            }
        }
        catch (Exception ex)
        {
            // The selection is also cleared on failure, so the row does not stay highlighted
            // behind the alert.
            if (sender is CollectionView cv) cv.SelectedItem = null;
            await this.DisplayAlertAsync("Error", "Could not open the chat: " + ex.Message, "OK");
        }
    }

    private async void OnChatTapped(object? sender, TappedEventArgs e)
    {
        if (sender is BindableObject bindable)
        {
            // The tapped element's BindingContext supplies the ChatItem. RoomPage receives the
            // same arguments as in the selection path.
            var chat = bindable.BindingContext as ChatItem;
            if (chat != null)
            {
                var displayName = chat.Name ?? string.Empty;
                var ts = chat.Timestamp.ToString("u");
                await Navigation.PushAsync(new RoomPage(chat.Id.ToString(), displayName, ts, chat.RoomType, chat.AvatarUrl, chat.Messages));
            }
        }
    }
}
