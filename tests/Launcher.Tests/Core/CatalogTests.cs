/*
 * Tests quick-setup catalog parsing and validation, the migration of legacy preferences to catalog
 * choices, and localized text lookup. One catalog string fills every section. Each broken-rule
 * case edits one spot in it and expects an error that names the JSON path of that spot.
 */
using Launcher.Core.Ai;
using Launcher.Core.Catalog;
using Launcher.Core.Config;

namespace Launcher.Tests.Core;

public sealed class CatalogTests
{
    /// <summary>
    /// The edits in BrokenRuleIsInvalidAtItsPath each change one spot of this text, so each
    /// expected error comes from that one change.
    /// </summary>
    private const string Catalog = """
        {"schema":1,"revision":3,"updatedAt":"2026-01-02T03:04:05Z","minLauncherVersion":"1.2",
         "groups":[{"id":"maps","title":{"en":"Maps"}},{"id":"perf","title":{"en":"Performance"}}],
         "core":["sodium"],
         "extras":[{"project":"distanthorizons","minTier":"high"}],
         "oneOf":[{"id":"minimap","message":{"en":"Pick one minimap"}}],
         "entries":[
          {"id":"xaeros-minimap","source":"modrinth","project":"xaeros-minimap","group":"maps","minTier":"low","oneOf":"minimap","recommended":true,
           "name":{"en":"Xaero's Minimap"},"summary":{"en":"A minimap"},"details":{"en":["Shows the map"]}},
          {"id":"journeymap","source":"modrinth","project":"journeymap","group":"maps","minTier":"medium","oneOf":"minimap","name":{"en":"JourneyMap"},"summary":{"en":"Maps"}},
          {"id":"essentials","source":"pellatia","project":"pellatia-essentials","group":"perf","minTier":"low","name":{"en":"Essentials"},"summary":{"en":"Core"}}],
         "knownConflicts":[{"a":"xaeros-minimap","b":"journeymap","severity":"ask","message":{"en":"Two minimaps"}}],
         "shaders":[{"project":"complementary","weight":"full","name":{"en":"Complementary"},"summary":{"en":"Pretty"}}],
         "shaderMin":{"lightVramMb":4096,"fullVramMb":8192,"ramGb":16}}
        """;

    [Fact]
    public void FullCatalogIsValidWithEverySectionParsed()
    {
        // A leading byte-order mark is accepted, and launcher 1.2.0 meets minLauncherVersion 1.2.
        var result = QuickSetupCatalogValidator.Validate("\uFEFF" + Catalog, "1.2.0");

        Assert.Equal(CatalogValidationStatus.Valid, result.Status);
        var catalog = result.Catalog!;
        Assert.Equal(["maps", "perf"], catalog.Groups.Select(g => g.Id));
        Assert.Equal(["sodium"], catalog.Core);
        // The JSON value high parses to PerformanceTier.High.
        Assert.Equal(new CatalogExtra("distanthorizons", PerformanceTier.High), catalog.Extras[0]);
        Assert.Equal("Pick one minimap", catalog.OneOf[0].Message.Get("en"));
        Assert.Equal(["modrinth", "modrinth", "pellatia"], catalog.Entries.Select(e => e.Source));
        Assert.Equal(PerformanceTier.Medium, catalog.Entries[1].MinTier);
        Assert.Equal("minimap", catalog.Entries[0].OneOf);
        Assert.True(catalog.Entries[0].Recommended);
        // An entry without recommended gives null, not false.
        Assert.Null(catalog.Entries[1].Recommended);
        Assert.Equal(["Shows the map"], catalog.Entries[0].Details.Get("en"));
        Assert.Equal(("xaeros-minimap", "journeymap", "ask"), (catalog.KnownConflicts[0].A, catalog.KnownConflicts[0].B, catalog.KnownConflicts[0].Severity));
        Assert.Equal("full", catalog.Shaders[0].Weight);
        Assert.Equal(new ShaderMin(4096, 8192, 16), catalog.ShaderMin);
    }

    [Fact]
    public void VersionGatesComeBeforeUse()
    {
        // Schema 2 is refused with no catalog at all, even for launcher 9.0.
        var tooNew = QuickSetupCatalogValidator.Validate(Catalog.Replace("\"schema\":1", "\"schema\":2"), "9.0");
        Assert.Equal(CatalogValidationStatus.SchemaTooNew, tooNew.Status);
        Assert.Null(tooNew.Catalog);

        // Launcher 1.1.9 is below 1.2: the catalog still parses, but the status asks for a newer
        // launcher.
        var older = QuickSetupCatalogValidator.Validate(Catalog, "1.1.9");
        Assert.Equal(CatalogValidationStatus.NeedsNewerLauncher, older.Status);
        Assert.NotNull(older.Catalog);

        // 1.2-beta+7 is accepted as meeting the minimum of 1.2.
        Assert.Equal(CatalogValidationStatus.Valid, QuickSetupCatalogValidator.Validate(Catalog, "1.2-beta+7").Status);
    }

