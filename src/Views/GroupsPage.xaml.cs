/*
 * Shows the user's group chats in a collection view and drives a footer of four navigation
 * buttons. Each time the page appears it looks up the footer buttons by name, wires their click
 * handlers, reloads the groups, and then highlights the Groups tab. RefreshGroupsAsync gets an
 * access token, fetches every chat, keeps only rooms whose type is "group", and maps each one to a
 * ChatItem with its messages sorted oldest first. Selecting a group opens a RoomPage built from
 * that item's fields and mapped messages.
 */
using Obrilia.Views.Shared;
using Obrilia.Models;
using Obrilia.Services;
using System.Collections.ObjectModel;

namespace Obrilia.Views;

public partial class GroupsPage : ContentPage
{
    private readonly ChatService _chatService;
    private readonly AuthService _auth;

    private Button _chatsBtn;
    private Button _unreadBtn;
    private Button _groupsBtn;
    private Button _settingsBtn;

    public ObservableCollection<ChatItem> Chats { get; } = [];

    /// <summary>
    /// Builds its own services. The page and the chat service each get a separate AuthService
    /// instance.
    /// </summary>
    public GroupsPage() : this(new ChatService(new HttpClient(), new AuthService(null)), new AuthService(null))
    {
    }

    public GroupsPage(ChatService chatService, AuthService auth)
    {
        InitializeComponent();
        // Chats is bound once here, so the Clear and Add calls in RefreshGroupsAsync update the
        // list in place.
        GroupsCollectionView.ItemsSource = Chats;
        _chatService = chatService;
        _auth = auth;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        try
        {
            _chatsBtn = this.FindByName<Button>("ChatsButton");
            _unreadBtn = this.FindByName<Button>("UnreadButton");
            _groupsBtn = this.FindByName<Button>("GroupsButton");
            _settingsBtn = this.FindByName<Button>("SettingsButton");

            if (_chatsBtn != null)
            {
                // OnAppearing runs every time the page is shown. Removing the handler before
                // adding it keeps one handler per button; otherwise each return would add another,
                // and one click would push several pages.
                _chatsBtn.Clicked -= OnChatsClicked;
                _chatsBtn.Clicked += OnChatsClicked;
            }

            if (_unreadBtn != null)
            {
                _unreadBtn.Clicked -= OnUnreadClicked;
                _unreadBtn.Clicked += OnUnreadClicked;
            }

            if (_groupsBtn != null)
            {
                _groupsBtn.Clicked -= OnGroupsClicked;
                _groupsBtn.Clicked += OnGroupsClicked;
            }

            if (_settingsBtn != null)
            {
                _settingsBtn.Clicked -= OnSettingsClicked;
                _settingsBtn.Clicked += OnSettingsClicked;
            }
        }
        catch
        {
        }

        // Load groups when entering the page.
        await RefreshGroupsAsync();

        try
        {
            var footer = this.FindByName<FooterView>("Footer");
            footer?.SetActiveTab("Groups");
        }
        catch
        {
        }

        // Runs only after the refresh finishes. If GroupsButton was not found, every button that
        // was found is left grey.
        SetFooterSelected(_groupsBtn);
    }

    private void SetFooterSelected(Button selected)
    {
        // Every found button is reset to grey first, then the selected one turns gold. A null
        // selection leaves all of them grey.
        var inactive = Color.FromArgb("#B3B3B3");
        var active = Color.FromArgb("#D4AF37");

        if (_chatsBtn != null) _chatsBtn.TextColor = inactive;
        if (_unreadBtn != null) _unreadBtn.TextColor = inactive;
        if (_groupsBtn != null) _groupsBtn.TextColor = inactive;
        if (_settingsBtn != null) _settingsBtn.TextColor = inactive;

        if (selected != null)
            selected.TextColor = active;
    }

    private void OnChatsClicked(object sender, EventArgs e)
    {
        SetFooterSelected(_chatsBtn);
        Navigation.PushAsync(new ChatsPage());
    }

    private void OnUnreadClicked(object sender, EventArgs e)
    {
        SetFooterSelected(_unreadBtn);
        Navigation.PushAsync(new UnreadPage());
    }

