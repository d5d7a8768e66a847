// Stands in for the phone's side of MAUI and Android: the one door through which stubs/Device starts the app, sees the screen and answers it.
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Microsoft.Maui.Controls;

namespace Microsoft.Maui.Stubs;

public sealed class AlertRequest
{
    internal AlertRequest(string title, string message, IReadOnlyList<string> buttons) { Title = title; Message = message; Buttons = buttons; }
    public string Title { get; }
    public string Message { get; }
    public IReadOnlyList<string> Buttons { get; }
    internal readonly TaskCompletionSource<string?> Answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public sealed class FilePickRequest
{
    internal FilePickRequest(string title) => Title = title;
    public string Title { get; }
    internal readonly TaskCompletionSource<string?> Answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

public static class DeviceHost
{
    static readonly object Gate = new();
    static readonly List<AlertRequest> Alerts = new();
    static readonly List<FilePickRequest> Picks = new();
    static readonly SortedDictionary<int, string> OnScreen = new();
    static Assembly? _app;
    static Activity? _activity;
    static bool _stopped;

    public static string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "obrilia-device");
    public static string? MicrophoneFile { get; set; }
    public static string? SpeakerFile { get; set; }
    public static SynchronizationContext? UiContext { get; set; }

    public static event Action<string>? Shown;
    public static void Show(string text) => Shown?.Invoke(text);

    /// <summary>The notifications on screen ("TITLE - TEXT"), by id.</summary>
    public static IReadOnlyList<string> Notifications { get { lock (Gate) return OnScreen.Values.ToList(); } }

    internal static void Notify(int id, string text)
    {
        lock (Gate)
        {
            if (OnScreen.TryGetValue(id, out var old) && old == text) return;
            OnScreen[id] = text;
        }
        Show("notification: " + text);
    }

    internal static void Cancel(int id)
    {
        lock (Gate) OnScreen.Remove(id);
    }

    public static AlertRequest? CurrentAlert { get { lock (Gate) return Alerts.LastOrDefault(); } }

    /// <summary>Completes with the button the device answers (AnswerAlert).</summary>
    public static Task<string?> AlertAsync(string title, string message, params string[] buttons)
    {
        var request = new AlertRequest(title, message, buttons.Where(b => b != null).ToList());
        lock (Gate) Alerts.Add(request);
        return request.Answer.Task;
    }

    public static bool AnswerAlert(string button)
    {
        AlertRequest? request;
        lock (Gate)
        {
            request = Alerts.LastOrDefault();
            if (request == null || !request.Buttons.Contains(button)) return false;
            Alerts.Remove(request);
        }
        request.Answer.SetResult(button);
        return true;
    }

    public static FilePickRequest? CurrentPick { get { lock (Gate) return Picks.LastOrDefault(); } }

    public static Task<string?> PickFileAsync(string title)
    {
        var request = new FilePickRequest(title);
        lock (Gate) Picks.Add(request);
        return request.Answer.Task;
    }

    public static bool AnswerPick(string? path)
    {
        FilePickRequest? request;
        lock (Gate)
        {
            request = Picks.LastOrDefault();
            if (request == null) return false;
            Picks.Remove(request);
        }
        request.Answer.SetResult(path);
        return true;
    }

    /// <summary>Android's start: the [Application] class (ctor(IntPtr, JniHandleOwnership)) and its OnCreate, then the MainLauncher
    /// activity's OnCreate and OnResume (App window, OnStart, first page appearing). After StopApp: the app resumes (App.OnResume).</summary>
    public static void StartApp(Assembly app) => Launch(app, new Intent(Intent.ActionMain), null);

    /// <summary>An app link: to the activity whose [IntentFilter] matches (scheme, host, path prefix): OnNewIntent when it runs (SingleTop), else a start with it.</summary>
    public static void DeliverIntent(Intent intent)
    {
        var app = _app ?? throw new InvalidOperationException("The app was never started.");
        var type = ActivityTypes(app).FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Matches(intent)))
            ?? throw new InvalidOperationException($"No activity of the app handles {intent.Action} {intent.DataString}.");
        Launch(app, intent, type);
    }

    static void Launch(Assembly app, Intent intent, Type? activityType)
    {
        if (_activity != null && _app == app)
        {
            if (activityType == _activity.GetType()) _activity.PerformNewIntent(intent);
            if (!_stopped) return;
            _stopped = false;
            _activity.PerformResume();
            Controls.Application.Current?.SendResume();
            return;
        }
        _app = app;
        var appType = app.GetTypes().FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null)
            ?? throw new InvalidOperationException("The app has no [Application] class.");
        var application = (Android.App.Application)Activator.CreateInstance(appType, new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer })!;
        Android.App.Application.Context = application;
        application.OnCreate();
        activityType ??= ActivityTypes(app).FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()!.MainLauncher)
            ?? throw new InvalidOperationException("The app has no MainLauncher activity.");
        _activity = (Activity)Activator.CreateInstance(activityType)!;
        _activity.Intent = intent;
        _stopped = false;
        _activity.PerformCreate();
        _activity.PerformResume();
    }

    static IEnumerable<Type> ActivityTypes(Assembly app)
        => app.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>() != null);

    /// <summary>Leaving the app: App.OnSleep, then the app's services are destroyed.</summary>
    public static void StopApp()
    {
        if (_activity == null || _stopped) return;
        _stopped = true;
        Controls.Application.Current?.SendSleep();
        Service.StopAll();
    }

    /// <summary>The app's process dies (after StopApp): its alerts, pickers, notifications, routes and Application go; the next StartApp is a cold start.</summary>
    public static void KillApp()
    {
        StopApp();
        lock (Gate) { Alerts.Clear(); Picks.Clear(); OnScreen.Clear(); }
        Routing.Clear();
        Controls.Application.Current = null;
        Controls.Application.Services = null;
        _activity = null;
        _app = null;
    }

    /// <summary>What is on screen: the window's page, down to the current page of its Shell/NavigationPage.</summary>
    public static Page? CurrentPage => Controls.Application.Current?.Windows.FirstOrDefault()?.Shown;

    /// <summary>The Android back button; false when nothing in the app handled it.</summary>
    public static bool Back() => Controls.Application.Current?.Windows.FirstOrDefault()?.Page?.SendBackButtonPressed() ?? false;
}