    /// <summary>
    /// The cases are an undeclared group, a project off the allowlist, an id with capitals and a
    /// space, a summary without English, and a conflict naming the same entry twice.
    /// </summary>
    [Theory]
    [InlineData("\"group\":\"perf\"", "\"group\":\"misc\"", "$.entries[2].group: must name a declared group")]
    [InlineData("\"project\":\"pellatia-essentials\"", "\"project\":\"other-mod\"", "$.entries[2].project: is not on the PellaTia project allowlist")]
    [InlineData("\"id\":\"journeymap\"", "\"id\":\"Journey Map\"", "$.entries[1].id: must match ^[a-z0-9][a-z0-9._-]{1,63}$")]
    [InlineData("\"summary\":{\"en\":\"Pretty\"}", "\"summary\":{\"de\":\"Schön\"}", "$.shaders[0].summary.en: is required")]
    [InlineData("\"b\":\"journeymap\"", "\"b\":\"xaeros-minimap\"", "$.knownConflicts[0].b: must differ from a")]
    public void BrokenRuleIsInvalidAtItsPath(string from, string to, string error)
    {
        // This guards against a from-text that no longer occurs, which would leave the catalog
        // unchanged.
        Assert.Contains(from, Catalog);

        var result = QuickSetupCatalogValidator.Validate(Catalog.Replace(from, to), "1.2.0");

        Assert.Equal(CatalogValidationStatus.Invalid, result.Status);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public void LegacyPreferencesBecomeChoicesOnce()
    {
        // Duplicates, nulls and unknown ids are dropped, and pellatia-essentials comes first.
        // Minimap adds xaeros-minimap only when no minimap was picked, so journeymap keeps it out
        // here. Fullbright adds gamma-utils at the end.
        var prefs = new GamePreferences(["jei", "unknown", null, "jei", "journeymap"], Minimap: true, Fullbright: true);

        Assert.Equal(["pellatia-essentials", "jei", "journeymap", "gamma-utils"], CatalogChoicesMigration.FromLegacy(prefs));
        Assert.Equal(["pellatia-essentials", "xaeros-minimap"], CatalogChoicesMigration.FromLegacy(new(null, true, false)));
    }

    [Fact]
    public void SanitizeKeepsValidIdsOnceUpToEighty()
    {
        // JEI fails the lowercase rule, x is shorter than two characters, and the second jei is a
        // duplicate.
        Assert.Equal(["jei", "a.b"], CatalogChoicesMigration.Sanitize(["jei", "JEI", "x", "jei", "a.b"]));
        Assert.Empty(CatalogChoicesMigration.Sanitize(null));
        // One hundred valid ids are cut to 80.
        Assert.Equal(80, CatalogChoicesMigration.Sanitize(Enumerable.Range(0, 100).Select(i => $"id{i}")).Count);
    }

    [Fact]
    public void LocalizedTextsFallBackByFamilyThenEnglish()
    {
        var text = new LocalizedText(new Dictionary<string, string> { ["en"] = "Hello", ["pt"] = "Olá", ["zh-Hant"] = "你好" });
        // pt_BR falls back to its family, pt, with the underscore read like a hyphen.
        Assert.Equal("Olá", text.Get("pt_BR"));
        // Tag matching ignores case.
        Assert.Equal("你好", text.Get("ZH-hant"));
        // zh-Hant-TW falls back to English rather than zh-Hant, because the family is only the
        // first subtag, zh.
        Assert.Equal("Hello", text.Get("zh-Hant-TW"));
        Assert.Equal("Hello", text.Get(null));
        // With neither the language, its family nor English present, the result is empty.
        Assert.Equal("", new LocalizedText(new Dictionary<string, string> { ["de"] = "Hallo" }).Get("fr"));

        var details = new LocalizedDetails(new Dictionary<string, IReadOnlyList<string>> { ["en"] = ["one"], ["de"] = ["eins"] });
        Assert.Equal(["eins"], details.Get("de-AT"));
        Assert.Equal(["one"], details.Get("fr"));
        // Empty details give an empty list.
        Assert.Empty(new LocalizedDetails(new Dictionary<string, IReadOnlyList<string>>()).Get("fr"));
    }
}
