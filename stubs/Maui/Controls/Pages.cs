// Stands in for MAUI's pages and navigation: Page (lifecycle, alerts, back button), ContentPage, NavigationPage, INavigation, Window.
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Stubs;

namespace Microsoft.Maui.Controls
{
    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        IReadOnlyList<Page> ModalStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page?> PopAsync();
        Task<Page?> PopAsync(bool animated);
    }

    public enum NavigationType { Push, Pop, PageSwap }

    public sealed class NavigatedToEventArgs : EventArgs
    {
        internal NavigatedToEventArgs(Page? previousPage, NavigationType navigationType) { PreviousPage = previousPage; NavigationType = navigationType; }
        public Page? PreviousPage { get; }
        public NavigationType NavigationType { get; }
    }

    public class Page : VisualElement
    {
        internal bool IsShown;

        public string? Title { get => Get<string?>(); set => Set(value); }
        public bool IsBusy { get => Get(false); set => Set(value); }
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }

        protected virtual void OnAppearing() { }
        protected virtual void OnDisappearing() { }
        protected virtual void OnNavigatedTo(NavigatedToEventArgs args) { }
        protected virtual bool OnBackButtonPressed() => false;

        /// <summary>The Android back button on this page; true when the page (or its stack) handled it.</summary>
        public bool SendBackButtonPressed() => OnBackButtonPressed();

        /// <summary>The page shown inside this one (NavigationPage/Shell: their current page).</summary>
        internal virtual Page? ShownChild => null;
        internal Page Leaf => ShownChild?.Leaf ?? this;

        /// <summary>
        /// Only the override runs; this stub's Page has no Appearing or Disappearing events, which
        /// MAUI's Page also raises at these points.
        /// </summary>
        internal void SendAppearing()
        {
            if (IsShown) return;
            IsShown = true;
            OnAppearing();
            ShownChild?.SendAppearing();
        }

        internal void SendDisappearing()
        {
            if (!IsShown) return;
            IsShown = false;
            ShownChild?.SendDisappearing();
            OnDisappearing();
        }

        /// <summary>MAUI's order when <paramref name="to"/> replaces <paramref name="from"/> on screen: Disappearing, Appearing, NavigatedTo.</summary>
        internal static void Transition(Page? from, Page to, NavigationType type, Action change, bool visible)
        {
            // The old page gets no OnNavigatingFrom or OnNavigatedFrom here, which MAUI calls;
            // only the new leaf is told, through OnNavigatedTo.
            var fromLeaf = from?.Leaf;
            if (visible) from?.SendDisappearing();
            change();
            if (!visible) return;
            to.SendAppearing();
            to.Leaf.OnNavigatedTo(new NavigatedToEventArgs(fromLeaf, type));
        }

        internal void SendNavigatedTo() => OnNavigatedTo(new NavigatedToEventArgs(null, NavigationType.Push));

        /// <summary>The alert waits for the device's answer (DeviceHost.AlertAsync).</summary>
        public Task DisplayAlert(string title, string message, string cancel) => DisplayAlertAsync(title, message, cancel);
        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel) => DisplayAlertAsync(title, message, accept, cancel);
        public Task DisplayAlertAsync(string title, string message, string cancel) => DeviceHost.AlertAsync(title, message, cancel);
        public async Task<bool> DisplayAlertAsync(string title, string message, string accept, string cancel)
            => await DeviceHost.AlertAsync(title, message, accept, cancel) == accept;

        /// <summary>The navigation of this page: the stack of its NavigationPage or Shell (a page on its own: push unsupported, as on Android;
        /// a page taken off its stack, or not yet on one: an empty stack).</summary>
        internal INavigation PageNavigation
        {
            get
            {
                for (Element? e = this is IPageStack ? this : Parent; e != null; e = e.Parent)
                    if (e is IPageStack stack) return new NavigationProxy(stack, this);
                return Parent == null ? NavigationProxy.Empty : new NavigationProxy(null, this);
            }
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
    {
        public View? Content { get => Get<View?>(); set => SetChild(value); }
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(Content);
    }

    /// <summary>A page holding a navigation stack (NavigationPage, Shell).</summary>
    internal interface IPageStack
    {
        List<Page> Stack { get; }
        void Push(Page page);
        Page? Pop();
    }

    internal sealed class NavigationProxy : INavigation
    {
        public static readonly INavigation Empty = new NavigationProxy(null, null);
        readonly IPageStack? _stack;
        readonly Page? _page;

        public NavigationProxy(IPageStack? stack, Page? page) { _stack = stack; _page = page; }

        public IReadOnlyList<Page> NavigationStack => _stack?.Stack.ToList() ?? (_page == null ? new List<Page>() : new List<Page> { _page });
        /// <summary>
        /// This is always empty, and this stub's INavigation has no modal push or pop, unlike
        /// MAUI's, which keeps a modal stack.
        /// </summary>
        public IReadOnlyList<Page> ModalStack => Array.Empty<Page>();

        IPageStack Stack => _stack ?? throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");

        public Task PushAsync(Page page) => PushAsync(page, true);
        /// <summary>
        /// The animated flag is ignored here, unlike in MAUI; the push runs before the task is
        /// returned, and with no page (Empty) nothing is pushed.
        /// </summary>
        public Task PushAsync(Page page, bool animated) { if (_page != null) Stack.Push(page); return Task.CompletedTask; }
        public Task<Page?> PopAsync() => PopAsync(true);
        public Task<Page?> PopAsync(bool animated) => Task.FromResult(_page == null ? null : Stack.Pop());
    }

    public class NavigationPage : Page, IPageStack
    {
        public static readonly BindableProperty HasNavigationBarProperty = BindableProperty.CreateAttached("HasNavigationBar", typeof(bool), typeof(NavigationPage), true);
        readonly List<Page> _stack = new();

        public NavigationPage() { }
        public NavigationPage(Page root) => ((IPageStack)this).Push(root);

        public static bool GetHasNavigationBar(BindableObject page) => (bool)page.GetValue(HasNavigationBarProperty)!;
        public static void SetHasNavigationBar(BindableObject page, bool value) => page.SetValue(HasNavigationBarProperty, value);

        public Color? BarBackgroundColor { get => Get<Color?>(); set => Set(value); }
        public Color? BarTextColor { get => Get<Color?>(); set => Set(value); }
        public Page? CurrentPage => _stack.LastOrDefault();

        internal override Page? ShownChild => CurrentPage;
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(CurrentPage);
        internal override IEnumerable<Element> LogicalChildren() => _stack;

        List<Page> IPageStack.Stack => _stack;

        void IPageStack.Push(Page page)
            => Transition(CurrentPage, page, NavigationType.Push, () => { _stack.Add(page); page.Parent = this; }, IsShown && CurrentPage != null);

        Page? IPageStack.Pop()
        {
            if (_stack.Count < 2) return null;
            var top = _stack[^1];
            Transition(top, _stack[^2], NavigationType.Pop, () => { _stack.RemoveAt(_stack.Count - 1); top.Parent = null; }, IsShown);
            return top;
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage?.SendBackButtonPressed() == true) return true;
            return _stack.Count > 1 && ((IPageStack)this).Pop() != null;
        }
    }

    public interface IActivationState { }

    public class Window : NavigableElement
    {
        internal bool IsActive;

        public Window() { }
        public Window(Page page) => Page = page;

        /// <summary>Setting it swaps the root page, with the lifecycle when the window is on screen.</summary>
        public Page? Page
        {
            get => Get<Page?>();
            set
            {
                var old = Page;
                if (ReferenceEquals(old, value)) return;
                if (value == null) { old?.SendDisappearing(); Orphan(old); Set(value); return; }
                Page.Transition(old, value, NavigationType.PageSwap, () => { Orphan(old); Set(value); Adopt(value); }, IsActive);
            }
        }

        /// <summary>What is on screen: the page, down to the current page of a NavigationPage/Shell.</summary>
        internal Page? Shown => Page?.Leaf;

        /// <summary>
        /// Only the flag and the page lifecycle change here; MAUI's Window also raises Activated
        /// and calls OnActivated, which this stub lacks.
        /// </summary>
        internal void Activate()
        {
            if (IsActive) return;
            IsActive = true;
            Page?.SendAppearing();
            Page?.Leaf.SendNavigatedTo();
        }

        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(Page);
    }
}
