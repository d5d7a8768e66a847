// Stands in for Essentials' app model: Permissions (remembered in the data folder), Launcher, Browser; and Devices: DeviceInfo (Android, Phone).
using Microsoft.Maui.Stubs;

namespace Microsoft.Maui.ApplicationModel
{
    /// <summary>
    /// Only three states: MAUI's Disabled, Restricted and Limited values are absent here.
    /// </summary>
    public enum PermissionStatus { Unknown = 0, Denied = 1, Granted = 3 }

    public static class Permissions
    {
        static readonly Storage.JsonStore Grants = new("permissions.json");

        /// <summary>Denied until requested; a request is granted, shown on the device and remembered.</summary>
        public abstract class BasePermission
        {
            public virtual Task<PermissionStatus> CheckStatusAsync()
                => Task.FromResult(Grants.Get(GetType().Name) == "granted" ? PermissionStatus.Granted : PermissionStatus.Denied);

            /// <summary>
            /// Grants at once with no prompt, unlike Android, where the user may refuse.
            /// </summary>
            public virtual Task<PermissionStatus> RequestAsync()
            {
                Grants.Set(GetType().Name, "granted");
                DeviceHost.Show($"permission asked: {GetType().Name} (granted)");
                return Task.FromResult(PermissionStatus.Granted);
            }
        }

        public class PostNotifications : BasePermission { }
        public class Microphone : BasePermission { }

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().CheckStatusAsync();
        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() => new TPermission().RequestAsync();
    }

    public class OpenFileRequest
    {
        public string? Title { get; set; }
        public Storage.ReadOnlyFile? File { get; set; }
    }

    public static class Launcher
    {
        /// <summary>
        /// Opens nothing and always reports true, while MAUI hands the file to another app.
        /// </summary>
        public static Task<bool> OpenAsync(OpenFileRequest request)
        {
            DeviceHost.Show($"file opened: {request.File?.FullPath}");
            return Task.FromResult(true);
        }
    }

    public enum BrowserLaunchMode { SystemPreferred = 0, External = 1 }

    public interface IBrowser
    {
        Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode);
    }

    public static class Browser
    {
        public static IBrowser Default { get; } = new DeviceBrowser();

        sealed class DeviceBrowser : IBrowser
        {
            /// <summary>
            /// Only shows the address and reports true, while MAUI opens it in a browser.
            /// </summary>
            public Task<bool> OpenAsync(Uri uri, BrowserLaunchMode launchMode)
            {
                DeviceHost.Show($"opened: {uri.OriginalString}");
                return Task.FromResult(true);
            }
        }
    }
}

namespace Microsoft.Maui.Devices
{
    public readonly record struct DevicePlatform(string Name)
    {
        public static DevicePlatform Android { get; } = new(nameof(Android));
        public static DevicePlatform iOS { get; } = new(nameof(iOS));
        public static DevicePlatform MacCatalyst { get; } = new(nameof(MacCatalyst));
        public static DevicePlatform WinUI { get; } = new(nameof(WinUI));
        public override string ToString() => Name;
    }

    public readonly record struct DeviceIdiom(string Name)
    {
        public static DeviceIdiom Phone { get; } = new(nameof(Phone));
        public static DeviceIdiom Tablet { get; } = new(nameof(Tablet));
        public static DeviceIdiom Desktop { get; } = new(nameof(Desktop));
        public override string ToString() => Name;
    }

    public interface IDeviceInfo
    {
        string Model { get; }
        string Manufacturer { get; }
        string Name { get; }
        DevicePlatform Platform { get; }
        DeviceIdiom Idiom { get; }
    }

    /// <summary>This device: an Android phone.</summary>
    public static class DeviceInfo
    {
        public static IDeviceInfo Current { get; } = new AndroidPhone();
        public static DevicePlatform Platform => Current.Platform;
        public static DeviceIdiom Idiom => Current.Idiom;

        /// <summary>
        /// Fixed values, unlike MAUI, which reads them from the device.
        /// </summary>
        sealed class AndroidPhone : IDeviceInfo
        {
            public string Model => "Stand-in Phone";
            public string Manufacturer => "Obrilia";
            public string Name => "Obrilia stand-in Android";
            public DevicePlatform Platform => DevicePlatform.Android;
            public DeviceIdiom Idiom => DeviceIdiom.Phone;
        }
    }
}
