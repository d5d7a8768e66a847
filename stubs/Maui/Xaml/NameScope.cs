// Part of the headless MAUI stand-in (stubs/Maui): XAML namescopes (one per XAML file or template instance) and FindByName.
using System.Runtime.CompilerServices;

namespace Microsoft.Maui.Controls;

public interface INameScope
{
    void RegisterName(string name, object scopedElement);
    object? FindByName(string name);
}

public sealed class NameScope : INameScope
{
    static readonly ConditionalWeakTable<BindableObject, INameScope> Scopes = new();
    readonly Dictionary<string, object> _names = new();

    /// <summary>
    /// A name registered twice replaces the earlier element in this stub, unlike MAUI, which throws
    /// ArgumentException.
    /// </summary>
    public void RegisterName(string name, object scopedElement) => _names[name] = scopedElement;

    public object? FindByName(string name) => _names.TryGetValue(name, out var element) ? element : null;

    public static void SetNameScope(BindableObject bindable, INameScope value) => Scopes.AddOrUpdate(bindable, value);

    public static INameScope? GetNameScope(BindableObject bindable) => Scopes.TryGetValue(bindable, out var scope) ? scope : null;
}

public static class NameScopeExtensions
{
    public static T FindByName<T>(this Element element, string name)
    {
        for (Element? current = element; current != null; current = current.Parent)
            if (NameScope.GetNameScope(current) is INameScope scope)
                return (T)scope.FindByName(name)!;
        return default!;
    }
}
