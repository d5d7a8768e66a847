/*
 * Shows one chat room as a time-ordered list of text messages, images and attachments. It lets the
 * user send text, upload a picked file after a preview, and open media by tapping it. The page
 * first shows the messages passed in from the chats list. OnAppearing then marks the room as open,
 * subscribes to the device agent and reloads the whole room from ChatService. A version counter
 * lets newer loads and locally added items win over an older load still in flight. A message
 * arriving for this room triggers a reload rather than being inserted directly.
 */
using System.Collections.ObjectModel;
using Obrilia.Extensions;
using Obrilia.Models;
using Obrilia.Services;

namespace Obrilia.Views;

public partial class RoomPage : ContentPage
{
    private readonly string _roomId;
    private readonly AuthService _auth;
    private readonly ChatService _chatService;
    private readonly MediaDownloadService _media;
    /// <summary>
    /// Raised by every load and every locally added item; a load applies its result only if the
    /// counter still holds the value it took at the start.
    /// </summary>
    private int _loadVersion;

    public ObservableCollection<RoomItem> Items { get; } = new();

    public RoomPage(string roomId, string displayName, string timestamp, string? roomType, string? avatarUrl, List<ChatItem.Message>? messages)
    {
        InitializeComponent();

        _roomId = roomId;
        // Falls back to new instances when the service provider lacks them, so construction does
        // not fail when they are not registered.
        _auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        _chatService = App.Services?.GetService<ChatService>() ?? new ChatService(new HttpClient(), _auth);
        _media = new MediaDownloadService(_auth);

        RoomNameLabel.Text = displayName;
        AvatarImage.Source = string.IsNullOrWhiteSpace(avatarUrl) ? "usericon.jpg" : avatarUrl;

        // Show what the chats list already has while the room loads
        foreach (var message in (messages ?? []).OrderBy(m => m.Timestamp).ThenBy(m => m.Id))
            Items.Add(new RoomItem { Id = message.Id, Sender = message.SenderDisplay, Content = message.Content ?? string.Empty, Timestamp = message.Timestamp });

        MessagesCollectionView.ItemsSource = Items;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Set before loading so DeviceAgentService passes this room's incoming messages on while
        // the page is shown.
        App.CurrentOpenRoomId = _roomId;
        if (App.DeviceAgent != null)
        {
            // Removing first keeps a single subscription even if OnAppearing runs twice without
            // OnDisappearing in between.
            App.DeviceAgent.MessageReceived -= OnMessageReceived;
            App.DeviceAgent.MessageReceived += OnMessageReceived;
        }

        await LoadRoomAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        // Cleared only if it still names this room, so another room page that appeared in between
        // keeps its claim.
        if (App.CurrentOpenRoomId == _roomId)
            App.CurrentOpenRoomId = null;
        if (App.DeviceAgent != null)
            App.DeviceAgent.MessageReceived -= OnMessageReceived;
    }

    private async Task LoadRoomAsync()
    {
        // Example: a load starts as version 3; a message sent meanwhile makes AddItem raise the
        // counter to 4, so the load returns without touching the list.
        var version = ++_loadVersion;
        try
        {
            // Fresh messages, images and attachments; the server marks the room read
            var room = await _chatService.GetRoomAsync(_roomId);
            // A failed request gives null and leaves the list as shown.
            if (room == null || version != _loadVersion)
                return;

            // All three kinds are merged into one list sorted by timestamp, then Id; a missing
            // timestamp was already replaced by the current UTC time in the mappers.
            var items = (room.Messages ?? []).Select(MapMessage)
                .Concat((room.Images ?? []).Select(MapImage))
                .Concat((room.Attachments ?? []).Select(MapAttachment))
                .OrderBy(item => item.Timestamp)
                .ThenBy(item => item.Id)
                .ToList();

            // Replaces every shown item, including the preview entries from the chats list.
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
        }
        catch
        {
            // Keep what is shown.
        }
    }

    private void AddItem(RoomItem item)
    {
        // A load still on its way would not have this item; let it go
        _loadVersion++;
        Items.Add(item);
    }

    private void OnMessageReceived(string roomId, Message message)
    {
        // Events for other rooms are ignored; the message itself is unused because the reload
        // fetches it.
        if (roomId != _roomId)
            return;

        // Seen while the room is open: reload, which shows it and marks the room read
        _ = LoadRoomAsync();
    }

    private async void OnSendClicked(object sender, EventArgs e)
    {
        // Whitespace-only input counts as empty and sends nothing.
        var text = MessageEntry.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(text))
            return;

