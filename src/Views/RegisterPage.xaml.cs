/*
 * Collects sign-up details from the page's entry fields, validates them, and submits them as one
 * anonymous object through the AuthService held in _auth. OnRegisterClicked, which the password
 * entry's completion also calls, disables the inputs and shows a spinner while the call runs, then
 * restores them in finally whatever the outcome. OnAppearing focuses the username field and
 * attaches the show/hide handlers for both password entries. On success the page pops itself off
 * the navigation stack.
 */
using Obrilia.Extensions;
using Obrilia.Services;

namespace Obrilia.Views;

public partial class RegisterPage : ContentPage
{
    private readonly AuthService _auth;

    public RegisterPage()
    {
        InitializeComponent();
        _auth = new AuthService(null!);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        
        UsernameEntry.Focus(); // autofocus username
        
        // Wire up password toggles
        if (PasswordToggleButton1 != null)
        {
            // Detaching before attaching keeps a single handler even though OnAppearing runs on
            // every return to this page; otherwise each visit would add another and one click
            // would toggle twice.
            PasswordToggleButton1.Clicked -= OnTogglePasswordClicked1;
            PasswordToggleButton1.Clicked += OnTogglePasswordClicked1;
        }

        if (PasswordToggleButton2 != null)
        {
            PasswordToggleButton2.Clicked -= OnTogglePasswordClicked2;
            PasswordToggleButton2.Clicked += OnTogglePasswordClicked2;
        }
    }

    private async void OnRegisterClicked(object sender, EventArgs e)
{
    var username = UsernameEntry.Text?.Trim() ?? "";
    var email = EmailEntry.Text?.Trim() ?? "";

    var firstName = FirstNameEntry.Text?.Trim() ?? "";
    var forenames = ForenamesEntry.Text?.Trim() ?? "";
    var lastName  = LastNameEntry.Text?.Trim() ?? "";
    
    var password = PasswordEntry1.Text ?? "";
    var confirm  = PasswordEntry2.Text ?? "";

    // Only username, email and password are checked for emptiness, so the name fields may be
    // submitted as empty strings.
    if (string.IsNullOrEmpty(username) ||
        string.IsNullOrEmpty(email) ||
        string.IsNullOrEmpty(password))
    {
        ErrorLabel.Text = "All fields are required.";
        ErrorLabel.IsVisible = true;
        return;
    }

    // Passwords are not trimmed, so surrounding spaces count in this exact comparison.
    if (password != confirm)
    {
        ErrorLabel.Text = "Passwords do not match.";
        ErrorLabel.IsVisible = true;
        return;
    }

    try
    {
        ErrorLabel.IsVisible = false;
        UsernameEntry.IsEnabled = false;
        EmailEntry.IsEnabled = false;
        FirstNameEntry.IsEnabled = false;
        ForenamesEntry.IsEnabled = false;
        LastNameEntry.IsEnabled = false;
        PasswordEntry1.IsEnabled = false;
        PasswordEntry2.IsEnabled = false;
        RegisterButton.IsEnabled = false;
        LoadingIndicator.IsRunning = true;
        LoadingIndicator.IsVisible = true;
        
        // Format DOB for API 
        var dob = DOBPicker?.Date ?? DateTime.UtcNow;
        // If the picker is absent, today's UTC date is used; a date of 5 March 1990 becomes
        // "1990-03-05".
        string dobString = dob.ToString("yyyy-MM-dd");

        var payload = new
        {
            Username = username,
            Email = email,
            Firstname = firstName,
            Forenames = forenames,
            Lastname = lastName,
            Password = password,
            ConfirmPassword = confirm,
            DOB = dobString,
            Marketing = MarketingCheckBox?.IsChecked ?? false
        };

        bool ok = await _auth.RegisterAsync(payload);
        if (ok)
        {
            await this.DisplayAlertAsync("Success", "Registration successful. Please comfirm your email.", "OK");
            await Navigation.PopAsync(); 
        }
        else
        {
            await this.DisplayAlertAsync("Registration failed", "Please check your details and try again.", "OK");
        }
    }
    catch (Exception ex)
    {
        ErrorLabel.Text = $"Error: {ex.Message}";
        ErrorLabel.IsVisible = true;
    }
    finally
    {
        // Runs after success, failure or an exception, so the form is usable again even when
        // validation on the server fails.
        LoadingIndicator.IsRunning = false;
        LoadingIndicator.IsVisible = false;
        UsernameEntry.IsEnabled = true;
        EmailEntry.IsEnabled = true;
        FirstNameEntry.IsEnabled = true;
        ForenamesEntry.IsEnabled = true;
        LastNameEntry.IsEnabled = true;
        PasswordEntry1.IsEnabled = true;
        PasswordEntry2.IsEnabled = true;
        RegisterButton.IsEnabled = true;
    }
}

    private void OnTogglePasswordClicked1(object sender, EventArgs e)
    {
        // Button text names the next action: while masked it reads "Show", once revealed "Hide".
        PasswordEntry1.IsPassword = !PasswordEntry1.IsPassword;
        if (sender is Button btn)
            btn.Text = PasswordEntry1.IsPassword ? "Show" : "Hide";
    }
    
    private void OnTogglePasswordClicked2(object sender, EventArgs e)
    {
        PasswordEntry2.IsPassword = !PasswordEntry2.IsPassword;
        if (sender is Button btn)
            btn.Text = PasswordEntry2.IsPassword ? "Show" : "Hide";
    }

    /// <summary>
    /// Enter in the password field follows the same path as the button; the sender argument is not
    /// read by the handler.
    /// </summary>
    private void OnPasswordCompleted(object? sender, EventArgs e) =>
    OnRegisterClicked(RegisterButton, EventArgs.Empty);

    private async void OnLoginTapped(object sender, TappedEventArgs e)
    {
        await Navigation.PushAsync(new LoginPage());
    }
}
