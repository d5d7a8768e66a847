// Stands in for MAUI's BindableObject, BindableProperty and bindings (Binding, MultiBinding, converters), evaluated by reflection.
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Dispatching;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Binds by reflection: a binding re-evaluates its path when it is set, when the BindingContext
/// changes and when an INotifyPropertyChanged object on the path raises PropertyChanged, then
/// writes the result to the CLR property or to a value store keyed by name. Unlike MAUI, Mode is
/// never read, so every binding flows from source to target only and ConvertBack is never called.
/// BindableProperty also carries no validation or property-changed callbacks.
/// </summary>
public enum BindingMode { Default, TwoWay, OneWay, OneWayToSource, OneTime }

public interface IValueConverter
{
    object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture);
    object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture);
}

public interface IMultiValueConverter
{
    object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture);
    object?[]? ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture);
}

public sealed class BindableProperty
{
    BindableProperty(string name, Type returnType, Type declaringType, object? defaultValue, bool attached)
    {
        PropertyName = name; ReturnType = returnType; DeclaringType = declaringType; IsAttached = attached;
        DefaultValue = defaultValue ?? (returnType.IsValueType ? Activator.CreateInstance(returnType) : null);
    }

    public string PropertyName { get; }
    public Type ReturnType { get; }
    public Type DeclaringType { get; }
    public object? DefaultValue { get; }
    internal bool IsAttached { get; }

    public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object? defaultValue = null)
        => new(propertyName, returnType, declaringType, defaultValue, false);

    public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object? defaultValue = null)
        => new(propertyName, returnType, declaringType, defaultValue, true);
}

public abstract class BindingBase
{
    public string? StringFormat { get; set; }
    public BindingMode Mode { get; set; }
}

public class Binding : BindingBase
{
    public Binding() { }
    public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter? converter = null,
        object? converterParameter = null, string? stringFormat = null, object? source = null)
    {
        Path = path; Mode = mode; Converter = converter; ConverterParameter = converterParameter; StringFormat = stringFormat; Source = source;
    }
    public string Path { get; set; } = ".";
    public IValueConverter? Converter { get; set; }
    public object? ConverterParameter { get; set; }
    public object? Source { get; set; }
}

/// <summary>One inner binding and no converter: that binding's value.</summary>
[ContentProperty("Bindings")]
public sealed class MultiBinding : BindingBase
{
    public IList<BindingBase> Bindings { get; set; } = new List<BindingBase>();
    public IMultiValueConverter? Converter { get; set; }
    public object? ConverterParameter { get; set; }
}

public enum RelativeBindingSourceMode { Self = 1, FindAncestor, FindAncestorBindingContext }

/// <summary>Binding.Source of {RelativeSource ...}: resolved against the target's parents when the binding applies.</summary>
public sealed class RelativeBindingSource
{
    public RelativeBindingSource(RelativeBindingSourceMode mode, Type? ancestorType = null, int ancestorLevel = 1)
    {
        Mode = mode; AncestorType = ancestorType; AncestorLevel = ancestorLevel;
    }
    public RelativeBindingSourceMode Mode { get; }
    public Type? AncestorType { get; }
    public int AncestorLevel { get; }
    public static RelativeBindingSource Self { get; } = new(RelativeBindingSourceMode.Self);
}

public static class BindableObjectExtensions
{
    public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path, BindingMode mode = BindingMode.Default,
        IValueConverter? converter = null, string? stringFormat = null)
        => self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
}

public class BindableObject : INotifyPropertyChanged
{
    object? _context, _appliedContext;
    bool _contextSet;
    readonly Dictionary<string, object?> _values = new();
    readonly Dictionary<string, BindingEntry> _bindings = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This is always the main dispatcher, where MAUI finds one through the object's handler,
    /// window or current thread.
    /// </summary>
    public IDispatcher Dispatcher => Microsoft.Maui.Dispatching.Dispatcher.Main;

    /// <summary>Set here, or else the parent's.</summary>
    public object? BindingContext
    {
        get => _contextSet ? _context : InheritedContext;
        set { _context = value; _contextSet = true; RefreshContext(); }
    }

    internal virtual object? InheritedContext => null;
    internal virtual IEnumerable<BindableObject> ContextChildren => Array.Empty<BindableObject>();

