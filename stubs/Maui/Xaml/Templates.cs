// Part of the headless MAUI stand-in (stubs/Maui): DataTemplate, Style and Setter as XAML builds them.
namespace Microsoft.Maui.Controls;

public class DataTemplate
{
    readonly Func<object>? _loadTemplate;

    public DataTemplate()
    {
    }

    public DataTemplate(Type type) => _loadTemplate = () => Activator.CreateInstance(type)!;

    public DataTemplate(Func<object> loadTemplate) => _loadTemplate = loadTemplate;

    public object CreateContent() => _loadTemplate?.Invoke() ?? throw new InvalidOperationException("The DataTemplate has no content.");
}

[ContentProperty(nameof(Setters))]
public class Style
{
    /// <summary>
    /// A null target type is accepted here, unlike MAUI, which throws ArgumentNullException.
    /// </summary>
    public Style(Type targetType) => TargetType = targetType;

    public Type TargetType { get; }

    public IList<Setter> Setters { get; } = new List<Setter>();
}

public class Setter
{
    public BindableProperty? Property { get; set; }

    public object? Value { get; set; }
}
