// Stands in for the Android SDK members the app's Android files call: Context, Application, Activity, Service, Intent, notifications, PowerManager, Settings, attributes.
using Microsoft.Maui.Stubs;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0 }
}

namespace Android.OS
{
    public class Bundle { }

    public interface IBinder { }

    public class PowerManager
    {
        /// <summary>False until the battery-optimisation screen has been opened once on this device's data folder.</summary>
        public bool IsIgnoringBatteryOptimizations(string? packageName) => File.Exists(MarkerPath);

        internal static string MarkerPath => Path.Combine(DeviceHost.DataDirectory, "battery-optimization-ignored");
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly System.Uri? _uri;
        readonly string _text;
        Uri(string text) { _text = text; System.Uri.TryCreate(text, UriKind.Absolute, out _uri); }
        public static Uri? Parse(string? uriString) => uriString == null ? null : new Uri(uriString);
        public string? Scheme => _uri?.Scheme;
        public string? Host => _uri?.Host;
        public string? Path => _uri?.AbsolutePath;
        public override string ToString() => _text;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public const string ActionRequestIgnoreBatteryOptimizations = "android.settings.REQUEST_IGNORE_BATTERY_OPTIMIZATIONS";
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Multiple = 0, SingleTop = 1 }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    [Flags]
    public enum ForegroundService { DataSync = 1 }

    public class PackageManager
    {
        /// <summary>
        /// Always returns a new MAIN intent whatever package is named; Android returns null for a
        /// package with no launchable activity.
        /// </summary>
        public Android.Content.Intent? GetLaunchIntentForPackage(string packageName) => new(Android.Content.Intent.ActionMain);
    }
}

namespace Android.Content
{
    using Android.App;
    using Android.Content.PM;
    using Android.OS;

