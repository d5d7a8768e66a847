using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Obrilia;

/// <summary>
/// SingleTop means a link opened while this activity is on top arrives through OnNewIntent instead
/// of starting a new activity.
/// </summary>
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
[IntentFilter(new[] { Intent.ActionView }, Categories = new[] { Intent.CategoryDefault, Intent.CategoryBrowsable }, DataScheme = "obrilia", DataHost = "app", DataPathPrefix = "/find")]
public class MainActivity : MauiAppCompatActivity
{
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SendAppLink(Intent);
    }

    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);
        SendAppLink(intent);
    }

    static void SendAppLink(Intent? intent)
    {
        var data = intent?.DataString;
        if (intent?.Action == Intent.ActionView && data is not null)
            Microsoft.Maui.Controls.Application.Current?.SendOnAppLinkRequestReceived(new Uri(data));
    }
}
