/*
 * Starts the Android app on a new empty data directory and checks that it shows WelcomePage, then
 * replaces it with AppShell on an empty login form.
 */
namespace Obrilia.Tests;

public sealed class StartTests(ServerFixture fixture) : AppTest(fixture)
{
    [Fact]
    public void Android_start_shows_welcome_then_hands_over_to_the_shell_with_login()
    {
        // A unique directory per run keeps stored login data from other tests out.
        var data = Path.Combine(Path.GetTempPath(), "obrilia-test-" + Guid.NewGuid().ToString("N"));
        Phone = new Device.Phone(data);
        Screen = Phone.Start();
        Assert.Contains("=== WelcomePage", Screen);

        var screen = WaitFor("=== LoginPage");
        Assert.Contains("EmailEntry: [] (Email)", screen);
        Assert.Contains("PasswordEntry: [] (Password)", screen);
        Phone.OnUi(() => Assert.IsType<AppShell>(Microsoft.Maui.Controls.Application.Current!.Windows[0].Page));
    }
}