    private void OnGroupsClicked(object sender, EventArgs e)
    {
        SetFooterSelected(_groupsBtn);
        // The task is not awaited. RefreshGroupsAsync catches its own errors and reports them in
        // an alert.
        _ = RefreshGroupsAsync();
    }

    private async void OnSettingsClicked(object sender, EventArgs e)
    {
        SetFooterSelected(_settingsBtn);
        await Navigation.PushAsync(new SettingsPage());
    }

    private async void OnGroupSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection?.FirstOrDefault() is ChatItem chat)
        {
            // Clearing the selection lets the same group be tapped again. It raises
            // SelectionChanged with an empty selection, which the pattern check above ignores.
            GroupsCollectionView.SelectedItem = null;
            await Navigation.PushAsync(new RoomPage(chat.Id.ToString(), chat.Name ?? string.Empty, chat.Timestamp.ToString("u"), chat.RoomType, chat.AvatarUrl, chat.Messages));
        }
    }

    private async Task RefreshGroupsAsync()
    {
        try
        {
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            // A blank token returns without an alert and leaves the current list as it was.
            if (string.IsNullOrWhiteSpace(token))
                return;

            var response = await _chatService.FetchChatsAsync(token);

            // The list is cleared only after the fetch succeeds, so a failed fetch keeps the old
            // groups. A null response or null Results leaves the list empty.
            Chats.Clear();

            foreach (var apiItem in response?.Results ?? Enumerable.Empty<ApiChatItem>())
            {
                try
                {
                    // Each item has its own try block, so an item that fails to map is skipped and
                    // the rest still load.
                    if (!IsGroupRoom(apiItem.RoomType))
                        continue;

                    Chats.Add(MapGroupChat(apiItem));
                }
                catch
                {
                    // Ignore individual chat mapping errors.
                }
            }
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Error", "Could not fetch groups: " + ex.Message, "OK");
        }
    }

    private static bool IsGroupRoom(string roomType)
    {
        // The match trims the value and ignores case, so " Group " matches. A null room type never
        // matches.
        return string.Equals(roomType?.Trim(), "group", StringComparison.OrdinalIgnoreCase);
    }

    private static ChatItem MapGroupChat(ApiChatItem apiItem)
    {
        // Messages with no timestamp count as DateTime.MinValue and sort first, and equal times
        // are ordered by Id. For example, id 5 at 10:00, id 3 at 10:00 and id 7 with no time give
        // 7, 3, 5, so the last message is 5.
        var messages = (apiItem.Messages ?? []).OrderBy(message => message.Timestamp ?? DateTime.MinValue).ThenBy(message => message.Id).ToList();
        var lastMessage = messages.LastOrDefault();

        // Timestamp falls back from the last message's time to the room's CreatedAt to the current
        // UTC time. AvatarUrl uses Picture only when PictureUrl is blank. ParticipantCount uses
        // the API count when it is positive, otherwise the raw participant list size, which still
        // counts blank entries.
        return new ChatItem
        {
            Id = apiItem.Id,
            Name = apiItem.Name ?? string.Empty,
            LastMessage = lastMessage is null ? null : MapMessage(lastMessage, apiItem.Id),
            Timestamp = lastMessage?.Timestamp ?? apiItem.CreatedAt ?? DateTime.UtcNow,
            AvatarUrl = string.IsNullOrWhiteSpace(apiItem.PictureUrl) ? apiItem.Picture ?? string.Empty : apiItem.PictureUrl,
            RoomType = apiItem.RoomType ?? string.Empty,
            ParticipantCount = apiItem.ParticipantCount > 0 ? apiItem.ParticipantCount : apiItem.Participants?.Count ?? 0,
            AllowPictureSet = apiItem.AllowPictureSet,
            Participants = apiItem.Participants?.Where(participant => !string.IsNullOrWhiteSpace(participant)).ToList(),
            UnreadCount = apiItem.UnreadCount,
            Messages = messages.Select(message => MapMessage(message, apiItem.Id)).ToList()
        };
    }

    /// <summary>
    /// A message with no timestamp gets the current UTC time here, even though the sort above
    /// placed it first. The chat id is copied into ChatRoom.
    /// </summary>
    private static ChatItem.Message MapMessage(Message message, int chatId)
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
}
