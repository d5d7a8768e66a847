/*
 * Lists only the chats that have unread messages. Each time the page appears it gets a token,
 * fetches the chat list and keeps chats whose unread count is above zero. It then shows the empty
 * label if none remain. Tapping a chat opens it in a RoomPage with the messages the chat item
 * already carries.
 */
using System.Collections.ObjectModel;
using Obrilia.Models;
using Obrilia.Services;

namespace Obrilia.Views;

public partial class UnreadPage : ContentPage
{
    private readonly ChatService _chatService;
    private readonly AuthService _auth;

    public ObservableCollection<ChatItem> Chats { get; } = [];

    public UnreadPage()
    {
        InitializeComponent();
        _auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        _chatService = App.Services?.GetService<ChatService>() ?? new ChatService(new HttpClient(), _auth);
        UnreadCollectionView.ItemsSource = Chats;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        Footer.SetActiveTab("Unread");
        await RefreshUnreadAsync();
    }

    private async Task RefreshUnreadAsync()
    {
        try
        {
            var token = await _auth.GetOrRefreshAccessTokenAsync();
            // Without a token the list is left as it was, though the finally still updates the
            // empty label.
            if (string.IsNullOrWhiteSpace(token))
                return;

            var response = await _chatService.FetchChatsAsync(token);

            // A failed fetch returns null, which leaves the list cleared and shows the empty
            // label.
            Chats.Clear();
            foreach (var apiItem in (response?.Results ?? []).Where(chat => chat.UnreadCount > 0))
                Chats.Add(ChatsPage.MapChat(apiItem, null));
        }
        catch
        {
            // Ignore refresh errors.
        }
        finally
        {
            EmptyLabel.IsVisible = Chats.Count == 0;
        }
    }

    private async void OnChatSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection?.FirstOrDefault() is ChatItem chat)
        {
            // Clearing the selection lets the same chat be tapped again after returning.
            UnreadCollectionView.SelectedItem = null;
            await Navigation.PushAsync(new RoomPage(chat.Id.ToString(), chat.Name ?? string.Empty, chat.Timestamp.ToString("u"), chat.RoomType, chat.AvatarUrl, chat.Messages));
        }
    }
}
