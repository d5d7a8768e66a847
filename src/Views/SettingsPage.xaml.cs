/*
 * Highlights the Settings tab in the footer each time the page appears, and pushes a new
 * AccountPage when Account is tapped.
 */
namespace Obrilia.Views;

public partial class SettingsPage : ContentPage
{
    public SettingsPage()
    {
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        Footer.SetActiveTab("Settings");
    }

    private async void OnAccountClicked(object sender, EventArgs e)
    {
        await Navigation.PushAsync(new AccountPage());
    }
}
