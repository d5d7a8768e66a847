/*
 * A footer bar of five tab buttons. SetActiveTab colours the button whose name matches gold and
 * all the others grey. Each button pushes a new page for its tab onto the navigation stack.
 */
namespace Obrilia.Views.Shared;

public partial class FooterView : ContentView
{
    public FooterView()
    {
        InitializeComponent();
    }

    public void SetActiveTab(string name)
    {
        // Matching is exact and case-sensitive; a name that matches no tab leaves every button
        // grey.
        var inactive = Color.FromArgb("#B3B3B3");
        var active = Color.FromArgb("#D4AF37");

        ChatsButton.TextColor = name == "Chats" ? active : inactive;
        CallsButton.TextColor = name == "Calls" ? active : inactive;
        UnreadButton.TextColor = name == "Unread" ? active : inactive;
        GroupsButton.TextColor = name == "Groups" ? active : inactive;
        SettingsButton.TextColor = name == "Settings" ? active : inactive;
    }

    /// <summary>
    /// Each tap pushes a new page, even when that tab is already showing, so the stack grows with
    /// every tap.
    /// </summary>
    private async void OnChatsClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new ChatsPage());
    }

    private async void OnCallsClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new CallPage());
    }

    private async void OnUnreadClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new UnreadPage());
    }

    private async void OnGroupsClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new GroupsPage());
    }

    private async void OnSettingsClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new SettingsPage());
    }
}
