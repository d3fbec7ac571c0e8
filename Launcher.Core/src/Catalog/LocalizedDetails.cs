/*
 * Holds per-language bullet lists, copied into read-only arrays at construction so that later
 * changes to the caller's dictionary or lists do not show through. Key lookups ignore case. Get
 * falls back from a full tag to its language prefix, then to English.
 */
using System.Collections;
using System.Collections.ObjectModel;

namespace Launcher.Core.Catalog;

/// <summary>Immutable, non-null, but possibly empty bullet lists keyed by BCP-47 tag.</summary>
public sealed record LocalizedDetails : IReadOnlyDictionary<string, IReadOnlyList<string>>
{
    private readonly IReadOnlyDictionary<string, IReadOnlyList<string>> _values;

    public LocalizedDetails(IReadOnlyDictionary<string, IReadOnlyList<string>> values)
    {
        // ToDictionary throws if two keys differ only in case, because the comparer treats them as
        // equal. A null value list also throws.
        _values = new ReadOnlyDictionary<string, IReadOnlyList<string>>(
            values.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<string>)Array.AsReadOnly(pair.Value.ToArray()), StringComparer.OrdinalIgnoreCase));
    }

    public IReadOnlyList<string> this[string key] => _values[key];
    public IEnumerable<string> Keys => _values.Keys;
    public IEnumerable<IReadOnlyList<string>> Values => _values.Values;
    public int Count => _values.Count;
    public bool ContainsKey(string key) => _values.ContainsKey(key);
    public bool TryGetValue(string key, out IReadOnlyList<string> value) => _values.TryGetValue(key, out value!);
    public IEnumerator<KeyValuePair<string, IReadOnlyList<string>>> GetEnumerator() => _values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Selects exact culture, then language family, then English, else an empty list.</summary>
    public IReadOnlyList<string> Get(string? culture)
    {
        if (!string.IsNullOrWhiteSpace(culture))
        {
            if (TryGetValue(culture, out var exact)) return exact;
            // Splits once on a hyphen or underscore, so "pt-BR" and "pt_BR" both give "pt", and a
            // tag with no separator gives itself.
            var family = culture.Split(['-', '_'], 2)[0];
            if (TryGetValue(family, out var generic)) return generic;
        }
        // Null, blank or unmatched cultures end here. Without an "en" entry the result is an empty
        // list, never null.
        return TryGetValue("en", out var fallback) ? fallback : [];
    }
}
