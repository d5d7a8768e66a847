/*
 * Code-behind for a login screen that checks the email and password fields, calls
 * AuthService.LoginAsync and routes on its result. A plain failure shows an alert, a two-factor
 * result opens TwoFactorVerificationPage, and a success opens LoadingPage only after
 * GetTokenStatusAsync reports both tokens stored. Inputs are locked and the spinner shown for the
 * whole attempt, then restored in finally. A Show/Hide button toggles password masking.
 */
using Obrilia.Services;
using Obrilia.Extensions;
using System;

namespace Obrilia.Views;

public partial class LoginPage : ContentPage
{
    private readonly AuthService _auth;

    public LoginPage()
    {
        InitializeComponent();
        _auth = new AuthService(null);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        EmailEntry.Focus();
        // Wire up the toggle button here, since the XAML does not connect its Clicked event
        if (this.PasswordToggleButton != null)
        {
            // Removing before adding keeps exactly one handler when the page appears again; two
            // handlers would flip IsPassword twice per click and cancel out.
            this.PasswordToggleButton.Clicked -= OnTogglePasswordClicked;
            this.PasswordToggleButton.Clicked += OnTogglePasswordClicked;
        }
    }

    /// <summary>
    /// Pressing Enter in the password field takes the same path as tapping the login button.
    /// </summary>
    private void OnPasswordCompleted(object sender, EventArgs e) => OnLoginClicked(LoginButton, EventArgs.Empty);

    private async void OnLoginClicked(object sender, EventArgs e)
    {
        // Only the email is trimmed, so an all-space email counts as empty, while spaces in the
        // password are kept.
        var email = EmailEntry.Text?.Trim() ?? "";
        var password = PasswordEntry.Text ?? "";

        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ErrorLabel.Text = "Email and password required.";
            ErrorLabel.IsVisible = true;
            return;
        }

        try
        {
            ErrorLabel.IsVisible = false;
            // Disable inputs during login to prevent duplicate taps
            EmailEntry.IsEnabled = false;
            PasswordEntry.IsEnabled = false;
            LoginButton.IsEnabled = false;
            // Show native activity indicator for smoother UI
            LoadingIndicator.IsRunning = true;
            LoadingIndicator.IsVisible = true;

            var (success, message, requiresTwoFactor, userId) = await _auth.LoginAsync(email, password);

            // A failed result that still asks for two-factor falls through to the next check
            // instead of alerting.
            if (!success && !requiresTwoFactor)
            {
                // Show server/validation message when login failed
                await this.DisplayAlertAsync("Login failed", message, "OK");
                return;
            }

            // If two-factor is requested but userId is 0 or less, control falls through to the
            // token check below.
            if (requiresTwoFactor && userId > 0)
            {
                await Navigation.PushAsync(new TwoFactorVerificationPage(userId));
                return;
            }

            // Double-check tokens persisted; if not, show explicit error instead of Loading
            var persisted = await _auth.GetTokenStatusAsync();
            if (!persisted.hasAccessToken || !persisted.hasRefreshToken)
            {
                await this.DisplayAlertAsync("Login failed", "Tokens were not persisted (SecureStorage). Retry on a real device or check platform settings.", "OK");
                return;
            }

            await Navigation.PushAsync(new LoadingPage());
        }
        catch (Exception ex)
        {
            // Exceptions appear in the inline label rather than an alert.
            ErrorLabel.Text = $"Error: {ex.Message}";
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            // Hide native indicator and re-enable inputs
            LoadingIndicator.IsRunning = false;
            // This also runs after every early return and after a page is pushed.
            LoadingIndicator.IsVisible = false;
            EmailEntry.IsEnabled = true;
            PasswordEntry.IsEnabled = true;
            LoginButton.IsEnabled = true;
        }
    }

    public void OnTogglePasswordClicked(object sender, EventArgs e)
    {
        try
        {
            // Toggle password visibility
            PasswordEntry.IsPassword = !PasswordEntry.IsPassword;

            // Update button text
            if (sender is Button btn)
            {
                // The text names the next action: "Show" while masked, "Hide" while visible.
                btn.Text = PasswordEntry.IsPassword ? "Show" : "Hide";
            }
        }
        catch
        {
            // Fail silently if anything unexpected happens
        }
    }

    public void OnTogglePasswordVisibility(object sender, EventArgs e) => OnTogglePasswordClicked(sender, e);

    private async void OnRegisterTapped(object sender, Microsoft.Maui.Controls.TappedEventArgs e)
    {
        await Navigation.PushAsync(new RegisterPage());
    }
}