        try
        {
            // Disabled during the send to block a double send; the finally re-enables it on every
            // path.
            SendButton.IsEnabled = false;

            var sent = await _chatService.SendMessageAsync(_roomId, text);
            if (sent == null)
            {
                await this.DisplayAlertAsync("Error", "Could not send the message.", "OK");
                return;
            }

            // The entry is cleared only after the server returned the message, so a failed send
            // keeps the typed text.
            MessageEntry.Text = string.Empty;
            AddItem(MapMessage(sent));
        }
        catch (Exception ex)
        {
            await this.DisplayAlertAsync("Error", "Could not send the message: " + ex.Message, "OK");
        }
        finally
        {
            SendButton.IsEnabled = true;
        }
    }

    private async void OnAttachImageClicked(object sender, EventArgs e) => await AttachAsync(true);

    private async void OnAttachFileClicked(object sender, EventArgs e) => await AttachAsync(false);

    private async Task AttachAsync(bool isImage)
    {
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = isImage ? "Select an image" : "Select a file" });
            // A null file means the picker was cancelled.
            if (file == null)
                return;

            var preview = new MediaPreviewPage(file, isImage);
            await Navigation.PushAsync(preview);
            // The preview page reports whether the user confirmed; a decline returns before any
            // upload.
            if (!await preview.WaitForDecisionAsync())
                return;

            RoomItem? uploaded = null;
            if (isImage)
            {
                var image = await _chatService.UploadImageAsync(_roomId, file);
                if (image != null) uploaded = MapImage(image);
            }
            else
            {
                var attachment = await _chatService.UploadAttachmentAsync(_roomId, file);
                if (attachment != null) uploaded = MapAttachment(attachment);
            }

            // Null covers any non-success status from the upload.
            if (uploaded == null)
            {
                await this.DisplayAlertAsync("Error", "Could not upload " + file.FileName + ".", "OK");
                return;
            }

            AddItem(uploaded);
        }
        catch (Exception ex)
        {
            await this.DisplayAlertAsync("Error", "Could not attach the file: " + ex.Message, "OK");
        }
    }

    private async void OnItemSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection?.FirstOrDefault() is not RoomItem item)
            return;

        // Clearing the selection right away lets a tap on the same item fire this handler again.
        MessagesCollectionView.SelectedItem = null;
        // Text messages have no media URL, so tapping them does nothing.
        if (string.IsNullOrWhiteSpace(item.MediaUrl))
            return;

        try
        {
            // Without a file name the item's Id is used, e.g. item 57 is saved as "57".
            var fileName = string.IsNullOrWhiteSpace(item.FileName) ? $"{item.Id}" : item.FileName;
            var result = await _media.DownloadMediaAsync(item.MediaUrl, fileName, item.IsImage);
            if (!result.success)
            {
                // The URL may have expired: ask for a fresh one and try once more
                var freshUrl = await _media.RefreshMediaUrlAsync(item.Id, item.IsImage);
                if (!string.IsNullOrWhiteSpace(freshUrl))
                {
                    // The item keeps the fresh URL, so later taps try it first.
                    item.MediaUrl = freshUrl;
                    result = await _media.DownloadMediaAsync(freshUrl, fileName, item.IsImage);
                }
            }

            // Opening is tried only after a successful download; either failure shows the
            // download's error text, which may be empty.
            if (!result.success || !await _media.OpenMediaAsync(result.filePath))
                await this.DisplayAlertAsync("Error", "Could not open " + fileName + ". " + result.error, "OK");
        }
        catch (Exception ex)
        {
            await this.DisplayAlertAsync("Error", "Could not open the file: " + ex.Message, "OK");
        }
    }

    private static RoomItem MapMessage(Message message)
    {
        // Sender is SenderName when it is not blank, otherwise SenderString, otherwise empty; a
        // missing timestamp becomes the current UTC time.
        return new RoomItem
        {
            Id = message.Id,
            Sender = !string.IsNullOrWhiteSpace(message.SenderName) ? message.SenderName : message.SenderString ?? string.Empty,
            Content = message.Content ?? string.Empty,
            Timestamp = message.Timestamp ?? DateTime.UtcNow
        };
    }

    private static RoomItem MapImage(ApiImageItem image)
    {
        // The "[image] " prefix marks the row in the text list, and IsImage selects the image path
        // when the item is refreshed or downloaded.
        return new RoomItem
        {
            Id = image.Id,
            Sender = image.SenderString ?? string.Empty,
            Content = "[image] " + image.FileName,
            Timestamp = image.Timestamp ?? DateTime.UtcNow,
            MediaUrl = image.ImageUrl,
            FileName = image.FileName,
            IsImage = true
        };
    }

    private static RoomItem MapAttachment(ApiAttachmentItem attachment)
    {
        return new RoomItem
        {
            Id = attachment.Id,
            Sender = attachment.SenderString ?? string.Empty,
            Content = "[file] " + attachment.FileName,
            Timestamp = attachment.Timestamp ?? DateTime.UtcNow,
            MediaUrl = attachment.AttachmentUrl,
            FileName = attachment.FileName,
            IsImage = false
        };
    }

    /// <summary>
    /// One row of the room list for any kind of item; MediaUrl and FileName stay null for text
    /// messages.
    /// </summary>
    public class RoomItem
    {
        public int Id { get; set; }
        public string Sender { get; set; } = string.Empty;
        public string Content { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// Recomputed from the UTC Timestamp on every read.
        /// </summary>
        public string Time => TimezoneService.FormatUtcToLocalTime(Timestamp);
        public string? MediaUrl { get; set; }
        public string? FileName { get; set; }
        public bool IsImage { get; set; }
    }
}
