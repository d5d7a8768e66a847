/*
 * Starts and stops the app's Android foreground service, and asks the user to exempt the app from
 * battery optimization so it can keep running while minimized. StartAsync and StopAsync both
 * address the same service class through an explicit Intent and return an already completed Task.
 * EnsureBackgroundAccessAsync returns early on old Android versions or when the exemption is
 * already granted. Otherwise it can show an explanatory alert, then opens the system request
 * screen, and it swallows any exception.
 */
using Android.Content;
using Android.OS;
using Android.Net;
using Android.Provider;
using Android.Runtime;
using AndroidApp = Android.App.Application;

namespace Obrilia.Services;

public static class BackgroundExecutionService
{
    public static Task StartAsync()
    {
        var context = AndroidApp.Context;
        var intent = new Intent(context, typeof(Obrilia.Platforms.Android.DeviceAgentForegroundService));
        // From API 26, a service started while the app may be in the background must be started as
        // a foreground service, and it then has to call StartForeground promptly or Android stops
        // it.
        if (OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            context.StartForegroundService(intent);
        }
        else
        {
            context.StartService(intent);
        }

        return Task.CompletedTask;
    }

    public static Task StopAsync()
    {
        var context = AndroidApp.Context;
        var intent = new Intent(context, typeof(Obrilia.Platforms.Android.DeviceAgentForegroundService));
        context.StopService(intent);
        return Task.CompletedTask;
    }

    public static async Task EnsureBackgroundAccessAsync(Page? page = null)
    {
        try
        {
            // Battery optimization exemptions exist only from API 23, so older devices need no
            // request.
            if (!OperatingSystem.IsAndroidVersionAtLeast(23))
            {
                return;
            }

            var context = AndroidApp.Context;
            var powerManager = context.GetSystemService(Context.PowerService) as PowerManager;
            if (powerManager?.IsIgnoringBatteryOptimizations(context.PackageName) == true)
            {
                return;
            }

            if (page is not null)
            {
                await page.DisplayAlert(
                    "Allow background running",
                    "To keep messages and calls active while Obrilia is minimized, allow background activity on the next Android screen.",
                    "Continue");
            }

            var intent = new Intent(Settings.ActionRequestIgnoreBatteryOptimizations);
            intent.SetData(Android.Net.Uri.Parse($"package:{context.PackageName}"));
            // NewTask is required because the application context is not an Activity.
            intent.AddFlags(ActivityFlags.NewTask);
            context.StartActivity(intent);
        }
        catch
        {
        }
    }
}
