namespace Obrilia.Views;

public partial class WelcomePage : ContentPage
{
    public WelcomePage()
    {
        InitializeComponent();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Show the welcome screen briefly, then hand the window over to the Shell (LoginPage first)
        await Task.Delay(1500);

        var window = Application.Current?.Windows.FirstOrDefault();
        if (window != null)
        {
            window.Page = new AppShell();
        }
    }
}
