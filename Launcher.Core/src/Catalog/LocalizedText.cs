/*
 * Maps language tags to single strings by copying the input into a case-insensitive read-only
 * dictionary. Get resolves a culture with the same fallback chain as LocalizedDetails.
 */
using System.Collections;
using System.Collections.ObjectModel;

namespace Launcher.Core.Catalog;

/// <summary>Immutable, non-null string map keyed by BCP-47 language tag.</summary>
public sealed record LocalizedText : IReadOnlyDictionary<string, string>
{
    private readonly IReadOnlyDictionary<string, string> _values;

    public LocalizedText(IReadOnlyDictionary<string, string> values)
    {
        // The copy throws when keys are equal under case-insensitive comparison, such as "en" and
        // "EN".
        _values = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase));
    }

    public string this[string key] => _values[key];
    public IEnumerable<string> Keys => _values.Keys;
    public IEnumerable<string> Values => _values.Values;
    public int Count => _values.Count;
    public bool ContainsKey(string key) => _values.ContainsKey(key);
    public bool TryGetValue(string key, out string value) => _values.TryGetValue(key, out value!);
    public IEnumerator<KeyValuePair<string, string>> GetEnumerator() => _values.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>Selects exact culture, then language family, then English.</summary>
    public string Get(string? culture)
    {
        if (!string.IsNullOrWhiteSpace(culture))
        {
            if (TryGetValue(culture, out var exact)) return exact;
            // For culture "de-AT" with only "de" stored, the exact lookup misses and this returns
            // the "de" text.
            var family = culture.Split(['-', '_'], 2)[0];
            if (TryGetValue(family, out var generic)) return generic;
        }
        // Returns string.Empty, not null, when neither the culture, its family nor "en" is
        // present.
        return TryGetValue("en", out var fallback) ? fallback : string.Empty;
    }
}
