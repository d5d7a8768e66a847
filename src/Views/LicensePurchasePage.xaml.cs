/*
 * Shows a chosen license's details and submits a purchase of it by card or PayPal. The constructor
 * gets an AuthService and the license, then fills the labels, and the two checkboxes toggle the
 * card fields. On purchase, card input goes through ValidateCardDetails, then ProcessPaymentAsync
 * posts a PaymentRequest as JSON to the address from GetLicenseEndpoint. That request uses the
 * auth service's HTTP client. If PayPal succeeds, the first URL in the reply opens in the browser;
 * if a card payment succeeds, an alert shows and the page is popped, and every error message goes
 * through ShowError.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Obrilia.Services;
using static Obrilia.Views.BillingPage;

namespace Obrilia.Views;

public partial class LicensePurchasePage : ContentPage
{
    /// <summary>
    /// Request body sent to the license endpoint; the JsonPropertyName attributes fix the
    /// snake_case wire names, and the card fields stay null when PayPal is chosen.
    /// </summary>
    public class PaymentRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("license_id")]
        public int license_id { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("payment_method")]
        public string? payment_method { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("card_type")]
        public string? card_type { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("card_number")]
        public string? card_number { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("expire_month")]
        public string? expire_month { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("expire_year")]
        public string? expire_year { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("cvv")]
        public string? cvv { get; set; }
    }

    /// <summary>
    /// Taken from App.Services when it has an AuthService registered, otherwise created on the spot
    /// with a null argument.
    /// </summary>
    private readonly AuthService _auth;
    private LicenseItem? _selectedLicense;

    public LicensePurchasePage(LicenseItem license)
    {
        InitializeComponent();
        
        var svc = App.Services?.GetService<AuthService>() ?? new AuthService(null);
        _auth = svc;
        _selectedLicense = license;
        
        DisplayLicenseDetails();
    }

    /// <summary>
    /// Display license details in the UI
    /// </summary>
    private void DisplayLicenseDetails()
    {
        if (_selectedLicense == null)
            return;

        LicenseNameLabel.Text = _selectedLicense.name ?? "Unknown License";
        // Currency comes before the amount, so a currency "EUR" and price 9.99 show as "EUR 9.99".
        PriceLabel.Text = $"{_selectedLicense.currency} {_selectedLicense.price}";
        StorageLabel.Text = $"{_selectedLicense.max_storage_mb} MB";
        ContactsLabel.Text = _selectedLicense.max_contacts.ToString();
    }

    /// <summary>
    /// Handle payment method checkbox changes
    /// </summary>
    private void OnPaymentMethodChanged(object sender, CheckedChangedEventArgs e)
    {
        // Only a box becoming checked acts here. Setting the other box to false raises this
        // handler again with e.Value false, and that call does nothing.
        if (sender == PayPalCheckBox && e.Value)
        {
            CardCheckBox.IsChecked = false;
            CardDetailsContainer.IsVisible = false;
        }
        else if (sender == CardCheckBox && e.Value)
        {
            PayPalCheckBox.IsChecked = false;
            CardDetailsContainer.IsVisible = true;
        }
    }

    /// <summary>
    /// Handle purchase button click
    /// </summary>
    private async void OnPurchaseClicked(object sender, EventArgs e)
    {
        if (_selectedLicense == null)
        {
            ShowError("License not selected.");
            return;
        }

        // Any state other than the PayPal box being checked is sent as "card".
        var paymentMethod = PayPalCheckBox.IsChecked ? "paypal" : "card";

        if (paymentMethod == "card")
        {
            if (!ValidateCardDetails())
                return;
        }

        await ProcessPaymentAsync(paymentMethod);
    }

    /// <summary>
    /// Validate card details
    /// </summary>
    private bool ValidateCardDetails()
    {
        // The card fields are checked only while the card box is ticked; otherwise validation
        // passes at once.
        if (!CardCheckBox.IsChecked)
            return true;

        var cardNumber = CardNumberEntry.Text?.Trim() ?? string.Empty;
        var expireMonth = ExpireMonthEntry.Text?.Trim() ?? string.Empty;
        var expireYear = ExpireYearEntry.Text?.Trim() ?? string.Empty;
        var cvv = CVVEntry.Text?.Trim() ?? string.Empty;
        var cardType = CardTypePickerControl.SelectedItem as string;

        // Only length is tested: a 12-character entry fails and a 13-character one passes.
        if (string.IsNullOrEmpty(cardNumber) || cardNumber.Length < 13)
        {
            ShowError("Invalid card number (minimum 13 digits).");
            return false;
        }

        // Leading zeros are accepted, so "07" parses to 7 and passes, while "13" or "0" fail.
        if (string.IsNullOrEmpty(expireMonth) || !int.TryParse(expireMonth, out var month) || month < 1 || month > 12)
        {
            ShowError("Invalid expiration month (01-12).");
            return false;
        }

        // Only the year is compared with the current local year, and it must be written in full: a
        // two-digit "27" is below the current year and is rejected.
        if (string.IsNullOrEmpty(expireYear) || !int.TryParse(expireYear, out var year) || year < System.DateTime.Now.Year)
        {
            ShowError("Invalid expiration year.");
            return false;
        }

        // Length is checked on the trimmed text before parsing, so "0123" passes (four characters
        // that parse as 123) and "12a" fails the parse.
        if (string.IsNullOrEmpty(cvv) || cvv.Length < 3 || cvv.Length > 4 || !int.TryParse(cvv, out _))
        {
            ShowError("Invalid CVV (3-4 digits).");
            return false;
        }

        if (string.IsNullOrEmpty(cardType))
        {
            ShowError("Please select a card type.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Process payment
    /// </summary>
    private async Task ProcessPaymentAsync(string paymentMethod)
    {
        try
        {
            // The busy state is set before the first await so the button stays disabled for the
            // whole request; the finally block undoes it on every path.
            LoadingIndicator.IsRunning = true;
            LoadingIndicator.IsVisible = true;
            PurchaseButton.IsEnabled = false;
            ErrorLabel.IsVisible = false;

            var baseLicenseEndpoint = GetLicenseEndpoint();
            var http = _auth.CreateHttpClientWithAutoRefresh();
            var paymentRequest = new PaymentRequest
            {
                license_id = _selectedLicense!.id,
                payment_method = paymentMethod
            };

            if (paymentMethod == "card")
            {
                paymentRequest.card_type = CardTypePickerControl.SelectedItem as string;
                paymentRequest.card_number = CardNumberEntry.Text?.Trim();
                paymentRequest.expire_month = ExpireMonthEntry.Text?.Trim();
                paymentRequest.expire_year = ExpireYearEntry.Text?.Trim();
                paymentRequest.cvv = CVVEntry.Text?.Trim();
            }

            // GetLicenseEndpoint always returns an address ending in '/', and the license id
            // travels in the body, not the path.
            var response = await http.PostAsJsonAsync($"{baseLicenseEndpoint}", paymentRequest);

            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // For PayPal, extract the approval_url from response and open in browser
                if (paymentMethod == "paypal")
                {
                    // Take the first URL found in the response text
                    if (responseContent.Contains("http"))
                    {
                        // The scan takes the text from the first "http" up to the next double
                        // quote. For a reply such as {"approval_url":"<url>"}, that yields <url>
                        // without the closing quote.
                        int startUrlIndex = responseContent.IndexOf("http");
                        int endUrlIndex = responseContent.IndexOf("\"", startUrlIndex);
                        // Without a quote after the start, the URL ends at the next '}' instead;
                        // if neither is found, endUrlIndex stays -1 and the check below sends
                        // control to the error message.
                        if (endUrlIndex == -1)
                            endUrlIndex = responseContent.IndexOf("}", startUrlIndex);

                        if (startUrlIndex >= 0 && endUrlIndex > startUrlIndex)
                        {
                            var approvalUrl = responseContent.Substring(startUrlIndex, endUrlIndex - startUrlIndex);
                            await OpenPayPalAsync(approvalUrl);
                            // Returning here skips the card success alert; the finally block still
                            // re-enables the button.
                            return;
                        }
                    }
                    
                    ShowError("Failed to get PayPal approval URL.");
                    return;
                }

                // For card payment
                await DisplayAlert("Success", "Payment processed successfully!", "OK");
                // Popping waits until the user dismisses the success alert.
                await Navigation.PopAsync();
            }
            else
            {
                // Only the status code is shown; the response body read above is not used on
                // failure.
                ShowError($"Payment failed: {response.StatusCode}");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Error processing payment: {ex.Message}");
        }
        finally
        {
            // Queued on the main thread so the controls are restored even if this continuation
            // resumed elsewhere.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                LoadingIndicator.IsRunning = false;
                LoadingIndicator.IsVisible = false;
                PurchaseButton.IsEnabled = true;
            });
        }
    }

    /// <summary>
    /// Open PayPal approval URL in browser
    /// </summary>
    private async Task OpenPayPalAsync(string approvalUrl)
    {
        try
        {
            // Only an absolute URI is opened; text that does not parse as one shows an error
            // instead.
            if (Uri.TryCreate(approvalUrl, UriKind.Absolute, out var uri))
            {
                await Microsoft.Maui.ApplicationModel.Browser.Default.OpenAsync(uri, Microsoft.Maui.ApplicationModel.BrowserLaunchMode.SystemPreferred);
            }
            else
            {
                ShowError("Invalid PayPal approval URL.");
            }
        }
        catch (Exception ex)
        {
            ShowError($"Failed to open PayPal: {ex.Message}");
        }
    }

    /// <summary>
    /// Show error message
    /// </summary>
    private void ShowError(string message)
    {
        // Updates are posted to the main thread, so callers on any thread can report errors.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            ErrorLabel.Text = message;
            ErrorLabel.IsVisible = true;
        });
    }

    private static string GetLicenseEndpoint()
    {
        try
        {
            // A non-blank string resource named LicenseEndpoint wins. A trailing slash is added
            // when missing, so "api/licenses" becomes "api/licenses/".
            if (Application.Current?.Resources?.TryGetValue("LicenseEndpoint", out var v) == true && v is string s && !string.IsNullOrWhiteSpace(s))
            {
                return s.EndsWith('/') ? s : s + "/";
            }
        }
        catch { }
        // This default is returned when the resource is absent, blank or not a string, or when the
        // lookup throws.
        return "https://api.example/licenses/";
    }
}
