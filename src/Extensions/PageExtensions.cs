/*
 * Extension methods that show alert dialogs on a page from any thread by running the call on the
 * main UI thread, and that skip the dialog when the page is null.
 */
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace Obrilia.Extensions
{
    public static class PageExtensions
    {
        public static Task DisplayAlertAsync(this Page page, string title, string message, string cancel)
        {
            if (page is null)
            {
                return Task.CompletedTask;
            }

            return MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, cancel));
        }

        public static Task<bool> DisplayAlertAsync(this Page page, string title, string message, string accept, string cancel)
        {
            if (page is null)
            {
                // With no page there is no answer to read, so the prompt counts as declined.
                return Task.FromResult(false);
            }

            return MainThread.InvokeOnMainThreadAsync(() => page.DisplayAlert(title, message, accept, cancel));
        }
    }
}
