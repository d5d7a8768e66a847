// Stands in for MAUI's controls the app uses: Label/Span/FormattedString, Button, Entry, Image, ActivityIndicator, CheckBox, DatePicker, Picker, BoxView, ContentView, Border, ScrollView, shapes.
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls
{
    [ContentProperty("Text")]
    public class Label : View
    {
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(Label));
        public string? Text { get => Get<string?>(); set => Set(value); }
        public FormattedString? FormattedText { get => Get<FormattedString?>(); set => SetChild(value); }
        public Color? TextColor { get => Get<Color?>(); set => Set(value); }
        public double FontSize { get => Get(14d); set => Set(value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(); set => Set(value); }
        public string? FontFamily { get => Get<string?>(); set => Set(value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(); set => Set(value); }
        public TextAlignment VerticalTextAlignment { get => Get<TextAlignment>(); set => Set(value); }
        public LineBreakMode LineBreakMode { get => Get(LineBreakMode.WordWrap); set => Set(value); }
        internal override IEnumerable<Element> LogicalChildren() => base.LogicalChildren().Concat(One(FormattedText).OfType<Element>());
    }

    [ContentProperty("Spans")]
    public class FormattedString : Element
    {
        public FormattedString() => Spans = new ElementList<Span>(this);
        public IList<Span> Spans { get; }
        public override string ToString() => string.Concat(Spans.Select(s => s.Text));
        internal override IEnumerable<Element> LogicalChildren() => Spans;
    }

    [ContentProperty("Text")]
    public class Span : Element
    {
        public string? Text { get => Get<string?>(); set => Set(value); }
        public Color? TextColor { get => Get<Color?>(); set => Set(value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(); set => Set(value); }
    }

    public class Button : View
    {
        public string? Text { get => Get<string?>(); set => Set(value); }
        public Color? TextColor { get => Get<Color?>(); set => Set(value); }
        public Color? BorderColor { get => Get<Color?>(); set => Set(value); }
        public double BorderWidth { get => Get(-1d); set => Set(value); }
        public double FontSize { get => Get(14d); set => Set(value); }
        public FontAttributes FontAttributes { get => Get<FontAttributes>(); set => Set(value); }
        public int CornerRadius { get => Get(-1); set => Set(value); }
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }
        public ICommand? Command { get => Get<ICommand?>(); set => Set(value); }
        public object? CommandParameter { get => Get<object?>(); set => Set(value); }
        public ImageSource? ImageSource { get => Get<ImageSource?>(); set => SetChild(value); }
        public event EventHandler? Clicked;

        /// <summary>Stand-in helper (the user taps it): runs Command when it can execute, then raises Clicked; nothing when disabled.</summary>
        public void SendClicked()
        {
            if (!IsEnabled) return;
            if (Command?.CanExecute(CommandParameter) == true) Command.Execute(CommandParameter);
            Clicked?.Invoke(this, EventArgs.Empty);
        }
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string? oldTextValue, string? newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string? OldTextValue { get; }
        public string? NewTextValue { get; }
    }

    public class Entry : View
    {
        /// <summary>Cut to MaxLength, as the keyboard would; raises TextChanged.</summary>
        public string? Text
        {
            get => Get<string?>();
            set
            {
                if (value != null && value.Length > MaxLength) value = value[..MaxLength];
                var old = Text;
                if (Set(value)) TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }
        public string? Placeholder { get => Get<string?>(); set => Set(value); }
        public Color? PlaceholderColor { get => Get<Color?>(); set => Set(value); }
        public Color? TextColor { get => Get<Color?>(); set => Set(value); }
        public double FontSize { get => Get(14d); set => Set(value); }
        public bool IsPassword { get => Get(false); set => Set(value); }
        public int MaxLength { get => Get(int.MaxValue); set => Set(value); }
        public Keyboard Keyboard { get => Get(Keyboard.Default); set => Set(value); }
        public ReturnType ReturnType { get => Get<ReturnType>(); set => Set(value); }
        public TextAlignment HorizontalTextAlignment { get => Get<TextAlignment>(); set => Set(value); }
        public event EventHandler<TextChangedEventArgs>? TextChanged;
        public event EventHandler? Completed;

        /// <summary>Stand-in helper (the user presses the keyboard's return key): raises Completed.</summary>
        public void SendCompleted()
        {
            if (IsEnabled) Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Image : View
    {
        public ImageSource? Source { get => Get<ImageSource?>(); set => SetChild(value); }
        public Aspect Aspect { get => Get<Aspect>(); set => Set(value); }
    }

    public class ActivityIndicator : View
    {
        public bool IsRunning { get => Get(false); set => Set(value); }
        public Color? Color { get => Get<Color?>(); set => Set(value); }
    }

    public class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value) => Value = value;
        public bool Value { get; }
    }

    public class CheckBox : View
    {
        public bool IsChecked
        {
            get => Get(false);
            set { if (Set(value)) CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value)); }
        }
        public Color? Color { get => Get<Color?>(); set => Set(value); }
        public event EventHandler<CheckedChangedEventArgs>? CheckedChanged;
    }

    public class DatePicker : View
    {
        public DateTime? Date { get => Get<DateTime?>(DateTime.Today); set => Set(value); }
        public Color? TextColor { get => Get<Color?>(); set => Set(value); }
    }

    public class Picker : View
    {
        public string? Title { get => Get<string?>(); set => Set(value); }
        public Color? TextColor { get => Get<Color?>(); set => Set(value); }
        public IList? ItemsSource { get => Get<IList?>(); set { if (Set(value)) SelectedIndex = -1; } }
        public int SelectedIndex
        {
            get => Get(-1);
            set { if (Set(Math.Clamp(value, -1, (ItemsSource?.Count ?? 0) - 1))) OnPropertyChanged(nameof(SelectedItem)); }
        }
        public object? SelectedItem
        {
            get => SelectedIndex < 0 ? null : ItemsSource![SelectedIndex];
            set => SelectedIndex = ItemsSource?.IndexOf(value) ?? -1;
        }
    }

    public class BoxView : View
    {
        public Color? Color { get => Get<Color?>(); set => Set(value); }
    }

    [ContentProperty("Content")]
    public class ContentView : View
    {
        public View? Content { get => Get<View?>(); set => SetChild(value); }
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(Content);
    }

    [ContentProperty("Content")]
    public class Border : View
    {
        public View? Content { get => Get<View?>(); set => SetChild(value); }
        public Thickness Padding { get => Get<Thickness>(); set => Set(value); }
        public Brush? Stroke { get => Get<Brush?>(); set => Set(value); }
        public double StrokeThickness { get => Get(1d); set => Set(value); }
        public Shape? StrokeShape { get => Get<Shape?>(); set => Set(value); }
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(Content);
    }

    [ContentProperty("Content")]
    public class ScrollView : View
    {
        public View? Content { get => Get<View?>(); set => SetChild(value); }
        public override IReadOnlyList<IVisualTreeElement> GetVisualChildren() => One(Content);
    }
}

namespace Microsoft.Maui.Controls.Shapes
{
    [TypeConverter(typeof(StrokeShapeTypeConverter))]
    public abstract class Shape : View
    {
        public Brush? Fill { get => Get<Brush?>(); set => Set(value); }
    }

    public class RoundRectangle : Shape
    {
        public CornerRadius CornerRadius { get => Get<CornerRadius>(); set => Set(value); }
    }

    public class Ellipse : Shape { }

    /// <summary>XAML's StrokeShape="RoundRectangle 8".</summary>
    public sealed class StrokeShapeTypeConverter : Microsoft.Maui.Converters.StringTypeConverter
    {
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            var parts = ((string)value).Trim().Split(' ', 2);
            // Only RoundRectangle, with an optional corner radius that defaults to zero, and
            // Ellipse are read here, and any other text gives null; MAUI also reads names such as
            // Rectangle and Line and throws on text it cannot read.
            return parts[0] switch
            {
                nameof(RoundRectangle) => new RoundRectangle { CornerRadius = parts.Length < 2 ? default : Microsoft.Maui.Converters.Parse.Corner(parts[1]) },
                nameof(Ellipse) => new Ellipse(),
                _ => null,
            };
        }
    }
}
