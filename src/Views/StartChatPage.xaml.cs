/*
 * Lets the user start a direct chat by nathlink. The entry can be filled once from a deep link,
 * and the button asks ChatService to create or find the room. On success a RoomPage for that room
 * is pushed with no preloaded messages. Empty input, a server error or an exception is shown in
 * ErrorLabel, and the finally always restores the button and the spinner.
 */
using Obrilia.Services;

namespace Obrilia.Views;

public partial class StartChatPage : ContentPage
{
    private readonly ChatService _chatService;

    public StartChatPage()
    {
        InitializeComponent();
        var auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        _chatService = App.Services?.GetService<ChatService>() ?? new ChatService(new HttpClient(), auth);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Fill in the nathlink of an app link (…/app/find/NATHLINK) once
        if (!string.IsNullOrWhiteSpace(App.DeepLinkNathlink))
        {
            NathlinkEntry.Text = App.DeepLinkNathlink;
            // Cleared after use so a later visit does not refill the entry.
            App.DeepLinkNathlink = null;
        }
    }

    private async void OnStartChatClicked(object sender, EventArgs e)
    {
        var nathlink = NathlinkEntry.Text?.Trim() ?? "";

        if (string.IsNullOrEmpty(nathlink))
        {
            ErrorLabel.Text = "Nathlink required.";
            ErrorLabel.IsVisible = true;
            return;
        }

        try
        {
            ErrorLabel.IsVisible = false;
            StartChatButton.IsEnabled = false;
            LoadingIndicator.IsRunning = true;

            var (room, error) = await _chatService.CreateDirectRoomAsync(nathlink);
            if (room == null)
            {
                // The server's own error text is shown when there is one.
                ErrorLabel.Text = string.IsNullOrWhiteSpace(error) ? "Could not start the chat." : error;
                ErrorLabel.IsVisible = true;
                return;
            }

            // An unnamed room takes the nathlink the user typed as its title.
            var displayName = string.IsNullOrWhiteSpace(room.Name) ? nathlink : room.Name;
            var ts = (room.CreatedAt ?? DateTime.UtcNow).ToString("u");
            // PictureUrl is preferred over Picture; passing null messages makes RoomPage start
            // empty until its load finishes.
            await Navigation.PushAsync(new RoomPage(room.Id.ToString(), displayName, ts, room.RoomType, room.PictureUrl ?? room.Picture, null));
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = $"Error: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            LoadingIndicator.IsRunning = false;
            StartChatButton.IsEnabled = true;
        }
    }
}
