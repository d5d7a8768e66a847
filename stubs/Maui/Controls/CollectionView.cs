// Stands in for MAUI's CollectionView: items realized from ItemTemplate (one view per item, BindingContext = item), EmptyView, single selection.
using System.Collections;
using System.Collections.Specialized;
using System.Windows.Input;

namespace Microsoft.Maui.Controls
{
    /// <summary>
    /// Builds a view for every item at once, without MAUI's virtualization, and rebuilds the list
    /// whenever the source collection raises CollectionChanged, keeping the views of items still
    /// present. Unlike MAUI, RemainingItemsThresholdReached is never raised, and selection is only
    /// the single SelectedItem.
    /// </summary>
    public enum SelectionMode { None, Single, Multiple }
    public enum ItemsLayoutOrientation { Vertical, Horizontal }

    public interface IItemsLayout { }

    public class LinearItemsLayout : IItemsLayout
    {
        public LinearItemsLayout(ItemsLayoutOrientation orientation) => Orientation = orientation;
        public ItemsLayoutOrientation Orientation { get; }
        public double ItemSpacing { get; set; }
        public static readonly IItemsLayout Vertical = new LinearItemsLayout(ItemsLayoutOrientation.Vertical);
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        public SelectionChangedEventArgs(IReadOnlyList<object> previousSelection, IReadOnlyList<object> currentSelection)
        {
            PreviousSelection = previousSelection; CurrentSelection = currentSelection;
        }
        public IReadOnlyList<object> PreviousSelection { get; }
        public IReadOnlyList<object> CurrentSelection { get; }
    }

    public class CollectionView : View
    {
        List<(object? Item, View View)> _realized = new();
        View? _emptyRealized;

        /// <summary>Observed through INotifyCollectionChanged: the item views follow the items.</summary>
        public IEnumerable? ItemsSource
        {
            get => Get<IEnumerable?>();
            set
            {
                if (ItemsSource is INotifyCollectionChanged old) old.CollectionChanged -= OnItemsChanged;
                if (!Set(value)) return;
                if (value is INotifyCollectionChanged ncc) ncc.CollectionChanged += OnItemsChanged;
                Realize();
            }
        }

        public DataTemplate? ItemTemplate
        {
            get => Get<DataTemplate?>();
            set
            {
                if (!Set(value)) return;
                foreach (var r in _realized) Orphan(r.View);
                _realized = new();
                Realize();
            }
        }

        /// <summary>A view, or any other object shown as a Label of its text.</summary>
        public object? EmptyView
        {
            get => Get<object?>();
            set
            {
                if (!Set(value)) return;
                Orphan(_emptyRealized);
                _emptyRealized = value as View ?? (value == null ? null : new Label { Text = value.ToString() });
                Adopt(_emptyRealized);
            }
        }

        public IItemsLayout ItemsLayout { get; set; } = LinearItemsLayout.Vertical;
        public int RemainingItemsThreshold { get; set; } = -1;
        public event EventHandler? RemainingItemsThresholdReached;

        public SelectionMode SelectionMode { get => Get<SelectionMode>(); set => Set(value); }
        public ICommand? SelectionChangedCommand { get => Get<ICommand?>(); set => Set(value); }
        public object? SelectionChangedCommandParameter { get => Get<object?>(); set => Set(value); }
        public event EventHandler<SelectionChangedEventArgs>? SelectionChanged;

        /// <summary>Raises SelectionChanged (and runs SelectionChangedCommand) when it changes.</summary>
        public object? SelectedItem
        {
            get => Get<object?>();
            set
            {
                var previous = SelectedItem;
                if (!Set(value)) return;
                if (SelectionChangedCommand?.CanExecute(SelectionChangedCommandParameter) == true)
                    SelectionChangedCommand.Execute(SelectionChangedCommandParameter);
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(
                    previous == null ? Array.Empty<object>() : new[] { previous }, value == null ? Array.Empty<object>() : new[] { value }));
            }
        }

        void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e) => Realize();

        /// <summary>One view per item (ItemTemplate.CreateContent(), BindingContext = item), reusing the view of an item already realized.</summary>
        void Realize()
        {
            var old = _realized;
            var next = new List<(object?, View)>();
            foreach (var item in ItemsSource?.Cast<object?>() ?? Enumerable.Empty<object?>())
            {
                var i = old.FindIndex(r => ReferenceEquals(r.Item, item) || (item is ValueType or string && Equals(r.Item, item)));
                if (i >= 0) { next.Add(old[i]); old.RemoveAt(i); continue; }
                var view = ItemTemplate?.CreateContent() as View ?? new Label { Text = item?.ToString() };
                view.BindingContext = item;
                Adopt(view);
                next.Add((item, view));
            }
            foreach (var r in old) Orphan(r.View);
            _realized = next;
        }

        /// <summary>The item views, or the EmptyView when there are no items.</summary>
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren()
            => _realized.Count > 0 ? _realized.Select(r => (IVisualTreeElement)r.View).ToList() : One(_emptyRealized);

        internal override IEnumerable<Element> LogicalChildren()
            => _realized.Select(r => (Element)r.View).Concat(One(_emptyRealized).OfType<Element>()).Concat(GestureRecognizers.OfType<Element>());
    }
}
