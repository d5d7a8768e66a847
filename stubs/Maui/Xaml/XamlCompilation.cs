// Part of the headless MAUI stand-in (stubs/Maui): the XamlCompilation attribute (no effect here).
namespace Microsoft.Maui.Controls.Xaml;

public enum XamlCompilationOptions
{
    Skip = 1 << 0,
    Compile = 1 << 1,
}

/// <summary>
/// Classes only here; MAUI also allows assemblies and modules.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class XamlCompilationAttribute : Attribute
{
    public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) => XamlCompilationOptions = xamlCompilationOptions;

    public XamlCompilationOptions XamlCompilationOptions { get; set; }
}
