// Part of the headless MAUI stand-in (stubs/Maui): XAML resource dictionary with merged dictionaries.
using System.Collections;

namespace Microsoft.Maui.Controls;

public class ResourceDictionary : IDictionary<string, object>
{
    readonly Dictionary<string, object> _items = new();

    public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();

    /// <summary>
    /// Setting Source loads nothing here; in MAUI it loads the XAML dictionary found there.
    /// </summary>
    public Uri? Source { get; set; }

    public object this[string key]
    {
        get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The resource '{key}' is not present in the dictionary.");
        set => _items[key] = value;
    }

    public bool TryGetValue(string key, out object value)
    {
        if (_items.TryGetValue(key, out value!))
            return true;
        foreach (var merged in MergedDictionaries.Reverse())
            if (merged.TryGetValue(key, out value))
                return true;
        value = null!;
        return false;
    }

    public bool ContainsKey(string key) => TryGetValue(key, out _);

    public void Add(string key, object value) => _items.Add(key, value);

    public bool Remove(string key) => _items.Remove(key);

    public ICollection<string> Keys => _items.Keys;
    public ICollection<object> Values => _items.Values;
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Clear() => _items.Clear();
    public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
    public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_items).Contains(item);
    public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)_items).CopyTo(array, arrayIndex);
    public bool Remove(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)_items).Remove(item);
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