    /// <summary>When the BindingContext differs from the one last applied: re-applies the bindings and passes it on to children.</summary>
    internal void RefreshContext()
    {
        var ctx = BindingContext;
        if (ReferenceEquals(ctx, _appliedContext)) return;
        _appliedContext = ctx;
        ApplyBindings();
        OnBindingContextChanged();
        OnPropertyChanged(nameof(BindingContext));
        foreach (var child in ContextChildren.ToList())
            if (!child._contextSet) child.RefreshContext();
    }

    protected virtual void OnBindingContextChanged() { }

    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Control properties: value store by CLR property name.</summary>
    internal T Get<T>(T defaultValue = default!, [CallerMemberName] string name = "")
        => _values.TryGetValue(name, out var v) ? (T)v! : defaultValue;

    /// <summary>Stores the value and raises PropertyChanged; false when unchanged.</summary>
    internal bool Set<T>(T value, [CallerMemberName] string name = "")
    {
        if (_values.TryGetValue(name, out var old) && Equals(old, value)) return false;
        _values[name] = value;
        OnPropertyChanged(name);
        return true;
    }

    /// <summary>
    /// Reads a matching non-indexed CLR property by reflection when one exists, else the value
    /// store, whereas MAUI keeps values in its bindable store and CLR properties wrap GetValue.
    /// Attached properties always go to the store.
    /// </summary>
    public object? GetValue(BindableProperty property)
    {
        var p = property.IsAttached ? null : FindProperty(property.PropertyName);
        if (p != null) return p.GetValue(this);
        return _values.TryGetValue(property.PropertyName, out var v) ? v : property.DefaultValue;
    }

    public void SetValue(BindableProperty property, object? value)
    {
        if (property.IsAttached || !SetClr(property.PropertyName, value))
            Set(BindingEvaluator.ConvertTo(value, property.ReturnType), property.PropertyName);
    }

    PropertyInfo? FindProperty(string name)
    {
        for (var t = GetType(); t != null; t = t.BaseType)
        {
            var p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (p != null && p.GetIndexParameters().Length == 0) return p;
        }
        return null;
    }

    bool SetClr(string name, object? value)
    {
        var p = FindProperty(name);
        if (p == null || !p.CanWrite) return false;
        p.SetValue(this, BindingEvaluator.ConvertTo(value, p.PropertyType));
        return true;
    }

    public void SetBinding(BindableProperty targetProperty, BindingBase binding) => SetBinding(targetProperty.PropertyName, binding);

    /// <summary>Stand-in helper (used by the XAML loader): binds the property of that name.</summary>
    public void SetBinding(string propertyName, BindingBase binding)
    {
        if (_bindings.Remove(propertyName, out var old)) old.Detach();
        if (binding is Binding { Source: RelativeBindingSource }) Interlocked.Increment(ref Element.RelativeBindings);
        var entry = new BindingEntry(this, propertyName, binding);
        _bindings[propertyName] = entry;
        entry.Apply();
    }

    internal void ApplyBindings()
    {
        foreach (var b in _bindings.Values.ToList()) b.Apply();
    }

    void SetFromBinding(string name, object? value)
    {
        if (name == nameof(BindingContext)) BindingContext = value;
        else if (!SetClr(name, value)) Set(value, name);
    }

    sealed class BindingEntry
    {
        readonly BindableObject _target;
        readonly string _name;
        readonly BindingBase _binding;
        readonly List<INotifyPropertyChanged> _subscribed = new();

        public BindingEntry(BindableObject target, string name, BindingBase binding) { _target = target; _name = name; _binding = binding; }

        public void Detach()
        {
            foreach (var s in _subscribed) s.PropertyChanged -= OnSourceChanged;
            _subscribed.Clear();
        }

        /// <summary>
        /// Any property change on a watched object re-evaluates the whole binding, not only changes
        /// to the property named on the path as in MAUI.
        /// </summary>
        void OnSourceChanged(object? sender, PropertyChangedEventArgs e) => Apply();

