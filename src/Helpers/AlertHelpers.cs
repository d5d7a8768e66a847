/*
 * Shows alert dialogs from any thread by running on the main thread and using the page of the
 * first application window. When no page can be found, the alert is skipped without any error.
 */
using Microsoft.Maui.Controls;

namespace Obrilia.Helpers;

public static class AlertHelpers
{
    public static Task DisplayAlertAsync(string title, string message, string cancel)
    {
        return Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
        {
            Page? page = null;

            try
            {
                // Any exception thrown during this lookup is swallowed, which leaves page null so
                // the task still completes without showing anything.
                page = Application.Current?.Windows?.FirstOrDefault()?.Page;
            }
            catch
            {
            }

            if (page is not null)
            {
                await page.DisplayAlert(title, message, cancel);
            }
        });
    }

    public static Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
    {
        return Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(async () =>
        {
            Page? page = null;

            try
            {
                page = Application.Current?.Windows?.FirstOrDefault()?.Page;
            }
            catch
            {
            }

            if (page is not null)
            {
                return await page.DisplayAlert(title, message, accept, cancel);
            }

            // With no page to show the dialog on, the two-button form returns false, the same
            // result as choosing cancel.
            return false;
        });
    }
}
