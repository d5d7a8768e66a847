// Stands in for MAUI's element tree: IVisualTreeElement, Element, NavigableElement, VisualElement, View and ContentPropertyAttribute.
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui
{
    public interface IVisualTreeElement
    {
        IReadOnlyList<IVisualTreeElement> GetVisualChildren();
        IVisualTreeElement? GetVisualParent();
    }

    /// <summary>
    /// This is an empty marker here, while MAUI's IView declares a view's measuring and layout
    /// members.
    /// </summary>
    public interface IView { }
}

namespace Microsoft.Maui.Controls
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) => Name = name;
        public string Name { get; }
    }

    public class Element : BindableObject, IVisualTreeElement
    {
        internal static int RelativeBindings;
        Element? _parent;

        public Element? Parent
        {
            get => _parent;
            set
            {
                if (ReferenceEquals(_parent, value)) return;
                _parent = value;
                RefreshContext();
                if (RelativeBindings > 0) ReapplyTree();
                OnPropertyChanged();
            }
        }

        /// <summary>x:Name of the element.</summary>
        public string? StyleId { get; set; }
        public string? AutomationId { get; set; }

        internal override object? InheritedContext => _parent?.BindingContext;
        internal override IEnumerable<BindableObject> ContextChildren => LogicalChildren();
        internal virtual IEnumerable<Element> LogicalChildren() => GetVisualChildren().OfType<Element>();

        void ReapplyTree()
        {
            ApplyBindings();
            foreach (var c in LogicalChildren()) c.ReapplyTree();
        }

        public virtual IReadOnlyList<IVisualTreeElement> GetVisualChildren() => Array.Empty<IVisualTreeElement>();
        public IVisualTreeElement? GetVisualParent() => Parent;

        internal void Adopt(object? child)
        {
            if (child is Element e) e.Parent = this;
        }

        internal void Orphan(object? child)
        {
            if (child is Element e && ReferenceEquals(e.Parent, this)) e.Parent = null;
        }

        /// <summary>For single-content properties: the old content loses this parent, the new one gets it.</summary>
        internal void SetChild<T>(T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            var old = Get<T>(name: name);
            if (Set(value, name)) { Orphan(old); Adopt(value); }
        }

        internal static IReadOnlyList<IVisualTreeElement> One(object? child)
            => child is IVisualTreeElement e ? new[] { e } : Array.Empty<IVisualTreeElement>();
    }

    /// <summary>A list whose items get the owner as Parent (Layout.Children, gesture recognizers, ...).</summary>
    public class ElementList<T> : Collection<T>
    {
        readonly Element _owner;
        internal ElementList(Element owner) => _owner = owner;
        protected override void InsertItem(int index, T item) { base.InsertItem(index, item); _owner.Adopt(item); }
        protected override void SetItem(int index, T item) { _owner.Orphan(this[index]); base.SetItem(index, item); _owner.Adopt(item); }
        protected override void RemoveItem(int index) { _owner.Orphan(this[index]); base.RemoveItem(index); }
        protected override void ClearItems() { foreach (var i in this) _owner.Orphan(i); base.ClearItems(); }
    }

    public class NavigableElement : Element
    {
        /// <summary>The navigation of the page this element is on.</summary>
        public INavigation Navigation
        {
            get
            {
                for (Element? e = this; e != null; e = e.Parent)
                    if (e is Page p) return p.PageNavigation;
                return NavigationProxy.Empty;
            }
        }
    }

    public class VisualElement : NavigableElement
    {
        ResourceDictionary? _resources;
        public ResourceDictionary Resources { get => _resources ??= new ResourceDictionary(); set => _resources = value; }
        public bool IsVisible { get => Get(true); set => Set(value); }
        public bool IsEnabled { get => Get(true); set => Set(value); }
        public bool InputTransparent { get => Get(false); set => Set(value); }
        public Color? BackgroundColor { get => Get<Color?>(); set => Set(value); }
        public Brush? Background { get => Get<Brush?>(); set => Set(value); }
        public double WidthRequest { get => Get(-1d); set => Set(value); }
        public double HeightRequest { get => Get(-1d); set => Set(value); }
        public bool IsFocused { get => Get(false); private set => Set(value); }
        /// <summary>
        /// Focus only sets IsFocused and returns true, and Unfocus only clears it; in MAUI, Focus
        /// asks the platform view for focus and returns whether that worked.
        /// </summary>
        public bool Focus() => IsFocused = true;
        public void Unfocus() => IsFocused = false;
    }

    public class View : VisualElement, IView
    {
        public View() => GestureRecognizers = new ElementList<IGestureRecognizer>(this);
        public Thickness Margin { get => Get<Thickness>(); set => Set(value); }
        public LayoutOptions HorizontalOptions { get => Get(LayoutOptions.Fill); set => Set(value); }
        public LayoutOptions VerticalOptions { get => Get(LayoutOptions.Fill); set => Set(value); }
        public IList<IGestureRecognizer> GestureRecognizers { get; }
        internal override IEnumerable<Element> LogicalChildren() => base.LogicalChildren().Concat(GestureRecognizers.OfType<Element>());
    }
}