        public void Apply()
        {
            Detach();
            var targetType = _target.FindProperty(_name)?.PropertyType ?? typeof(object);
            object? value;
            if (_binding is MultiBinding mb)
            {
                var values = new object?[mb.Bindings.Count];
                for (var i = 0; i < values.Length; i++)
                    if (mb.Bindings[i] is not Binding inner || !TryEvaluate(inner, mb.Converter == null ? targetType : typeof(object), out values[i])) return;
                value = mb.Converter != null ? mb.Converter.Convert(values, targetType, mb.ConverterParameter, CultureInfo.CurrentUICulture)
                    : values.Length == 1 ? values[0] : string.Join(" ", values);
            }
            else if (_binding is not Binding b || !TryEvaluate(b, targetType, out value)) return;
            if (_binding.StringFormat != null) value = string.Format(CultureInfo.CurrentCulture, _binding.StringFormat, value);
            _target.SetFromBinding(_name, value);
        }

        /// <summary>The path on the source ("." = the source, dotted, with [index]), watching each object on it, then the converter.</summary>
        bool TryEvaluate(Binding b, Type targetType, out object? value)
        {
            value = ResolveSource(b.Source);
            if (value == null) return false;
            var path = string.IsNullOrWhiteSpace(b.Path) ? "." : b.Path.Trim();
            if (path != ".")
                foreach (var part in path.Split('.'))
                {
                    if (value == null) break;
                    if (value is INotifyPropertyChanged npc && !_subscribed.Contains(npc))
                    {
                        npc.PropertyChanged += OnSourceChanged;
                        _subscribed.Add(npc);
                    }
                    value = BindingEvaluator.Step(value, part);
                }
            if (b.Converter != null) value = b.Converter.Convert(value, targetType, b.ConverterParameter, CultureInfo.CurrentUICulture);
            return true;
        }

        object? ResolveSource(object? source)
        {
            if (source is not RelativeBindingSource rel) return source ?? _target.BindingContext;
            if (rel.Mode == RelativeBindingSourceMode.Self) return _target;
            var level = rel.AncestorLevel;
            var ofContext = rel.Mode == RelativeBindingSourceMode.FindAncestorBindingContext;
            for (var e = (_target as Element)?.Parent; e != null; e = e.Parent)
                if (rel.AncestorType!.IsInstanceOfType(ofContext ? e.BindingContext : e) && --level == 0)
                    return ofContext ? e.BindingContext : e;
            return null;
        }
    }
}

/// <summary>Stand-in internals: one step of a binding path, and value conversion to a target type.</summary>
internal static class BindingEvaluator
{
    public static object? Step(object obj, string part)
    {
        var bracket = part.IndexOf('[');
        var name = bracket < 0 ? part : part[..bracket];
        object? current = obj;
        if (name.Length > 0)
        {
            var type = obj.GetType();
            // Public fields are read as well, whereas MAUI binding paths resolve properties only.
            if (type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance) is { } p) current = p.GetValue(obj);
            else if (type.GetField(name, BindingFlags.Public | BindingFlags.Instance) is { } f) current = f.GetValue(obj);
            else return null;
        }
        if (bracket < 0 || current == null) return current;
        var index = part[(bracket + 1)..part.IndexOf(']')];
        // Only integer indexes into IList and string keys into IDictionary are supported, whereas
        // MAUI also uses a type's own indexer.
        if (current is IList list && int.TryParse(index, out var i)) return i >= 0 && i < list.Count ? list[i] : null;
        return current is IDictionary dict && dict.Contains(index) ? dict[index] : null;
    }

    public static object? ConvertTo(object? value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null) return type.IsValueType && target == type ? Activator.CreateInstance(type) : null;
        if (target.IsInstanceOfType(value)) return value;
        if (target == typeof(string)) return System.Convert.ToString(value, CultureInfo.CurrentCulture);
        if (target == typeof(ImageSource)) return value switch { string s => (ImageSource)s, Uri u => ImageSource.FromUri(u), _ => null };
        if (value is string text && TypeDescriptor.GetConverter(target) is { } converter && converter.CanConvertFrom(typeof(string)))
            return converter.ConvertFromInvariantString(text);
        if (target == typeof(Brush) && value is Microsoft.Maui.Graphics.Color c) return new SolidColorBrush(c);
        try { return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture); }
        catch { return type.IsValueType ? Activator.CreateInstance(type) : null; }
    }
}
