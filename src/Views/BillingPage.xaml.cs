/*
 * Shows the licenses on offer and the signed-in user's current license on a billing page. Each
 * time the page appears, LoadLicensesAsync resolves the license endpoint, fetches it through the
 * HTTP client that AuthService creates, turns the JSON array into LicenseItem objects and refills
 * the observable collection that the CollectionView is bound to. Once the list is refilled, it
 * rebuilds the current-license panel from the user that AuthService returns, and only then hides
 * the loading indicator. Load failures appear in ErrorLabel through ShowError or as a message
 * inside the panel. Tapping a purchase button pushes a LicensePurchasePage for that item.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Obrilia.Services;
using System.Text.Json;
using System.Net.Http;

namespace Obrilia.Views;

public partial class BillingPage : ContentPage
{
    /// <summary>
    /// Taken from the app's service provider when one is registered, so every request goes through
    /// the shared authenticated client.
    /// </summary>
    private readonly AuthService _auth;
    /// <summary>
    /// Created once and bound once in the constructor; later loads clear and refill this same
    /// instance, so the CollectionView binding never has to be reset.
    /// </summary>
    private ObservableCollection<LicenseItem> _licenses;

    /// <summary>
    /// One license plan as the endpoint sends it. The JsonPropertyName attributes map the
    /// snake_case keys. price and tcp_priority stay strings, so values are shown exactly as
    /// received and never parsed as numbers.
    /// </summary>
    public class LicenseItem
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public int id { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("description")]
        public string description { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("currency")]
        public string currency { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("price")]
        public string price { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("is_active")]
        public bool is_active { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("max_storage_mb")]
        public int max_storage_mb { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("max_contacts")]
        public int max_contacts { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("max_devices")]
        public int max_devices { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("dde_access")]
        public bool dde_access { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("password_dde_encrypted")]
        public bool password_dde_encrypted { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("tcp_priority")]
        public string tcp_priority { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("api_keys_limit")]
        public int api_keys_limit { get; set; }
    }

    public BillingPage()
    {
        InitializeComponent();
        // When App.Services is null or has no AuthService registered, a new instance is built
        // directly with a null argument.
        _auth = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        _licenses = new ObservableCollection<LicenseItem>();
        // Must follow InitializeComponent, because LicensesCollectionView only exists once the
        // XAML has been loaded.
        LicensesCollectionView.ItemsSource = _licenses;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Started without awaiting so the page appears at once. Because this runs on every
        // appearance, returning from the purchase page reloads both the list and the current
        // license.
        _ = LoadLicensesAsync();
    }

    /// <summary>
    /// An async void event handler, so any exception is caught here and shown as an alert rather
    /// than left unhandled.
    /// </summary>
    private async void OnPurchaseLicenseClicked(object? sender, EventArgs e)
    {
        try
        {
            // If the sender is not a Button or its CommandParameter is not a LicenseItem, the tap
            // does nothing.
            if (sender is Button button && button.CommandParameter is LicenseItem license)
            {
                await Navigation.PushAsync(new LicensePurchasePage(license));
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Error", "Failed to open purchase page: " + ex.Message, "OK");
        }
    }

    private async Task LoadLicensesAsync()
    {
        try
        {
            LoadingIndicator.IsRunning = true;
            LoadingIndicator.IsVisible = true;
            ErrorLabel.IsVisible = false;

            var endpoint = GetLicenseEndpoint();
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                ShowError("License endpoint is not configured.");
                return;
            }

            var client = _auth.CreateHttpClientWithAutoRefresh();
            // The request uses the resolved endpoint as is, with the trailing slash that
            // GetLicenseEndpoint guarantees.
            var response = await client.GetAsync(endpoint);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                // Only the status code reaches the user; the response body is not shown.
                ShowError("Failed to fetch licenses: " + response.StatusCode);
                return;
            }

            var json = await response.Content.ReadAsStringAsync();
            // A JSON literal null gives a null list, which is handled below. A top-level object or
            // malformed JSON throws instead and ends in the catch block.
            var licensesData = JsonSerializer.Deserialize<List<LicenseItem>>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Collection and control changes are posted to the main thread, because the
            // CollectionView observes _licenses and UI elements must be changed there.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                _licenses.Clear();
                if (licensesData != null)
                {
                    foreach (var license in licensesData)
                    {
                        _licenses.Add(license);
                    }
                }
                // Awaited before the indicator is hidden, so the spinner stays visible while the
                // current user is being fetched.
                await DisplayCurrentLicenseAsync();
                LoadingIndicator.IsRunning = false;
                LoadingIndicator.IsVisible = false;
            });
        }
        catch (Exception ex)
        {
            // ShowError posts its own main-thread update, which shows the message and stops the
            // indicator.
            ShowError("Error loading licenses: " + ex.Message);
            MainThread.BeginInvokeOnMainThread(() =>
            {
                LoadingIndicator.IsRunning = false;
                LoadingIndicator.IsVisible = false;
            });
        }
    }

    /// <summary>
    /// Rebuilds CurrentLicenseContent from scratch on each call by clearing it first, so repeated
    /// loads never stack duplicate labels.
    /// </summary>
    private async Task DisplayCurrentLicenseAsync()
    {
        try
        {
            var user = await _auth.GetCurrentUserAsync();
            // Covers both a missing user and a user without a license.
            if (user?.license == null)
            {
                CurrentLicenseContent.Children.Clear();
                CurrentLicenseContent.Add(new Label
                {
                    Text = "No active license. Upgrade to unlock features.",
                    TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3"),
                    FontSize = 12
                });
                return;
            }

            // Grid.Add takes the column before the row. For example, Devices at (0, 1) lands in
            // the left column of the second row, giving a two-column layout of six cells in three
            // rows.
            CurrentLicenseContent.Children.Clear();

            // License name
            CurrentLicenseContent.Add(new Label
            {
                Text = user.license.name ?? "Unknown License",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Microsoft.Maui.Graphics.Colors.White
            });

            // License details grid
            var detailsGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                },
                RowSpacing = 8,
                ColumnSpacing = 8,
                Margin = new Thickness(0, 8, 0, 0)
            };

            // Storage
            detailsGrid.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = "Storage", FontSize = 11, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3") },
                    new Label { Text = $"{user.license.max_storage_mb} MB", FontSize = 12, TextColor = Microsoft.Maui.Graphics.Colors.White, FontAttributes = FontAttributes.Bold }
                }
            }, 0, 0);

            // Contacts
            detailsGrid.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = "Contacts", FontSize = 11, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3") },
                    new Label { Text = user.license.max_contacts.ToString(), FontSize = 12, TextColor = Microsoft.Maui.Graphics.Colors.White, FontAttributes = FontAttributes.Bold }
                }
            }, 1, 0);

            // Devices
            detailsGrid.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = "Devices", FontSize = 11, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3") },
                    new Label { Text = user.license.max_devices.ToString(), FontSize = 12, TextColor = Microsoft.Maui.Graphics.Colors.White, FontAttributes = FontAttributes.Bold }
                }
            }, 0, 1);

            // API Keys
            detailsGrid.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = "API Keys", FontSize = 11, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3") },
                    new Label { Text = user.license.api_keys_limit.ToString(), FontSize = 12, TextColor = Microsoft.Maui.Graphics.Colors.White, FontAttributes = FontAttributes.Bold }
                }
            }, 1, 1);

            // DDE Access
            detailsGrid.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = "DDE Access", FontSize = 11, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3") },
                    new Label { Text = user.license.dde_access ? "Yes" : "No", FontSize = 12, TextColor = Microsoft.Maui.Graphics.Colors.White, FontAttributes = FontAttributes.Bold }
                }
            }, 0, 2);

            // Encrypted
            detailsGrid.Add(new VerticalStackLayout
            {
                Spacing = 2,
                Children =
                {
                    new Label { Text = "Encrypted", FontSize = 11, TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#B3B3B3") },
                    new Label { Text = user.license.password_dde_encrypted ? "Yes" : "No", FontSize = 12, TextColor = Microsoft.Maui.Graphics.Colors.White, FontAttributes = FontAttributes.Bold }
                }
            }, 1, 2);

            // The grid is added only after all six cells are filled. If an exception is thrown
            // partway through, the catch block clears whatever was already added.
            CurrentLicenseContent.Add(detailsGrid);

            // Price Display
            if (!string.IsNullOrEmpty(user.license.currency) && !string.IsNullOrEmpty(user.license.price))
            {
                // Shown only when both currency and price are non-empty; for example, currency
                // "EUR" and price "9.99" give "Price: EUR 9.99".
                CurrentLicenseContent.Add(new Label
                {
                    Text = $"Price: {user.license.currency} {user.license.price}",
                    FontSize = 12,
                    TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#00D4FF"),
                    FontAttributes = FontAttributes.Bold,
                    Margin = new Thickness(0, 8, 0, 0)
                });
            }
        }
        catch (Exception ex)
        {
            // Replaces any half-built content with a single error label.
            CurrentLicenseContent.Children.Clear();
            CurrentLicenseContent.Add(new Label
            {
                Text = "Error loading license info: " + ex.Message,
                TextColor = Microsoft.Maui.Graphics.Color.FromArgb("#FF6B6B"),
                FontSize = 11
            });
        }
    }

    /// <summary>
    /// Safe to call from any thread because the update is posted to the main thread. It both shows
    /// the message and stops the loading indicator, so callers can return straight after it.
    /// </summary>
    private void ShowError(string message)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ErrorLabel.Text = message;
            ErrorLabel.IsVisible = true;
            LoadingIndicator.IsRunning = false;
            LoadingIndicator.IsVisible = false;
        });
    }

    /// <summary>
    /// Reads the "LicenseEndpoint" application resource and makes sure it ends with a slash; for
    /// example, "v1/licenses" becomes "v1/licenses/".
    /// </summary>
    private static string GetLicenseEndpoint()
    {
        try
        {
            if (Microsoft.Maui.Controls.Application.Current?.Resources?.TryGetValue("LicenseEndpoint", out var value) == true)
            {
                if (value is string endpoint && !string.IsNullOrWhiteSpace(endpoint))
                {
                    return endpoint.EndsWith('/') ? endpoint : endpoint + "/";
                }
            }
        }
        catch
        {
        }

        // Used when there is no application, the resource is missing, it is not a non-blank
        // string, or the lookup threw, since the empty catch swallows any exception.
        return "https://api.licensing.example/licenses/";
    }
}
