/*
 * Configures the app's Shell: the navigation bar shows only on desktop, two routes are registered,
 * and any navigation whose target contains "app/find" stores the target's last path segment in
 * App.DeepLinkNathlink.
 */
using Obrilia.Views;

namespace Obrilia
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // Ẩn navigation bar theo mặc định nếu không phải máy tính để bàn
            SetNavBarIsVisible(this, Microsoft.Maui.Devices.DeviceInfo.Idiom == Microsoft.Maui.Devices.DeviceIdiom.Desktop);

            // Đăng ký route động
            Routing.RegisterRoute("app/find/{nathlink}", typeof(StartChatPage));
            Routing.RegisterRoute("callsession", typeof(CallSessionPage));
        }

        protected override async void OnNavigating(ShellNavigatingEventArgs args)
        {
            base.OnNavigating(args);

            var fullPath = args.Target.Location.OriginalString;
            if(fullPath.Contains("app/find"))
            {
                var segments = fullPath.Split('/');
                if (segments.Length > 0)
                {
                    // For "app/find/abc" the segments are app, find and abc, so "abc" is stored; a
                    // trailing slash leaves an empty last segment, so nothing is stored.
                    var nathlink = segments[^1];
                    if (!string.IsNullOrEmpty(nathlink))
                    {
                        App.DeepLinkNathlink = nathlink;
                    }
                }
            }
        }
    }
}
