// Stands in for MAUI's Shell: ShellContent items, Routing, GoToAsync ("//route", "route?k=v", ".."), [QueryProperty], OnNavigating.
using System.Reflection;

namespace Microsoft.Maui.Controls
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class QueryPropertyAttribute : Attribute
    {
        public QueryPropertyAttribute(string name, string queryId) { Name = name; QueryId = queryId; }
        public string Name { get; }
        public string QueryId { get; }
    }

    public static class Routing
    {
        static readonly Dictionary<string, Type> Routes = new();

        public static void RegisterRoute(string route, Type type)
        {
            // A route registered again silently replaces the earlier type here, whereas MAUI
            // rejects a duplicated route with an ArgumentException.
            lock (Routes) Routes[route.Trim('/')] = type;
        }

        internal static void Clear()
        {
            lock (Routes) Routes.Clear();
        }

        /// <summary>The longest registered route matching the segments from <paramref name="start"/>; a {param} segment matches any segment.</summary>
        internal static (Type Type, int Length, Dictionary<string, string> Values)? Match(string[] segments, int start)
        {
            (Type, int, Dictionary<string, string>)? best = null;
            lock (Routes)
                foreach (var (route, type) in Routes)
                {
                    var parts = route.Split('/');
                    if (parts.Length > segments.Length - start || parts.Length <= (best?.Item2 ?? 0)) continue;
                    var values = new Dictionary<string, string>();
                    var ok = true;
                    for (var i = 0; i < parts.Length && ok; i++)
                        if (parts[i] is ['{', .., '}']) values[parts[i][1..^1]] = segments[start + i];
                        else ok = parts[i] == segments[start + i];
                    if (ok) best = (type, parts.Length, values);
                }
            return best;
        }
    }

    public class ShellNavigationState
    {
        public ShellNavigationState(string location) => Location = new Uri(location, UriKind.Relative);
        public Uri Location { get; }
        public static implicit operator ShellNavigationState(string location) => new(location);
    }

    public class ShellNavigatingEventArgs : EventArgs
    {
        internal ShellNavigatingEventArgs(ShellNavigationState target) => Target = target;
        /// <summary>Location.OriginalString is the route as requested.</summary>
        public ShellNavigationState Target { get; }
        public bool Cancelled { get; private set; }
        public bool Cancel() => Cancelled = true;
    }

    public class ShellContent : Element
    {
        public string? Title { get; set; }
        public string? Route { get; set; }
        public DataTemplate? ContentTemplate { get; set; }

        /// <summary>The page of this content, made from ContentTemplate on first use.</summary>
        internal Page GetOrCreatePage()
        {
            if (Get<Page?>(name: "Page") is { } page) return page;
            // A ShellContent needs a ContentTemplate here or this throws, whereas MAUI's
            // ShellContent also accepts a page set directly as its Content.
            page = ContentTemplate?.CreateContent() as Page ?? throw new InvalidOperationException($"ShellContent '{Title ?? Route}' has no page.");
            Set(page, "Page");
            Adopt(page);
            return page;
        }

        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(Get<Page?>(name: "Page"));
    }

    /// <summary>The stack: the current ShellContent's page, then the pages pushed on it (Navigation / GoToAsync).</summary>
    [ContentProperty("Items")]
    public class Shell : Page, IPageStack
    {
        public static readonly BindableProperty NavBarIsVisibleProperty = BindableProperty.CreateAttached("NavBarIsVisible", typeof(bool), typeof(Shell), true);

        readonly List<Page> _stack = new();
        ShellContent? _content;

        public Shell() => Items = new ElementList<ShellContent>(this);

        public static Shell? Current => Application.Current?.Windows.FirstOrDefault()?.Page as Shell;

        public static bool GetNavBarIsVisible(BindableObject obj) => (bool)obj.GetValue(NavBarIsVisibleProperty)!;
        public static void SetNavBarIsVisible(BindableObject obj, bool value) => obj.SetValue(NavBarIsVisibleProperty, value);

        /// <summary>
        /// Items holds ShellContent directly in this stub, while MAUI's Shell.Items is a list of
        /// ShellItem that wraps each content in a ShellSection.
        /// </summary>
        public IList<ShellContent> Items { get; }
        public bool FlyoutIsPresented { get => Get(false); set => Set(value); }
        public Page? CurrentPage => Stack.LastOrDefault();

        protected virtual void OnNavigating(ShellNavigatingEventArgs args) { }

        List<Page> Stack
        {
            get
            {
                if (_stack.Count == 0 && Items.Count > 0) { _content = Items[0]; _stack.Add(_content.GetOrCreatePage()); }
                return _stack;
            }
        }

        internal override Page? ShownChild => CurrentPage;
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(CurrentPage);
        internal override IEnumerable<Element> LogicalChildren() => Items.Cast<Element>().Concat(_stack.Skip(1));

        List<Page> IPageStack.Stack => Stack;
        void IPageStack.Push(Page page) => Show(_content!, Stack.Append(page).ToList(), NavigationType.Push);
        Page? IPageStack.Pop()
        {
            if (Stack.Count < 2) return null;
            var top = _stack[^1];
            Show(_content!, _stack.SkipLast(1).ToList(), NavigationType.Pop);
            return top;
        }

        /// <summary>Makes <paramref name="stack"/> of <paramref name="content"/> the shown stack: one transition from the old top to the new top.</summary>
        void Show(ShellContent content, List<Page> stack, NavigationType type)
        {
            var from = Stack[^1];
            Transition(from, stack[^1], type, () =>
            {
                foreach (var p in _stack.Skip(1)) Orphan(p);
                foreach (var p in stack.Skip(1)) Adopt(p);
                _content = content;
                _stack.Clear();
                _stack.AddRange(stack);
            }, IsShown && !ReferenceEquals(from, stack[^1]));
        }

        protected override bool OnBackButtonPressed()
        {
            if (CurrentPage?.SendBackButtonPressed() == true) return true;
            return Stack.Count > 1 && ((IPageStack)this).Pop() != null;
        }

        public Task GoToAsync(ShellNavigationState state) => GoToAsync(state, true);

        /// <summary>"//route" switches to the ShellContent of that Route; other segments push Routing routes ("..": pop);
        /// the query ("?k=v&..", Uri-unescaped) goes to the last page's [QueryProperty] properties.</summary>
        public Task GoToAsync(ShellNavigationState state, bool animate)
        {
            var text = state.Location.OriginalString;
            var q = text.IndexOf('?');
            var segments = (q < 0 ? text : text[..q]).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var query = new Dictionary<string, string>();
            if (q >= 0)
                foreach (var pair in text[(q + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    query[Uri.UnescapeDataString(kv[0])] = kv.Length < 2 ? "" : Uri.UnescapeDataString(kv[1]);
                }

            var target = segments.Length > 0 ? Items.FirstOrDefault(c => c.Route == segments[0]) : null;
            if (text.StartsWith("//") && target == null) throw new ArgumentException($"unable to figure out route for: {text}", nameof(state));
            var args = new ShellNavigatingEventArgs(state);
            OnNavigating(args);
            if (args.Cancelled) return Task.CompletedTask;

            var content = target ?? _content ?? Items[0];
            var stack = target != null ? new List<Page> { target.GetOrCreatePage() } : Stack.ToList();
            for (var i = target != null ? 1 : 0; i < segments.Length; i++)
            {
                if (segments[i] == "..") { if (stack.Count > 1) stack.RemoveAt(stack.Count - 1); continue; }
                var match = Routing.Match(segments, i) ?? throw new ArgumentException($"unable to figure out route for: {text}", nameof(state));
                stack.Add((Page)Application.CreateFromServices(match.Type));
                foreach (var (k, v) in match.Values) query.TryAdd(k, v);
                i += match.Length - 1;
            }

            var page = stack[^1];
            // Only [QueryProperty] properties of the last page receive the query here; MAUI also
            // passes it to a page or BindingContext that implements IQueryAttributable.
            foreach (var attr in page.GetType().GetCustomAttributes<QueryPropertyAttribute>(true))
                if (query.TryGetValue(attr.QueryId, out var value) && page.GetType().GetProperty(attr.Name) is { } prop)
                    prop.SetValue(page, BindingEvaluator.ConvertTo(value, prop.PropertyType));

            Show(content, stack, target == null && segments.All(s => s == "..") ? NavigationType.Pop : NavigationType.Push);
            return Task.CompletedTask;
        }
    }
}
