// Stands in for MAUI's Android start (MauiApplication, MauiAppCompatActivity), the Resource designer base and OperatingSystem's Android check.
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

        public static MauiApplication Current { get; private set; } = null!;
        public IServiceProvider Services { get; private set; } = null!;
        public IApplication Application { get; private set; } = null!;

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            Current = this;
            Services = CreateMauiApp().Services;
            Microsoft.Maui.Controls.Application.Services = Services;
            Application = Services.GetRequiredService<IApplication>();
            base.OnCreate();
        }
    }

    public class MauiAppCompatActivity : Activity
    {
        internal Microsoft.Maui.Controls.Window? Window { get; private set; }

        /// <summary>Opens the MAUI Application's window and starts it (App.OnStart).</summary>
        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var app = (Microsoft.Maui.Controls.Application)MauiApplication.Current.Application;
            Window = app.OpenWindow();
            app.SendStart();
        }

        protected override void OnResume()
        {
            base.OnResume();
            Window?.Activate();
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    /// <summary>The ids of the app's resources (Resources/Images), as the Android build would generate them.</summary>
    public class ResourceConstant
    {
        public class Drawable
        {
            public const int dotnet_bot = 0x7f080000;
            public const int usericon = 0x7f080001;
        }
    }
}

/// <summary>
/// Stand-in for System.OperatingSystem's Android check: this headless Android says API level 34.
/// A type in the global namespace wins over System.OperatingSystem (imported by `using System`) in the app's files.
/// </summary>
public static class OperatingSystem
{
    /// <summary>
    /// Only major is compared, against a fixed 34, and minor, build and revision are ignored.
    /// System.OperatingSystem checks the running device instead, and gives false off Android.
    /// </summary>
    public static bool IsAndroidVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) => major <= 34;
}
