/*
 * Runs the page that turns on two-factor sign-in. Each time the page appears, it asks AuthService
 * for setup data, shows the temporary secret as text and the QR code as an image, and keeps the
 * Confirm button off until that call ends. Confirm sends the typed code and the stored secret back
 * to AuthService. On success the page closes; otherwise it shows an error. Cancel and Back simply
 * close the page.
 */
using Obrilia.Services;
using Obrilia.Extensions;

namespace Obrilia.Views;

public partial class TwoFactorSetupPage : ContentPage
{
    private readonly AuthService _auth;
    /// <summary>
    /// Set only by a setup reply that has a QR code; Confirm refuses to run while it is empty.
    /// </summary>
    private string? _tempSecret;

    public TwoFactorSetupPage()
    {
        InitializeComponent();
        // Falls back to a new service when the app's service container is missing or has none
        // registered.
        _auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        NavigationPage.SetHasNavigationBar(this, false);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await LoadQRCodeAsync();
    }

    private async Task LoadQRCodeAsync()
    {
        try
        {
            // Keeps Confirm off until the setup call returns, so it cannot fire before the secret
            // arrives.
            ConfirmButton.IsEnabled = false;

            var setupResult = await _auth.Get2FASetupAsync();
            if (!string.IsNullOrEmpty(setupResult.QRCodeBase64))
            {
                _tempSecret = setupResult.TempSecret;
                SecretLabel.Text = _tempSecret;

                // Load the base64-encoded QR code image
                byte[] imageData = Convert.FromBase64String(setupResult.QRCodeBase64);
                // The factory builds a new stream over the decoded bytes each time it is called.
                QRCodeImage.Source = ImageSource.FromStream(() => new MemoryStream(imageData));
            }
            else
            {
                ErrorLabel.Text = "Could not load QR code. Please try again.";
                ErrorLabel.IsVisible = true;
            }

            ConfirmButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = ex.Message;
            ErrorLabel.IsVisible = true;
            // After a failed load the button stays off, so no code can be sent without a secret.
            ConfirmButton.IsEnabled = false;
        }
    }

    private async void OnConfirmClicked(object? sender, EventArgs e)
    {
        var code = VerificationCodeEntry.Text?.Trim();

        // Only the trimmed length is checked here: " 123456 " passes as "123456".
        if (string.IsNullOrEmpty(code) || code.Length != 6)
        {
            ErrorLabel.Text = "Please enter a 6-digit code";
            ErrorLabel.IsVisible = true;
            return;
        }

        if (string.IsNullOrEmpty(_tempSecret))
        {
            ErrorLabel.Text = "Invalid setup state. Please start again.";
            ErrorLabel.IsVisible = true;
            return;
        }

        ConfirmButton.IsEnabled = false;

        try
        {
            var result = await _auth.Enable2FAAsync(code, _tempSecret);

            if (result.Success)
            {
                await this.DisplayAlertAsync("Success", "Two-factor authentication has been enabled.", "OK");
                await Navigation.PopAsync();
            }
            else
            {
                ErrorLabel.Text = result.ErrorMessage ?? "Invalid code. Please try again.";
                ErrorLabel.IsVisible = true;
                // Clears the entry so the user can type a fresh code.
                VerificationCodeEntry.Text = string.Empty;
            }
        }
        catch (Exception ex)
        {
            ErrorLabel.Text = ex.Message;
            ErrorLabel.IsVisible = true;
        }
        finally
        {
            // Runs after success, failure or exception, so the button comes back on in each case.
            ConfirmButton.IsEnabled = true;
        }
    }

    private async void OnCancelClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }

    private async void OnBackClicked(object? sender, EventArgs e)
    {
        await Navigation.PopAsync();
    }
}
