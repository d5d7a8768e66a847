// Part of the headless MAUI stand-in (stubs/Maui): run-time XAML loader that builds an x:Class's tree from its embedded XAML.
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls.Xaml;

/// <summary>Called by the generated InitializeComponent(): builds the XAML onto the existing root and returns its namescope.</summary>
public static class XamlLoader
{
    const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";
    const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
    const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly object Skip = new();
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    static readonly ConcurrentDictionary<(Assembly, string), XElement> Documents = new();
    static readonly ConcurrentDictionary<(Assembly, string), Type?> Types = new();

    // Objects being built, innermost first: where {StaticResource} looks before Application.Current.Resources.
    sealed record Node(object Value, Node? Parent);

    // Root: the x:Class instance whose methods handle events; Scope: the namescope of this XAML file or template instance.
    sealed record Context(object Root, Assembly Assembly, string Resource, INameScope Scope);

    // A dictionary loaded through Source= with its own x:Class still sees the dictionaries that include it.
    [ThreadStatic] static Node? _includingNodes;

    public static INameScope Load(object root, string resourceName)
    {
        var parents = _includingNodes;
        _includingNodes = null;
        var assembly = root.GetType().Assembly;
        var scope = new NameScope();
        if (root is BindableObject bindable)
            NameScope.SetNameScope(bindable, scope);
        Build(Document(assembly, resourceName), root, new Context(root, assembly, resourceName, scope), parents);
        return scope;
    }

    static XElement Document(Assembly assembly, string resource) => Documents.GetOrAdd((assembly, resource), key =>
    {
        using var stream = key.Item1.GetManifestResourceStream(key.Item2)
            ?? throw new FileNotFoundException($"XAML resource '{key.Item2}' is not embedded in {key.Item1.GetName().Name}.");
        var root = XDocument.Load(stream, LoadOptions.SetLineInfo).Root!;
        root.AddAnnotation(key.Item1);
        return root;
    });

    static object Build(XElement el, object? instance, Context ctx, Node? parents)
    {
        var name = el.Name;
        if (name.NamespaceName == XNs && name.LocalName == "Array")
            return BuildArray(el, ctx, parents);
        if (name.NamespaceName == MauiNs && name.LocalName == "DataTemplate")
        {
            var content = el.Elements().FirstOrDefault(e => !e.Name.LocalName.Contains('.'));
            return content == null ? new DataTemplate() : new DataTemplate(() => BuildTemplate(content, ctx, parents));
        }

        var type = instance?.GetType() ?? ResolveType(name.NamespaceName, name.LocalName, ctx.Assembly);
        if (type == null)
            return Unsupported(el, ctx, $"unknown element {name.LocalName}");

        if (instance == null)
        {
            if (!el.HasElements && (type == typeof(string) || el.Value.Trim().Length > 0) && ContentProperty(type) == null)
                return ConvertText(type == typeof(string) ? el.Value : el.Value.Trim(), type, null, el);
            try
            {
                if (type == typeof(Style))
                    instance = new Style(ResolveTypeName(el.Attribute("TargetType")?.Value ?? "", el) ?? typeof(object));
                else if (type == typeof(ResourceDictionary) && el.Attribute("Source") is { } source)
                    instance = LoadSourced(source.Value, ctx, parents);
                else
                    instance = Create(type, el);
            }
            catch (Exception e)
            {
                return Unsupported(el, ctx, $"cannot create {type.Name}: {(e.InnerException ?? e).Message}");
            }
        }

        var self = new Node(instance, parents);
        foreach (var attr in el.Attributes())
        {
            if (attr.IsNamespaceDeclaration)
                continue;
            if (attr.Name.NamespaceName == XNs)
            {
                if (attr.Name.LocalName == "Name")
                {
                    ctx.Scope.RegisterName(attr.Value, instance);
                    if (instance is Element element)
                        element.StyleId = attr.Value;
                }
                continue;
            }
            if (instance is Style && attr.Name.LocalName == "TargetType" || instance is ResourceDictionary && attr.Name.LocalName == "Source")
                continue;
            if (instance is Setter setter)
            {
                SetSetter(setter, el, ctx, parents);
                continue;
            }
            SetAttribute(instance, attr, el, ctx, self);
        }

