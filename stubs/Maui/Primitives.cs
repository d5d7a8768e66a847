// Stands in for MAUI's value types (Thickness, CornerRadius, GridLength, LayoutOptions, Keyboard, Brush, enums) and their XAML type converters.
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui
{
    [TypeConverter(typeof(Converters.ThicknessTypeConverter))]
    public record struct Thickness(double Left, double Top, double Right, double Bottom)
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize) { }
        public Thickness(double horizontalSize, double verticalSize) : this(horizontalSize, verticalSize, horizontalSize, verticalSize) { }
        public static implicit operator Thickness(double uniformSize) => new(uniformSize);
    }

    [TypeConverter(typeof(Converters.CornerRadiusTypeConverter))]
    public record struct CornerRadius(double TopLeft, double TopRight, double BottomLeft, double BottomRight)
    {
        public CornerRadius(double uniformRadius) : this(uniformRadius, uniformRadius, uniformRadius, uniformRadius) { }
        public static implicit operator CornerRadius(double uniformRadius) => new(uniformRadius);
    }

    public enum GridUnitType { Absolute, Star, Auto }

    [TypeConverter(typeof(Converters.GridLengthTypeConverter))]
    public readonly record struct GridLength(double Value, GridUnitType GridUnitType)
    {
        public GridLength(double value) : this(value, GridUnitType.Absolute) { }
        public static GridLength Auto => new(1, GridUnitType.Auto);
        public static GridLength Star => new(1, GridUnitType.Star);
        public static implicit operator GridLength(double absoluteValue) => new(absoluteValue);
    }

    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum LineBreakMode { NoWrap, WordWrap, TailTruncation }
    public enum TextAlignment { Start, Center, End, Justify }
    public enum ReturnType { Default, Done, Go, Next, Search, Send }
}

namespace Microsoft.Maui.Converters
{
    static class Parse
    {
        public static double[] Numbers(string text) => text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Four numbers set each corner; two or three use the first for all, and none gives zero,
        /// where MAUI's converter accepts only one or four.
        /// </summary>
        public static CornerRadius Corner(string text) => Numbers(text) switch
        {
            [var a, var b, var c, var d] => new CornerRadius(a, b, c, d),
            [var u, ..] => new CornerRadius(u),
            _ => default,
        };

        public static GridLength Length(string text)
        {
            text = text.Trim();
            if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return GridLength.Auto;
            if (!text.EndsWith('*')) return new GridLength(double.Parse(text, CultureInfo.InvariantCulture));
            return new GridLength(text.Length == 1 ? 1 : double.Parse(text[..^1], CultureInfo.InvariantCulture), GridUnitType.Star);
        }
    }

    /// <summary>Base of the stand-in's XAML converters: from string only.</summary>
    public abstract class StringTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);
    }

    public sealed class ThicknessTypeConverter : StringTypeConverter
    {
        /// <summary>
        /// Commas only: one number is uniform, two are horizontal then vertical, four are left,
        /// top, right, bottom; three or more than four take the first as uniform and an empty
        /// string gives zero, where MAUI's converter throws.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => Parse.Numbers((string)value) switch
        {
            [var h, var v] => new Thickness(h, v),
            [var l, var t, var r, var b] => new Thickness(l, t, r, b),
            [var u, ..] => new Thickness(u),
            _ => default(Thickness),
        };
    }

    public sealed class CornerRadiusTypeConverter : StringTypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => Parse.Corner((string)value);
    }

    public sealed class GridLengthTypeConverter : StringTypeConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => Parse.Length((string)value);
    }
}

namespace Microsoft.Maui.Controls
{
    [TypeConverter(typeof(LayoutOptionsConverter))]
    public readonly record struct LayoutOptions(LayoutAlignment Alignment, bool Expands)
    {
        public static readonly LayoutOptions Start = new(LayoutAlignment.Start, false);
        public static readonly LayoutOptions Center = new(LayoutAlignment.Center, false);
        public static readonly LayoutOptions End = new(LayoutAlignment.End, false);
        public static readonly LayoutOptions Fill = new(LayoutAlignment.Fill, false);
        public static readonly LayoutOptions StartAndExpand = new(LayoutAlignment.Start, true);
        public static readonly LayoutOptions CenterAndExpand = new(LayoutAlignment.Center, true);
        public static readonly LayoutOptions EndAndExpand = new(LayoutAlignment.End, true);
        public static readonly LayoutOptions FillAndExpand = new(LayoutAlignment.Fill, true);
    }

    public enum LayoutAlignment { Start, Center, End, Fill }

    public sealed class LayoutOptionsConverter : Microsoft.Maui.Converters.StringTypeConverter
    {
        /// <summary>
        /// Matches a field name exactly, case included; an unknown name gives null, where MAUI's
        /// converter throws.
        /// </summary>
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => typeof(LayoutOptions).GetField(((string)value).Trim())?.GetValue(null);
    }

    [TypeConverter(typeof(KeyboardTypeConverter))]
    public sealed class Keyboard
    {
        /// <summary>
        /// Each keyboard is only a name; MAUI's Keyboard.Create and its flags are absent.
        /// </summary>
        Keyboard(string name) => Name = name;
        string Name { get; }
        public override string ToString() => Name;
        public static Keyboard Default { get; } = new(nameof(Default));
        public static Keyboard Email { get; } = new(nameof(Email));
        public static Keyboard Numeric { get; } = new(nameof(Numeric));
        public static Keyboard Text { get; } = new(nameof(Text));
        public static Keyboard Telephone { get; } = new(nameof(Telephone));
        public static Keyboard Url { get; } = new(nameof(Url));
        public static Keyboard Chat { get; } = new(nameof(Chat));
        public static Keyboard Plain { get; } = new(nameof(Plain));
    }

    public sealed class KeyboardTypeConverter : Microsoft.Maui.Converters.StringTypeConverter
    {
        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
            => typeof(Keyboard).GetProperty(((string)value).Trim())?.GetValue(null);
    }

    [TypeConverter(typeof(BrushTypeConverter))]
    public abstract class Brush
    {
        public static implicit operator Brush(Color color) => new SolidColorBrush(color);
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) => Color = color;
        public Color? Color { get; set; }
    }

    /// <summary>Background="#111111" or a color name.</summary>
    public sealed class BrushTypeConverter : Microsoft.Maui.Converters.StringTypeConverter
    {
        /// <summary>
        /// Solid colors only: a Colors name matched ignoring case, else a hex value through
        /// Color.FromArgb; MAUI's converter also reads gradient strings.
        /// </summary>
        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            var text = ((string)value).Trim();
            var named = typeof(Colors).GetField(text, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.IgnoreCase);
            return new SolidColorBrush(named?.GetValue(null) as Color ?? Color.FromArgb(text));
        }
    }
}