    [Flags]
    public enum ActivityFlags { ClearTop = 0x4000000, NewTask = 0x10000000, SingleTop = 0x20000000 }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent(string? action) => Action = action;
        public Intent(Context packageContext, Type type) => Component = type;

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; set; }
        public string? DataString => Data?.ToString();
        public ActivityFlags Flags { get; set; }
        internal Type? Component { get; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetData(Android.Net.Uri? data) { Data = data; return this; }
    }

    public abstract class Context
    {
        public const string NotificationService = "notification";
        public const string PowerService = "power";

        public string? PackageName => "com.obrilia.app";
        public PackageManager? PackageManager { get; } = new();

        /// <summary>
        /// Only notification and power are known here; Android also serves many other names, for
        /// which this stub returns null.
        /// </summary>
        public object? GetSystemService(string name) => name switch
        {
            NotificationService => new NotificationManager(),
            PowerService => new PowerManager(),
            _ => null,
        };

        /// <summary>Shown on the device as "activity: ACTION DATA"; the battery-optimisation screen is remembered in the data folder.</summary>
        public void StartActivity(Intent? intent)
        {
            if (intent == null) return;
            if (intent.Action == Android.Provider.Settings.ActionRequestIgnoreBatteryOptimizations)
            {
                Directory.CreateDirectory(DeviceHost.DataDirectory);
                File.WriteAllText(PowerManager.MarkerPath, intent.DataString);
            }
            DeviceHost.Show($"activity: {intent.Action} {intent.DataString}".TrimEnd());
        }

        public void StartService(Intent? service) => Service.Start(service);
        /// <summary>
        /// Behaves like StartService here; Android also requires the started service to call
        /// StartForeground soon after, or it stops the app.
        /// </summary>
        public void StartForegroundService(Intent? service) => Service.Start(service);
        public bool StopService(Intent? service) => Service.Stop(service?.Component);
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.Content.PM;
    using Android.OS;
    using Android.Runtime;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string? Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public ForegroundService ForegroundServiceType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute(string[] actions) : Attribute
    {
        public string[] Actions { get; } = actions;
        public string[]? Categories { get; set; }
        public string? DataScheme { get; set; }
        public string? DataHost { get; set; }
        public string? DataPathPrefix { get; set; }

        internal bool Matches(Intent intent)
            => Actions.Contains(intent.Action)
               && (DataScheme == null || string.Equals(intent.Data?.Scheme, DataScheme, StringComparison.OrdinalIgnoreCase))
               && (DataHost == null || string.Equals(intent.Data?.Host, DataHost, StringComparison.OrdinalIgnoreCase))
               && (DataPathPrefix == null || (intent.Data?.Path ?? "").StartsWith(DataPathPrefix, StringComparison.Ordinal));
    }

    public class Application : Context
    {
        protected Application(IntPtr javaReference, JniHandleOwnership transfer) { }
        public static Context Context { get; internal set; } = null!;
        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        public Intent? Intent { get; set; }
        protected virtual void OnCreate(Bundle? savedInstanceState) { }
        protected virtual void OnNewIntent(Intent? intent) { }
        protected virtual void OnResume() { }

        internal void PerformCreate() => OnCreate(null);
        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);
        internal void PerformResume() => OnResume();
    }

    public enum StartCommandResult { Sticky = 1, NotSticky = 2 }

    [Flags]
    public enum StartCommandFlags { Redelivery = 1, Retry = 2 }

    /// <summary>Started as on Android: created once (OnCreate), then OnStartCommand per start; stopping runs OnDestroy.</summary>
    public abstract class Service : Context
    {
        static readonly Dictionary<Type, Service> Running = new();
        int _startId;
        readonly List<int> _notifications = new();

        public virtual void OnCreate() { }
        public virtual StartCommandResult OnStartCommand(Intent? intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;
        public abstract IBinder? OnBind(Intent? intent);
        public virtual void OnDestroy() { }

        /// <summary>Shows "notification: TITLE - TEXT" and keeps it in DeviceHost.Notifications.</summary>
        public void StartForeground(int id, Notification notification)
        {
            _notifications.Add(id);
            DeviceHost.Notify(id, notification.Text);
        }

        /// <summary>
        /// With false nothing happens here; on Android the service still leaves the foreground
        /// state and only its notification stays.
        /// </summary>
        public void StopForeground(bool removeNotification)
        {
            if (!removeNotification) return;
            foreach (var id in _notifications) DeviceHost.Cancel(id);
            _notifications.Clear();
        }

        internal static void Start(Intent? intent)
        {
            if (intent?.Component is not { } type) return;
            Service? service;
            bool created;
            lock (Running)
                if (created = !Running.TryGetValue(type, out service))
                    Running[type] = service = (Service)Activator.CreateInstance(type)!;
            if (created)
            {
                DeviceHost.Show($"service started: {type.Name}");
                service!.OnCreate();
            }
            service!.OnStartCommand(intent, 0, ++service._startId);
        }

        internal static bool Stop(Type? type)
        {
            Service? service;
            lock (Running)
                if (type == null || !Running.Remove(type, out service)) return false;
            service.OnDestroy();
            return true;
        }

        internal static void StopAll()
        {
            List<Type> types;
            lock (Running) types = Running.Keys.ToList();
            foreach (var t in types) Stop(t);
        }
    }

    public class PendingIntent
    {
        /// <summary>
        /// Ignores all its arguments and returns an empty object; on Android the result launches
        /// the given intent when the notification is tapped.
        /// </summary>
        public static PendingIntent? GetActivity(Context? context, int requestCode, Intent? intent, PendingIntentFlags flags) => new();
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000 }

    public enum NotificationImportance { Low = 2, Default = 3, High = 4 }

    public class NotificationChannel(string id, string? name, NotificationImportance importance)
    {
        public string Id { get; } = id;
        public string? Name { get; } = name;
        public NotificationImportance Importance { get; } = importance;
        public string? Description { get; set; }
        public void SetShowBadge(bool showBadge) { }
    }

    public class NotificationManager
    {
        /// <summary>
        /// Does nothing here; Android registers the channel, and from Android 8 notifications on an
        /// unregistered channel are not shown.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel) { }
    }

    public class Notification
    {
        internal string Text { get; private set; } = "";
        string? _title, _content;

        public class Builder
        {
            readonly Notification _n = new();
            public Builder(Context context) { }
            public Builder(Context context, string channelId) { }
            public Builder SetContentTitle(string? title) { _n._title = title; return this; }
            public Builder SetContentText(string? text) { _n._content = text; return this; }
            /// <summary>
            /// Icon, ongoing, auto-cancel and tap intent are dropped here; on Android they change
            /// how the notification looks and behaves.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetContentIntent(PendingIntent? intent) => this;
            public Notification? Build() { _n.Text = $"{_n._title} - {_n._content}"; return _n; }
        }
    }
}
