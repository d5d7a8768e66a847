// Stands in for MAUI's layouts: Layout (Children), StackLayout, VerticalStackLayout, HorizontalStackLayout, Grid with row/column definitions.
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Converters;

namespace Microsoft.Maui.Controls
{
    [ContentProperty("Children")]
    public abstract class Layout : View
    {
        protected Layout() => Children = new ElementList<IView>(this);
        public IList<IView> Children { get; }
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }
        public void Add(IView child) => Children.Add(child);
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => Children.OfType<IVisualTreeElement>().ToList();
    }

    public enum StackOrientation { Vertical, Horizontal }

    public abstract class StackBase : Layout
    {
        public double Spacing { get => Get(0d); set => Set(value); }
    }

    public class StackLayout : StackBase
    {
        public StackOrientation Orientation { get => Get<StackOrientation>(); set => Set(value); }
    }

    public class VerticalStackLayout : StackBase { }
    public class HorizontalStackLayout : StackBase { }

    public sealed class RowDefinition
    {
        public RowDefinition() { }
        public RowDefinition(GridLength height) => Height = height;
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public sealed class ColumnDefinition
    {
        public ColumnDefinition() { }
        public ColumnDefinition(GridLength width) => Width = width;
        public GridLength Width { get; set; } = GridLength.Star;
    }

    /// <summary>
    /// This collection is a plain List here, so definitions added after the grid is built raise no
    /// change, whereas MAUI's definition collections notify the grid so it lays out again.
    /// </summary>
    [TypeConverter(typeof(RowDefinitionCollectionTypeConverter))]
    public sealed class RowDefinitionCollection : List<RowDefinition>
    {
        public RowDefinitionCollection() { }
        public RowDefinitionCollection(params RowDefinition[] definitions) : base(definitions) { }
    }

    [TypeConverter(typeof(ColumnDefinitionCollectionTypeConverter))]
    public sealed class ColumnDefinitionCollection : List<ColumnDefinition>
    {
        public ColumnDefinitionCollection() { }
        public ColumnDefinitionCollection(params ColumnDefinition[] definitions) : base(definitions) { }
    }

    /// <summary>RowDefinitions="Auto,*,2*,40".</summary>
    public sealed class RowDefinitionCollectionTypeConverter : StringTypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => new RowDefinitionCollection(((string)value).Split(',').Select(s => new RowDefinition(Parse.Length(s))).ToArray());
    }

    public sealed class ColumnDefinitionCollectionTypeConverter : StringTypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => new ColumnDefinitionCollection(((string)value).Split(',').Select(s => new ColumnDefinition(Parse.Length(s))).ToArray());
    }

    /// <summary>
    /// This Grid only stores its definitions, its spacing and each child's attached row, column and
    /// spans; unlike MAUI's Grid, it never measures or arranges its children, so nothing checks
    /// that a row or column index exists.
    /// </summary>
    public class Grid : Layout
    {
        public static readonly BindableProperty RowProperty = BindableProperty.CreateAttached("Row", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty ColumnProperty = BindableProperty.CreateAttached("Column", typeof(int), typeof(Grid), 0);
        public static readonly BindableProperty RowSpanProperty = BindableProperty.CreateAttached("RowSpan", typeof(int), typeof(Grid), 1);
        public static readonly BindableProperty ColumnSpanProperty = BindableProperty.CreateAttached("ColumnSpan", typeof(int), typeof(Grid), 1);

        public RowDefinitionCollection RowDefinitions { get; set; } = new();
        public ColumnDefinitionCollection ColumnDefinitions { get; set; } = new();
        public double RowSpacing { get => Get(0d); set => Set(value); }
        public double ColumnSpacing { get => Get(0d); set => Set(value); }

        public void Add(IView view, int column = 0, int row = 0)
        {
            if (view is BindableObject b) { SetColumn(b, column); SetRow(b, row); }
            Children.Add(view);
        }

        public static int GetRow(BindableObject bindable) => (int)bindable.GetValue(RowProperty)!;
        public static int GetColumn(BindableObject bindable) => (int)bindable.GetValue(ColumnProperty)!;
        public static int GetRowSpan(BindableObject bindable) => (int)bindable.GetValue(RowSpanProperty)!;
        public static int GetColumnSpan(BindableObject bindable) => (int)bindable.GetValue(ColumnSpanProperty)!;
        public static void SetRow(BindableObject bindable, int value) => bindable.SetValue(RowProperty, value);
        public static void SetColumn(BindableObject bindable, int value) => bindable.SetValue(ColumnProperty, value);
        public static void SetRowSpan(BindableObject bindable, int value) => bindable.SetValue(RowSpanProperty, value);
        public static void SetColumnSpan(BindableObject bindable, int value) => bindable.SetValue(ColumnSpanProperty, value);
    }
}
