/*
 * Runs an Android foreground service that keeps the app process alive with an ongoing,
 * low-importance notification. OnCreate registers the notification channel first, so
 * OnStartCommand can build the notification on it and promote the service to the foreground on
 * every start request. The service cannot be bound, and stopping it removes the notification.
 */
using Android.App;
using Android.Content;
using Android.OS;

namespace Obrilia.Platforms.Android;

/// <summary>
/// Not exported, so other apps cannot start it; data sync is the foreground type it declares.
/// </summary>
[Service(Enabled = true, Exported = false, ForegroundServiceType = global::Android.Content.PM.ForegroundService.DataSync)]
public class DeviceAgentForegroundService : Service
{
    private const string ChannelId = "obrilia_device_agent";
    private const int NotificationId = 1042;

    public override void OnCreate()
    {
        base.OnCreate();
        CreateNotificationChannel();
    }

    public override StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId)
    {
        StartForeground(NotificationId, BuildNotification());
        // Sticky asks the system to recreate the service after killing it, possibly calling this
        // again with a null intent, which the method does not read.
        return StartCommandResult.Sticky;
    }

    public override IBinder? OnBind(Intent? intent)
    {
        return null;
    }

    public override void OnDestroy()
    {
        StopForeground(true);
        base.OnDestroy();
    }

    private Notification BuildNotification()
    {
        var launchIntent = PackageManager?.GetLaunchIntentForPackage(PackageName!);
        PendingIntent? pendingIntent = null;
        if (launchIntent is not null)
        {
            launchIntent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
            // Android 12 and later require a mutability flag; UpdateCurrent refreshes any earlier
            // pending intent with request code 0.
            pendingIntent = PendingIntent.GetActivity(this, 0, launchIntent, PendingIntentFlags.Immutable | PendingIntentFlags.UpdateCurrent);
        }

        // Channels exist only on API 26 and later, so older versions use the builder without a
        // channel id.
        var builder = OperatingSystem.IsAndroidVersionAtLeast(26)
            ? new Notification.Builder(this, ChannelId)
            : new Notification.Builder(this);

        builder.SetContentTitle("Obrilia realtime active")
            .SetContentText("Listening for messages and calls in the background.")
            .SetSmallIcon(Resource.Drawable.dotnet_bot)
            .SetOngoing(true)
            .SetAutoCancel(false);

        if (pendingIntent is not null)
        {
            builder.SetContentIntent(pendingIntent);
        }

        return builder.Build()!;
    }

    private void CreateNotificationChannel()
    {
        if (!OperatingSystem.IsAndroidVersionAtLeast(26))
        {
            return;
        }

        var manager = GetSystemService(NotificationService) as NotificationManager;
        if (manager is null)
        {
            return;
        }

        var channel = new NotificationChannel(ChannelId, "Obrilia background service", NotificationImportance.Low)
        {
            Description = "Keeps Obrilia real-time connectivity active."
        };
        channel.SetShowBadge(false);

        manager.CreateNotificationChannel(channel);
    }
}
