// Stands in for MAUI's Application: Current, Resources, Windows, MainPage, OnStart/OnSleep/OnResume, CreateWindow, app links.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Maui
{
    public interface IApplication { }
}

namespace Microsoft.Maui.Controls
{
    public class Application : Element, IApplication
    {
        readonly List<Window> _windows = new();
        ResourceDictionary? _resources;
        Page? _mainPage;

        public Application()
        {
            Current = this;
        }

        public static Application? Current { get; set; }

        /// <summary>The built MauiApp's services (set by MauiApplication.OnCreate); pages made by routes come from here.</summary>
        internal static IServiceProvider? Services { get; set; }

        internal static object CreateFromServices(Type type)
            => Services == null ? Activator.CreateInstance(type)! : ActivatorUtilities.GetServiceOrCreateInstance(Services, type);

        public ResourceDictionary Resources { get => _resources ??= new ResourceDictionary(); set => _resources = value; }

        public IReadOnlyList<Window> Windows => _windows;

        [Obsolete("Set the Page of the Window returned by CreateWindow instead.")]
        public Page? MainPage
        {
            get => _windows.Count > 0 ? _windows[0].Page : _mainPage;
            set
            {
                _mainPage = value;
                if (_windows.Count > 0 && value != null) _windows[0].Page = value;
            }
        }

        protected virtual Window CreateWindow(IActivationState? activationState)
            => _mainPage != null ? new Window(_mainPage)
                : throw new NotImplementedException("Either set MainPage or override CreateWindow.");

        protected virtual void OnStart() { }
        protected virtual void OnSleep() { }
        protected virtual void OnResume() { }
        protected virtual void OnAppLinkRequestReceived(Uri uri) { }

        public void SendOnAppLinkRequestReceived(Uri uri) => OnAppLinkRequestReceived(uri);

        /// <summary>
        /// CreateWindow gets null for its activation state in this stub, whereas MAUI passes the
        /// platform's activation state, so an override that reads it finds nothing here.
        /// </summary>
        internal Window OpenWindow()
        {
            var window = CreateWindow(null);
            _windows.Add(window);
            window.Parent = this;
            return window;
        }

        internal void SendStart() => OnStart();
        internal void SendSleep() => OnSleep();
        internal void SendResume() => OnResume();

        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => _windows;
    }
}
