using Obrilia.Services;
using Obrilia.Views;

namespace Obrilia
{
    public partial class App : Microsoft.Maui.Controls.Application
    {
        public static IServiceProvider Services { get; internal set; }
        public static DeviceAgentService DeviceAgent { get; set; }
        public static bool DeviceRegistrationSucceeded { get; set; }

        /// <summary>ID của Room đang mở</summary>
        public static string CurrentOpenRoomId { get; set; } = null;

        public static string DeepLinkNathlink { get; set; }

        [Obsolete]
        public App()
        {
            InitializeComponent();

            // Sử dụng NavigationPage để có thể hiển thị thanh điều hướng, sau đó set HasNavigationBar = false cho trang đó để hoàn toàn ẩn navigation bar, thay vào đó là Shell navigation bar
            var navPage = new NavigationPage(new WelcomePage());

            // Both branches set the same bar colours; only Android and iOS also hide the bar on
            // the first page.
            if(DeviceInfo.Current.Platform == DevicePlatform.Android || DeviceInfo.Current.Platform == DevicePlatform.iOS)
            {
                // Ẩn navigation bar mặc định cho Android và iOS, vì chúng ta sẽ sử dụng Shell navigation bar
                NavigationPage.SetHasNavigationBar(navPage.CurrentPage, false);
                navPage.BarBackgroundColor = Colors.Black;
                navPage.BarTextColor = Colors.White;
            }
            else
            {
                navPage.BarBackgroundColor = Colors.Black;
                navPage.BarTextColor = Colors.White;
            }

            MainPage = navPage;
        }

        protected override void OnStart()
        {
            base.OnStart();
            HandleDeepLink();
        }

        protected override void OnResume()
        {
            base.OnResume();
            HandleDeepLink();
        }

        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            base.OnAppLinkRequestReceived(uri);

            // …/app/find/NATHLINK (also obrilia://app/find/NATHLINK)
            var fullPath = uri.OriginalString.TrimEnd('/');
            if (fullPath.Contains("app/find"))
            {
                var nathlink = fullPath.Split('/')[^1];
                if (!string.IsNullOrEmpty(nathlink))
                {
                    DeepLinkNathlink = nathlink;
                }
            }

            HandleDeepLink();
        }

        private void HandleDeepLink()
        {
            // With no Shell yet, the stored value is kept so that a later OnStart or OnResume can
            // try again.
            if (string.IsNullOrWhiteSpace(DeepLinkNathlink) || Shell.Current == null)
                return;

            // Copied so the queued callback uses the value read now, not a later one.
            var nathlink = DeepLinkNathlink;
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // A failed navigation is ignored, and no error reaches the lifecycle method.
                try { await Shell.Current.GoToAsync($"app/find/{nathlink}"); } catch { }
            });
        }
    }
}
