using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;

namespace Obrilia.Services;

/// <summary>
/// Permission is reported as granted unless Android explicitly refuses it. Unsupported platforms
/// and errors never block the caller.
/// </summary>
public static class NotificationsService
{
    public static async Task<bool> HasPermissionAsync()
    {
        try
        {
            // Only Android has a PostNotifications check here; every other platform returns true.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                var status = await Permissions.CheckStatusAsync<Permissions.PostNotifications>();
                return status == PermissionStatus.Granted;
            }

            // iOS/Mac Catalyst: notifications permission is requested by the OS during
            // notification registration (UNUserNotificationCenter). There is no separate
            // `PostNotifications`-style permission handler for Microsoft.Maui.ApplicationModel.Permissions.
            return true;
        }
        catch
        {
            // If the platform doesn't support the permission handler, don't block.
            return true;
        }
    }

    public static async Task<bool> RequestPermissionAsync()
    {
        try
        {
            var platform = DeviceInfo.Platform;
            if (platform == DevicePlatform.iOS)
            {
                // OS-level permission is triggered when registering for notifications.
                return true;
            }

            if (platform == DevicePlatform.Android)
            {
                // Checking first avoids showing a prompt when permission is already granted.
                if (await HasPermissionAsync())
                    return true;

                var result = await Permissions.RequestAsync<Permissions.PostNotifications>();
                return result == PermissionStatus.Granted;
            }

            // Other platforms don't require an in-app prompt.
            return true;
        }
        catch
        {
            return true;
        }
    }
}
