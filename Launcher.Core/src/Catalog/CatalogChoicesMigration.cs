/*
 * Builds the ordered catalog choice list from old preferences and cleans stored choice lists.
 * FromLegacy starts from the default-on ids, adds recognised legacy mod ids in their original
 * order, then adds ids implied by the minimap and fullbright flags. It uses one ordinal set so
 * that no id appears twice. Sanitize works on its own and can be applied to any incoming list.
 */
using Launcher.Core.Config;

namespace Launcher.Core.Catalog;

/// <summary>
/// Converts legacy mod checkboxes and on/off preferences into stable catalog choices.
/// </summary>
public static class CatalogChoicesMigration
{
    /// <summary>
    /// Seeded first into every list FromLegacy returns, whatever the preferences hold.
    /// </summary>
    public static IReadOnlyList<string> DefaultOn { get; } = ["pellatia-essentials"];

    /// <summary>
    /// Only ids in this ordinal, case-sensitive set survive migration, so an entry such as "JEI" is
    /// discarded.
    /// </summary>
    private static readonly IReadOnlySet<string> LegacyChoices = new HashSet<string>(StringComparer.Ordinal)
    {
        "xaeros-minimap",
        "journeymap",
        "xaeros-world-map",
        "jade",
        "appleskin",
        "mouse-tweaks",
        "modmenu",
        "zoomify",
        "jei",
        "continuity",
        "3dskinlayers",
        "distanthorizons",
        "sound-physics-remastered",
        "simple-voice-chat",
        "waystones",
    };

    public static List<string> FromLegacy(GamePreferences prefs)
    {
        var choices = new List<string>(DefaultOn);
        var seen = new HashSet<string>(choices, StringComparer.Ordinal);
        foreach (var legacy in prefs.RequiredMods ?? [])
        {
            // Null or unknown entries are skipped, and repeats keep their first position: [jei,
            // jei, foo] adds jei once and drops foo.
            if (legacy != null && LegacyChoices.Contains(legacy) && seen.Add(legacy))
                choices.Add(legacy);
        }

        // The legacy minimap flag maps to Xaero's minimap unless a minimap was already chosen.
        if (prefs.Minimap &&
            !seen.Contains("xaeros-minimap") &&
            !seen.Contains("journeymap") &&
            seen.Add("xaeros-minimap"))
        {
            choices.Add("xaeros-minimap");
        }

        // gamma-utils is not in LegacyChoices, so it can only come from the fullbright flag.
        if (prefs.Fullbright && seen.Add("gamma-utils"))
            choices.Add("gamma-utils");
        return choices;
    }

    public static List<string> Sanitize(IEnumerable<string>? choices)
    {
        if (choices is null) return [];
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var id in choices)
        {
            // Keeps at most the first 80 accepted ids, and later items are not examined.
            if (result.Count == 80) break;
            // Ids rejected by CatalogIdentifier.IsValid and repeats after the first are dropped
            // without error, and input order is kept.
            if (CatalogIdentifier.IsValid(id) && seen.Add(id)) result.Add(id);
        }
        return result;
    }
}