        var contentProperty = ContentProperty(type);
        foreach (var node in el.Nodes())
        {
            if (node is XText text && contentProperty != null && text.Value.Trim().Length > 0)
                Assign(instance, contentProperty, ConvertText(text.Value.Trim(), contentProperty.PropertyType, contentProperty, el));
            if (node is not XElement child)
                continue;
            var dot = child.Name.LocalName.IndexOf('.');
            if (dot > 0)
            {
                SetPropertyElement(instance, child, child.Name.LocalName[(dot + 1)..], ctx, self);
                continue;
            }
            var value = Build(child, null, ctx, self);
            if (instance is ResourceDictionary dictionary)
                AddResource(dictionary, child, value);
            else if (contentProperty != null)
                SetOrAdd(instance, contentProperty, value);
            else if (value != Skip)
                AddItem(instance, value);
        }
        return instance;
    }

    // Parameterless, or (as MAUI's [Parameter] constructors, e.g. LinearItemsLayout) by attributes named as the parameters.
    static object Create(Type type, XElement el)
    {
        if (type.IsValueType || type.GetConstructor(Type.EmptyTypes) != null)
            return Activator.CreateInstance(type)!;
        foreach (var ctor in type.GetConstructors())
        {
            var args = ctor.GetParameters().Select(p => el.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, p.Name, StringComparison.OrdinalIgnoreCase)) is { } a
                ? ConvertText(a.Value, p.ParameterType, null, el) : Skip).ToArray();
            if (args.Length > 0 && !args.Contains(Skip))
                return ctor.Invoke(args);
        }
        throw new MissingMethodException(type.FullName, ".ctor");
    }

    static object BuildTemplate(XElement content, Context ctx, Node? parents)
    {
        var scope = new NameScope();
        var value = Build(content, null, ctx with { Scope = scope }, parents);
        if (value is BindableObject bindable)
            NameScope.SetNameScope(bindable, scope);
        return value == Skip ? null! : value;
    }

    static object BuildArray(XElement el, Context ctx, Node? parents)
    {
        var typeText = el.Attribute("Type")?.Value ?? "";
        var itemType = (typeText.StartsWith('{') ? Markup(typeText, el, ctx, parents) : ResolveTypeName(typeText, el)) as Type ?? typeof(object);
        var items = el.Elements().Select(e => Coerce(Build(e, null, ctx, parents), itemType, null, el)).Where(v => v != Skip).ToList();
        var array = Array.CreateInstance(itemType, items.Count);
        for (var i = 0; i < items.Count; i++)
            array.SetValue(items[i], i);
        return array;
    }

    static ResourceDictionary LoadSourced(string source, Context ctx, Node? parents)
    {
        var path = source.StartsWith('/') ? source.TrimStart('/') : CombinePath(ctx.Resource, source);
        var xml = Document(ctx.Assembly, path);
        ResourceDictionary dictionary;
        var classType = xml.Attribute(XName.Get("Class", XNs)) is { } cls ? Find(cls.Value, ctx.Assembly) : null;
        if (classType != null)
        {
            _includingNodes = parents;
            try { dictionary = (ResourceDictionary)Activator.CreateInstance(classType)!; }
            finally { _includingNodes = null; }
        }
        else
        {
            dictionary = new ResourceDictionary();
            Build(xml, dictionary, new Context(dictionary, ctx.Assembly, path, new NameScope()), parents);
        }
        dictionary.Source = new Uri(source, UriKind.RelativeOrAbsolute);
        return dictionary;
    }

    static string CombinePath(string resource, string relative)
    {
        var parts = resource.Split('/').SkipLast(1).ToList();
        foreach (var part in relative.Split('/'))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part != "." && part.Length > 0) parts.Add(part);
        }
        return string.Join('/', parts);
    }

    static void AddResource(ResourceDictionary dictionary, XElement child, object value)
    {
        var key = child.Attribute(XName.Get("Key", XNs))?.Value ?? (value as Style)?.TargetType.FullName;
        if (value != Skip && key != null)
            dictionary[key] = value;
    }

    // Attribute: event, attached property (Owner.Prop), or property (literal text or markup extension).
    static void SetAttribute(object instance, XAttribute attr, XElement el, Context ctx, Node self)
    {
        var member = attr.Name.LocalName;
        var dot = member.IndexOf('.');
        if (dot > 0)
        {
            var ns = attr.Name.Namespace == XNamespace.None ? el.GetDefaultNamespace() : attr.Name.Namespace;
            var owner = ResolveType(ns.NamespaceName, member[..dot], ctx.Assembly);
            var setter = owner?.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m => m.Name == "Set" + member[(dot + 1)..]
                && m.GetParameters().Length == 2 && m.GetParameters()[0].ParameterType.IsInstanceOfType(instance));
            var valueType = setter?.GetParameters()[1].ParameterType;
            var value = valueType == null ? Skip : Coerce(Value(attr.Value, valueType, null, el, ctx, self), valueType, null, el);
            if (value != Skip)
                setter!.Invoke(null, new[] { instance, value });
            return;
        }

        var type = instance.GetType();
        if (type.GetEvent(member) is { } ev)
        {
            BindEvent(instance, ev, attr.Value, ctx, el);
            return;
        }
        if (FindProperty(type, member) is { } property)
            Assign(instance, property, Value(attr.Value, property.PropertyType, property, el, ctx, self));
    }

    static void BindEvent(object target, EventInfo ev, string handler, Context ctx, XElement el)
    {
        for (var t = ctx.Root.GetType(); t != null; t = t.BaseType)
            foreach (var method in t.GetMethods(AnyInstance | BindingFlags.Static).Where(m => m.Name == handler))
            {
                var del = method.IsStatic
                    ? Delegate.CreateDelegate(ev.EventHandlerType!, method, false)
                    : Delegate.CreateDelegate(ev.EventHandlerType!, ctx.Root, method, false);
                if (del != null)
                {
                    ev.AddEventHandler(target, del);
                    return;
                }
            }
        // This throws an XmlException when no handler fits, where MAUI reports a handler it cannot
        // bind as a XamlParseException.
        throw new XmlException($"{Where(ctx, el)}: {ctx.Root.GetType().FullName} has no method {handler} matching the event {ev.Name}.");
    }

    static void SetSetter(Setter setter, XElement el, Context ctx, Node? parents)
    {
        if (setter.Property == null && el.Attribute("Property")?.Value is { } name)
        {
            Type? style = null;
            for (var n = parents; n != null && style == null; n = n.Parent)
                style = (n.Value as Style)?.TargetType;
            var dot = name.IndexOf('.');
            var owner = dot > 0 ? ResolveTypeName(name[..dot], el) : style;
            var field = owner?.GetField(name[(dot + 1)..] + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy);
            setter.Property = field?.GetValue(null) as BindableProperty;
        }
        if (setter.Value == null && el.Attribute("Value")?.Value is { } text)
        {
            var value = Value(text, setter.Property?.ReturnType ?? typeof(object), null, el, ctx, new Node(setter, parents));
            if (value != Skip)
                setter.Value = value;
        }
    }

    // <Type.Property> children: one value set, or each child added to a collection property.
    static void SetPropertyElement(object instance, XElement propertyElement, string name, Context ctx, Node self)
    {
        var property = FindProperty(instance.GetType(), name);
        if (property == null)
        {
            Unsupported(propertyElement, ctx, $"no property {name} on {instance.GetType().Name}");
            return;
        }
        if (!propertyElement.HasElements && propertyElement.Value.Trim().Length > 0)
        {
            Assign(instance, property, ConvertText(propertyElement.Value.Trim(), property.PropertyType, property, propertyElement));
            return;
        }
        foreach (var child in propertyElement.Elements())
        {
            var value = Build(child, null, ctx, self);
            if (property.PropertyType == typeof(ResourceDictionary) && value is not ResourceDictionary && property.GetValue(instance) is ResourceDictionary resources)
                AddResource(resources, child, value);
            else
                SetOrAdd(instance, property, value);
        }
    }

    static void SetOrAdd(object instance, PropertyInfo property, object value)
    {
        if (value == Skip)
            return;
        if (!(value is BindingBase && instance is BindableObject) && !property.PropertyType.IsInstanceOfType(value)
            && property.GetValue(instance) is IEnumerable collection and not string && HasAdd(collection))
            AddItem(collection, value);
        else
            Assign(instance, property, value);
    }

    static void Assign(object instance, PropertyInfo property, object value)
    {
        if (value == Skip)
            return;
        if (value is BindingBase binding && !typeof(BindingBase).IsAssignableFrom(property.PropertyType))
        {
            (instance as BindableObject)?.SetBinding(property.Name, binding);
            return;
        }
        value = Coerce(value, property.PropertyType, property, null);
        if (value == Skip)
            return;
        if (property.SetMethod is { IsPublic: true })
            property.SetValue(instance, value);
        else if (value is ResourceDictionary source && property.GetValue(instance) is ResourceDictionary target)
        {
            foreach (var pair in source)
                target[pair.Key] = pair.Value;
            foreach (var merged in source.MergedDictionaries)
                target.MergedDictionaries.Add(merged);
        }
        else if (value is IEnumerable items && property.GetValue(instance) is IEnumerable collection and not string && HasAdd(collection))
        {
            (collection as IList)?.Clear();
            foreach (var item in items)
                AddItem(collection, item);
        }
    }

    static bool HasAdd(object collection)
        => collection is IList || collection.GetType().GetMethods().Any(m => m.Name == "Add" && m.GetParameters().Length == 1);

    static void AddItem(object collection, object item)
    {
        foreach (var add in collection.GetType().GetMethods().Where(m => m.Name == "Add" && m.GetParameters().Length == 1))
        {
            var converted = Coerce(item, add.GetParameters()[0].ParameterType, null, null);
            if (converted != Skip)
            {
                add.Invoke(collection, new[] { converted });
                return;
            }
        }
        (collection as IList)?.Add(item);
    }

    // A property's value from attribute text: "{}literal", a markup extension, or text converted to the property type.
    static object Value(string text, Type type, PropertyInfo? property, XElement el, Context ctx, Node? parents)
    {
        if (text.StartsWith("{}"))
            return ConvertText(text[2..], type, property, el);
        if (text.StartsWith('{'))
            return Markup(text, el, ctx, parents);
        return ConvertText(text, type, property, el);
    }

    static object Markup(string text, XElement el, Context ctx, Node? parents)
    {
        var (name, args) = ParseMarkup(text);
        object Arg(int i) => args[i].Quoted || !args[i].Value.StartsWith('{') ? args[i].Value : Markup(args[i].Value, el, ctx, parents);
        object? Positional() => args.Count > 0 && args[0].Key == null ? Arg(0) : null;
        var local = name[(name.IndexOf(':') + 1)..];
        switch (local)
        {
            case "Binding":
                var binding = new Binding();
                for (var i = 0; i < args.Count; i++)
                {
                    var value = Arg(i);
                    if (value == Skip)
                        return Skip;
                    if (FindProperty(typeof(Binding), args[i].Key ?? "Path") is { } property)
                    {
                        value = Coerce(value, property.PropertyType, property, el);
                        if (value != Skip)
                            property.SetValue(binding, value);
                    }
                }
                return binding;
            case "StaticResource":
                var key = Positional() as string ?? args.FirstOrDefault(a => a.Key == "Key").Value;
                // A key found in no enclosing dictionary and not in Application.Current.Resources
                // goes through Unsupported and leaves the property unset. MAUI fails the load with
                // a XamlParseException instead.
                return key != null && FindResource(key, parents, out var resource) ? resource! : Unsupported(el, ctx, $"no resource '{key}'");
            case "Type":
                return (Positional() is string typeName ? ResolveTypeName(typeName, el) : null) ?? Skip;
            case "DataTemplate":
                return Positional() is string templateType && ResolveTypeName(templateType, el) is { } t ? new DataTemplate(t) : Skip;
            case "RelativeSource":
                var ancestor = args.FirstOrDefault(a => a.Key == "AncestorType").Value is { } at ? Markup(at, el, ctx, parents) as Type : null;
                var modeText = Positional() as string ?? args.FirstOrDefault(a => a.Key == "Mode").Value;
                var mode = modeText != null ? Enum.Parse<RelativeBindingSourceMode>(modeText, true)
                    : typeof(Element).IsAssignableFrom(ancestor) ? RelativeBindingSourceMode.FindAncestor : RelativeBindingSourceMode.FindAncestorBindingContext;
                var level = args.FirstOrDefault(a => a.Key == "AncestorLevel").Value is { } lv ? int.Parse(lv, Invariant) : 1;
                return mode == RelativeBindingSourceMode.Self ? RelativeBindingSource.Self : new RelativeBindingSource(mode, ancestor, level);
            // Only Binding, StaticResource, Type, DataTemplate and RelativeSource are built here.
            // DynamicResource, x:Static, x:Reference, x:Null, OnPlatform, OnIdiom and the other
            // MAUI markup extensions all return Skip, so the property they target stays unset,
            // while MAUI evaluates them.
            default:
                return Skip;
        }
    }

    static (string Name, List<(string? Key, string Value, bool Quoted)> Args) ParseMarkup(string text)
    {
        var body = text.Trim()[1..^1].Trim();
        var space = body.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
        var name = space < 0 ? body : body[..space];
        var args = new List<(string?, string, bool)>();
        if (space < 0)
            return (name, args);
        var current = new StringBuilder();
        string? key = null;
        int depth = 0;
        bool quoted = false, wasQuoted = false;
        foreach (var c in body[(space + 1)..] + ",")
        {
            if (c == '\'')
            {
                quoted = !quoted;
                if (depth > 0) current.Append(c);
                else wasQuoted = true;
                continue;
            }
            if (!quoted && c == '{') depth++;
            if (!quoted && c == '}') depth--;
            if (!quoted && depth == 0 && c == '=' && key == null)
            {
                key = current.ToString().Trim();
                current.Clear();
                wasQuoted = false;
                continue;
            }
            if (!quoted && depth == 0 && c == ',')
            {
                var value = wasQuoted ? current.ToString() : current.ToString().Trim();
                if (key != null || value.Length > 0 || wasQuoted)
                    args.Add((key, value, wasQuoted));
                key = null;
                wasQuoted = false;
                current.Clear();
                continue;
            }
            if (quoted || !wasQuoted)
                current.Append(c);
        }
        return (name, args);
    }

    static bool FindResource(string key, Node? parents, out object? value)
    {
        for (var n = parents; n != null; n = n.Parent)
        {
            var resources = n.Value as ResourceDictionary
                ?? n.Value.GetType().GetProperty("Resources", BindingFlags.Public | BindingFlags.Instance)?.GetValue(n.Value) as ResourceDictionary;
            if (resources != null && resources.TryGetValue(key, out value))
                return true;
        }
        value = null;
        return Application.Current?.Resources is { } app && app.TryGetValue(key, out value);
    }

    // A value already built (resource, element, markup result) fitted to a target type.
    static object Coerce(object? value, Type type, PropertyInfo? property, XElement? el)
    {
        if (value == null)
            return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Skip : null!;
        if (value == Skip || type.IsInstanceOfType(value))
            return value;
        if (value is string text)
            return ConvertText(text, type, property, el);
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (Implicit(value.GetType(), target) is { } op)
            return op.Invoke(null, new[] { value })!;
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(target) && !target.IsEnum)
            try { return Convert.ChangeType(value, target, Invariant); } catch (Exception) { }
        return Skip;
    }

    static MethodInfo? Implicit(Type from, Type to)
        => from.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(to.GetMethods(BindingFlags.Public | BindingFlags.Static))
            .FirstOrDefault(m => m.Name == "op_Implicit" && to.IsAssignableFrom(m.ReturnType) && m.GetParameters()[0].ParameterType.IsAssignableFrom(from));

    // Attribute or element text converted to the target type; Skip when it can't be (the property stays unset).
    static object ConvertText(string text, Type type, PropertyInfo? property, XElement? el)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        try
        {
            if (t == typeof(string) || t == typeof(object))
                return text;
            var s = text.Trim();
            if (t.IsEnum)
                return Enum.Parse(t, s.Replace('|', ','), true);
            if (t == typeof(bool))
                return bool.Parse(s);
            if (t.IsPrimitive || t == typeof(decimal))
                return Convert.ChangeType(s, t, Invariant);
            if (t == typeof(Type))
                return (el != null ? ResolveTypeName(s, el) : null) ?? Skip;
            if (t == typeof(Color))
                return ParseColor(s);
            if (t.IsAssignableFrom(typeof(SolidColorBrush)) && t != typeof(object))
                return new SolidColorBrush(ParseColor(s));
            if (t == typeof(Thickness))
                return Numbers(s) switch { [var u] => new Thickness(u), [var h, var v] => new Thickness(h, v), [var l, var tp, var r, var b] => new Thickness(l, tp, r, b), _ => Skip };
            if (t == typeof(CornerRadius))
                return Numbers(s) switch { [var u] => new CornerRadius(u), [var a, var b, var c, var d] => new CornerRadius(a, b, c, d), _ => Skip };
            if (t == typeof(GridLength))
                return ParseGridLength(s);
            if (t == typeof(RowDefinitionCollection))
            {
                var rows = new RowDefinitionCollection();
                foreach (var part in s.Split(','))
                    rows.Add(new RowDefinition(ParseGridLength(part)));
                return rows;
            }
            if (t == typeof(ColumnDefinitionCollection))
            {
                var columns = new ColumnDefinitionCollection();
                foreach (var part in s.Split(','))
                    columns.Add(new ColumnDefinition(ParseGridLength(part)));
                return columns;
            }
            if (t.IsAssignableFrom(typeof(RoundRectangle)) && s.StartsWith("RoundRectangle"))
            {
                var shape = new RoundRectangle();
                if (s.Length > "RoundRectangle".Length && ConvertText(s["RoundRectangle".Length..], typeof(CornerRadius), null, el) is CornerRadius radius)
                    shape.CornerRadius = radius;
                return shape;
            }
            if (t == typeof(ImageSource))
                return Uri.TryCreate(s, UriKind.Absolute, out var uri) && uri.Scheme != "file" ? ImageSource.FromUri(uri) : ImageSource.FromFile(s);
            if (t == typeof(Uri))
                return new Uri(s, UriKind.RelativeOrAbsolute);
            var named = (object?)t.GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) is FieldInfo f && t.IsAssignableFrom(f.FieldType) ? f.GetValue(null)
                : t.GetProperty(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) is PropertyInfo p && t.IsAssignableFrom(p.PropertyType) ? p.GetValue(null) : null;
            if (named != null)
                return named;
            var converter = property?.GetCustomAttribute<TypeConverterAttribute>() is { } attr
                ? (TypeConverter?)Activator.CreateInstance(Type.GetType(attr.ConverterTypeName)!)
                : TypeDescriptor.GetConverter(t);
            if (converter != null && converter.CanConvertFrom(typeof(string)))
                return converter.ConvertFromInvariantString(s) ?? Skip;
        }
        catch (Exception)
        {
        }
        // Text that no branch above can convert, including a parse that throws, ends here as Skip,
        // and the property keeps its default. MAUI treats a value it cannot convert as a
        // XamlParseException.
        return Skip;
    }

    static double[] Numbers(string s)
        => s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, Invariant)).ToArray();

    static GridLength ParseGridLength(string s)
    {
        s = s.Trim();
        if (s.Equals("Auto", StringComparison.OrdinalIgnoreCase))
            return GridLength.Auto;
        if (s.EndsWith('*'))
            return new GridLength(s.Length == 1 ? 1 : double.Parse(s[..^1], Invariant), GridUnitType.Star);
        return new GridLength(double.Parse(s, Invariant), GridUnitType.Absolute);
    }

    static Color ParseColor(string s)
        => typeof(Colors).GetField(s, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null) as Color ?? Color.FromArgb(s);

    static PropertyInfo? FindProperty(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) is { } property)
                return property;
        return null;
    }

    static PropertyInfo? ContentProperty(Type type)
    {
        for (var t = type; t != null; t = t.BaseType)
            if (t.GetCustomAttribute<ContentPropertyAttribute>(false) is { } attr)
                return FindProperty(type, attr.Name);
        return type == typeof(MultiBinding) ? FindProperty(type, nameof(MultiBinding.Bindings)) : null;
    }

    // "prefix:Name" or "Name" (default namespace) as written in the XAML at el.
    static Type? ResolveTypeName(string qualified, XElement el)
    {
        var colon = qualified.IndexOf(':');
        var ns = colon < 0 ? el.GetDefaultNamespace() : el.GetNamespaceOfPrefix(qualified[..colon]);
        return ns == null ? null : ResolveType(ns.NamespaceName, qualified[(colon + 1)..], FindAssembly(el));
    }

    // The assembly that embeds the document: searched first for clr-namespace types.
    static Assembly FindAssembly(XElement el) => el.Document?.Root?.Annotation<Assembly>() ?? typeof(XamlLoader).Assembly;

    static Type? ResolveType(string ns, string name, Assembly assembly) => Types.GetOrAdd((assembly, ns + "|" + name), _ =>
    {
        if (ns == XNs)
            return name == "Type" ? typeof(Type) : Type.GetType("System." + name);
        if (ns == MauiNs)
            return Find("Microsoft.Maui.Controls." + name, assembly) ?? Find("Microsoft.Maui.Controls.Shapes." + name, assembly)
                ?? Find("Microsoft.Maui.Graphics." + name, assembly) ?? Find("Microsoft.Maui." + name, assembly);
        if (ns.StartsWith("clr-namespace:") || ns.StartsWith("using:"))
            return Find(ns[(ns.IndexOf(':') + 1)..].Split(';')[0] + "." + name, assembly);
        return null;
    });

    static Type? Find(string fullName, Assembly assembly)
        => assembly.GetType(fullName) ?? typeof(Element).Assembly.GetType(fullName) ?? typeof(Color).Assembly.GetType(fullName)
            ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);

    /// <summary>
    /// Every call here logs the problem with Debug.WriteLine and returns Skip, so the element or
    /// value is left out and loading goes on. MAUI's loader instead throws a XamlParseException for
    /// an unknown element, a type it cannot create, a missing property or a StaticResource key it
    /// cannot find.
    /// </summary>
    static object Unsupported(XElement el, Context ctx, string what)
    {
        Debug.WriteLine($"XAML {Where(ctx, el)}: {what}; left out.");
        return Skip;
    }

    static string Where(Context ctx, XElement el) => $"{ctx.Resource}({((IXmlLineInfo)el).LineNumber})";
}
