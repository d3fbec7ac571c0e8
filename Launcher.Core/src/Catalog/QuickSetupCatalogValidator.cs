/*
 * Turns a quick-setup catalog JSON text into a typed catalog and a status. Validate strips a
 * byte-order mark, parses the text, and checks the schema number first, so a newer schema is
 * reported before any other field is looked at. ParseCatalog then reads each section through small
 * Read and Validate helpers, which throw a private RuleException carrying a "path: rule" message.
 * Validate turns that exception into an Invalid result, so parsing stops at the first rule broken.
 * Sections are read in a fixed order so that later sections can check references against ids
 * collected from earlier ones.
 */
using System.Text.Json;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Launcher.Core.Catalog;

/// <summary>
/// Catalog is set for Valid and NeedsNewerLauncher and null otherwise; Error is null only for
/// Valid.
/// </summary>
public sealed record CatalogValidation(
    CatalogValidationStatus Status,
    QuickSetupCatalog? Catalog,
    string? Error);

public static partial class QuickSetupCatalogValidator
{
    /// <summary>
    /// Digits only, with two or three dot-separated parts; \z rejects a trailing newline that $
    /// would allow.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+(?:\.[0-9]+)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex MinimumVersionPattern();

    /// <summary>
    /// Same core as the minimum pattern, but a suffix starting with - or + is allowed, such as
    /// "1.4.9-rc1" or "1.4.9+7".
    /// </summary>
    [GeneratedRegex(@"^[0-9]+\.[0-9]+(?:\.[0-9]+)?(?:[-+].*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex RunningVersionPattern();

    public static CatalogValidation Validate(string json, string currentLauncherVersion)
    {
        try
        {
            // Only a single leading byte-order mark is removed before parsing.
            if (json.Length > 0 && json[0] == '\uFEFF') json = json[1..];
            // ParseCatalog copies every value out as strings, numbers and lists, so nothing in the
            // result refers to the document after it is disposed.
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return Invalid("$", "must be a JSON object");
            var root = document.RootElement;
            // A missing or non-integer schema is reported as Invalid. Schema 0 is Invalid and
            // schema 2 is SchemaTooNew.
            var schema = ReadRequiredInt(root, "schema", "$");
            if (schema < 1) return Invalid("$.schema", "must be 1 or greater");
            if (schema > 1) return new(CatalogValidationStatus.SchemaTooNew, null, "$.schema: schema is newer than 1");
            var catalog = ParseCatalog(root, schema);
            // The minimum is enforced only when the running version parses. Example: minimum "1.5"
            // against "1.4.9-rc1" gives 1.5.0 > 1.4.9, so the result is NeedsNewerLauncher and
            // still carries the catalog. A running version of "dev" fails the pattern, and the
            // catalog is then Valid.
            if (catalog.MinLauncherVersion is not null
                && TryParseRunningVersion(currentLauncherVersion, out var currentVersion)
                && ParseVersion(catalog.MinLauncherVersion) > currentVersion)
                return new(CatalogValidationStatus.NeedsNewerLauncher, catalog, "$.minLauncherVersion: requires a newer launcher");
            return new(CatalogValidationStatus.Valid, catalog, null);
        }
        catch (RuleException e) { return InvalidFromMessage(e.Message); }
        catch (JsonException e) { return Invalid(string.IsNullOrWhiteSpace(e.Path) ? "$" : e.Path, "invalid JSON"); }
        catch { return Invalid("$", "catalog validation failed"); }
    }

    /// <summary>
    /// Groups and oneOf are read before entries, and entries before knownConflicts, because the
    /// later sections are checked against the id sets filled here. Reordering these blocks would
    /// make valid references fail.
    /// </summary>
    private static QuickSetupCatalog ParseCatalog(JsonElement root, int schema)
    {
        var revision = ReadRequiredInt(root, "revision", "$"); if (revision < 1) Fail("$.revision", "must be 1 or greater");
        DateTimeOffset? updatedAt = null;
        // ReadString comes first so that a non-string value gets a "must be a string" error.
        // TryGetDateTimeOffset throws on non-string elements, which would only reach the generic
        // catch.
        if (root.TryGetProperty("updatedAt", out var updatedElement)) { _ = ReadString(updatedElement, "$.updatedAt"); if (!updatedElement.TryGetDateTimeOffset(out var d)) Fail("$.updatedAt", "must be an ISO 8601 date and time"); updatedAt = d; }
        string? minLauncher = null;
        // ParseVersion runs here so that a component too large for int fails during parsing.
        // Validate only re-parses the minimum when the running version parses, so without this
        // call an out-of-range minimum could pass.
        if (root.TryGetProperty("minLauncherVersion", out var mv)) { minLauncher = ReadString(mv, "$.minLauncherVersion"); if (!MinimumVersionPattern().IsMatch(minLauncher)) Fail("$.minLauncherVersion", "must be major.minor or major.minor.patch"); _ = ParseVersion(minLauncher); }

        var groupsElement = ReadRequiredArray(root, "groups", "$"); if (groupsElement.GetArrayLength() < 1) Fail("$.groups", "must contain at least 1 group");
        // Ids are compared ordinally, so they are case-sensitive; the same holds for the other id
        // sets below.
        var groups = new List<CatalogGroup>(); var groupIds = new HashSet<string>(StringComparer.Ordinal);
        var groupIndex = 0; foreach (var g in groupsElement.EnumerateArray())
        {
            var p = $"$.groups[{groupIndex++}]"; RequireObject(g, p);
            var id = ReadRequiredString(g, "id", p); ValidateId(id, p + ".id"); if (!groupIds.Add(id)) Fail(p + ".id", "must be unique");
            groups.Add(new(id, ReadLocalizedText(g, "title", p, true)));
        }

        // Core and extras ids are checked only for format and for uniqueness within their own
        // list.
        var coreElement = ReadRequiredArray(root, "core", "$"); if (coreElement.GetArrayLength() < 1 || coreElement.GetArrayLength() > 20) Fail("$.core", "must contain 1 to 20 projects");
        var core = new List<string>(); var coreIds = new HashSet<string>(StringComparer.Ordinal); var coreIndex = 0;
        foreach (var item in coreElement.EnumerateArray()) { var p = $"$.core[{coreIndex++}]"; var value = ReadString(item, p); ValidateId(value, p); if (!coreIds.Add(value)) Fail(p, "project must be unique"); core.Add(value); }

        var extrasElement = ReadRequiredArray(root, "extras", "$"); if (extrasElement.GetArrayLength() > 20) Fail("$.extras", "must contain 20 or fewer projects");
        var extras = new List<CatalogExtra>(); var extraIds = new HashSet<string>(StringComparer.Ordinal); var extraIndex = 0;
        foreach (var e in extrasElement.EnumerateArray()) { var p = $"$.extras[{extraIndex++}]"; RequireObject(e, p); var project = ReadRequiredString(e, "project", p); ValidateId(project, p + ".project"); if (!extraIds.Add(project)) Fail(p + ".project", "project must be unique"); extras.Add(new(project, ReadTier(e, "minTier", p))); }

        // oneOf and knownConflicts have no length limits and may be empty.
        var oneOfElement = ReadRequiredArray(root, "oneOf", "$");
        var oneOfs = new List<CatalogOneOf>(); var oneOfIds = new HashSet<string>(StringComparer.Ordinal); var oneOfIndex = 0;
        foreach (var item in oneOfElement.EnumerateArray()) { var p = $"$.oneOf[{oneOfIndex++}]"; RequireObject(item, p); var id = ReadRequiredString(item, "id", p); ValidateId(id, p + ".id"); if (!oneOfIds.Add(id)) Fail(p + ".id", "must be unique"); oneOfs.Add(new(id, ReadLocalizedText(item, "message", p, true))); }

        var entriesElement = ReadRequiredArray(root, "entries", "$"); if (entriesElement.GetArrayLength() < 1 || entriesElement.GetArrayLength() > 80) Fail("$.entries", "must contain 1 to 80 entries");
        var entries = new List<CatalogEntry>(); var entryIds = new HashSet<string>(StringComparer.Ordinal); var entryIndex = 0;
        foreach (var item in entriesElement.EnumerateArray())
        {
            var p = $"$.entries[{entryIndex++}]"; RequireObject(item, p);
            var id = ReadRequiredString(item, "id", p); ValidateId(id, p + ".id"); if (!entryIds.Add(id)) Fail(p + ".id", "must be unique");
            // The source must be exactly one of the two lowercase values; "Modrinth" fails.
            var source = ReadRequiredString(item, "source", p); if (source is not ("modrinth" or "pellatia")) Fail(p + ".source", "must be modrinth or pellatia");
            var project = ReadRequiredString(item, "project", p); ValidateId(project, p + ".project");
            // This allowlist applies only to the pellatia source. Modrinth projects need only a
            // valid identifier.
            if (source == "pellatia" && !Launcher.Core.Mods.PellaTiaMods.Allowlist.Contains(project)) Fail(p + ".project", "is not on the PellaTia project allowlist");
            var group = ReadRequiredString(item, "group", p); if (!groupIds.Contains(group)) Fail(p + ".group", "must name a declared group");
            var minTier = ReadTier(item, "minTier", p);
            // An entry's oneOf is optional, but when present it must name an id declared in the
            // oneOf section.
            string? groupSelection = null; if (item.TryGetProperty("oneOf", out var selItem)) { groupSelection = ReadString(selItem, p + ".oneOf"); if (!oneOfIds.Contains(groupSelection)) Fail(p + ".oneOf", "must name a declared oneOf"); }
            // recommended stays null when absent, so absent, true and false are three distinct
            // states.
            bool? recommended = null; if (item.TryGetProperty("recommended", out var recommendedItem)) { if (recommendedItem.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) Fail(p + ".recommended", "must be a boolean"); recommended = recommendedItem.GetBoolean(); }
            LocalizedDetails? details = null; if (item.TryGetProperty("details", out var detailsItem)) details = ReadDetails(detailsItem, p + ".details");
            entries.Add(new(id, source, project, group, recommended, minTier, groupSelection, ReadLocalizedText(item, "name", p, true), ReadLocalizedText(item, "summary", p, true), details));
        }

        var conflictsElement = ReadRequiredArray(root, "knownConflicts", "$");
        var conflicts = new List<CatalogKnownConflict>(); var conflictIndex = 0;
        // Both sides must name declared entries and must differ. Severity must be exactly "ask" or
        // "block".
        foreach (var item in conflictsElement.EnumerateArray()) { var p = $"$.knownConflicts[{conflictIndex++}]"; RequireObject(item, p); var a = ReadRequiredString(item, "a", p); var b = ReadRequiredString(item, "b", p); if (!entryIds.Contains(a)) Fail(p + ".a", "must name an existing entry"); if (!entryIds.Contains(b)) Fail(p + ".b", "must name an existing entry"); if (a == b) Fail(p + ".b", "must differ from a"); var severity = ReadRequiredString(item, "severity", p); if (severity is not ("ask" or "block")) Fail(p + ".severity", "must be ask or block"); conflicts.Add(new(a, b, severity, ReadLocalizedText(item, "message", p, true))); }

        var shadersElement = ReadRequiredArray(root, "shaders", "$"); if (shadersElement.GetArrayLength() > 6) Fail("$.shaders", "must contain 6 or fewer shaders");
        var shaders = new List<CatalogShader>(); var shaderIds = new HashSet<string>(StringComparer.Ordinal); var shaderIndex = 0;
        foreach (var item in shadersElement.EnumerateArray()) { var p = $"$.shaders[{shaderIndex++}]"; RequireObject(item, p); var project = ReadRequiredString(item, "project", p); ValidateId(project, p + ".project"); if (!shaderIds.Add(project)) Fail(p + ".project", "project must be unique"); var weight = ReadRequiredString(item, "weight", p); if (weight is not ("light" or "full")) Fail(p + ".weight", "must be light or full"); shaders.Add(new(project, weight, ReadLocalizedText(item, "name", p, true), ReadLocalizedText(item, "summary", p, true))); }

        // Fail throws, so shaderMinElement is used only when the property exists.
        if (!root.TryGetProperty("shaderMin", out var shaderMinElement)) Fail("$.shaderMin", "is required"); RequireObject(shaderMinElement, "$.shaderMin");
        var lightVram = ReadRequiredInt(shaderMinElement, "lightVramMb", "$.shaderMin"); var fullVram = ReadRequiredInt(shaderMinElement, "fullVramMb", "$.shaderMin"); var ram = ReadRequiredInt(shaderMinElement, "ramGb", "$.shaderMin");
        // Each minimum must be positive; no ordering between the light and full VRAM values is
        // enforced.
        if (lightVram <= 0) Fail("$.shaderMin.lightVramMb", "must be above 0"); if (fullVram <= 0) Fail("$.shaderMin.fullVramMb", "must be above 0"); if (ram <= 0) Fail("$.shaderMin.ramGb", "must be above 0");
        return new QuickSetupCatalog(schema, revision, updatedAt, minLauncher, groups.AsReadOnly(), core.AsReadOnly(), extras.AsReadOnly(), entries.AsReadOnly(), oneOfs.AsReadOnly(), conflicts.AsReadOnly(), shaders.AsReadOnly(), new(lightVram, fullVram, ram));
    }
    /// <summary>
    /// Locale keys are case-insensitive, so "EN" satisfies the English requirement. Every caller in
    /// this class passes true.
    /// </summary>
    private static LocalizedText ReadLocalizedText(JsonElement parent, string propertyName, string parentPath, bool requireEnglish)
    {
        if (!parent.TryGetProperty(propertyName, out var element)) Fail(parentPath + "." + propertyName, "is required");
        var path = parentPath + "." + propertyName; RequireObject(element, path);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // If a key repeats with different case, the later value overwrites the earlier one. Each
        // value must be 1 to 200 characters and not all whitespace.
        foreach (var property in element.EnumerateObject()) { var childPath = path + "." + property.Name; var value = ReadString(property.Value, childPath); ValidateText(value, childPath); map[property.Name] = value; }
        // An empty object produces an empty map and fails here.
        if (requireEnglish && !map.ContainsKey("en")) Fail(path + ".en", "is required");
        return new(map);
    }
    private static LocalizedDetails ReadDetails(JsonElement element, string path)
    {
        // Each locale maps to a list of up to 6 bullets. An empty array is accepted for a locale,
        // but "en" must be present.
        RequireObject(element, path); var map = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in element.EnumerateObject())
        {
            var localePath = path + "." + property.Name; if (property.Value.ValueKind != JsonValueKind.Array) Fail(localePath, "must be an array"); if (property.Value.GetArrayLength() > 6) Fail(localePath, "must contain 6 or fewer items");
            var bullets = new List<string>(); var index = 0;
            foreach (var item in property.Value.EnumerateArray()) { var bulletPath = $"{localePath}[{index++}]"; var value = ReadString(item, bulletPath); ValidateText(value, bulletPath); bullets.Add(value); }
            map[property.Name] = bullets.AsReadOnly();
        }
        if (!map.ContainsKey("en")) Fail(path + ".en", "is required"); return new(map);
    }
    private static Launcher.Core.Ai.PerformanceTier ReadTier(JsonElement parent, string propertyName, string parentPath)
    {
        // Only the four lowercase names are accepted; "Low" falls to the error arm.
        var value = ReadRequiredString(parent, propertyName, parentPath); return value switch { "low" => Launcher.Core.Ai.PerformanceTier.Low, "medium" => Launcher.Core.Ai.PerformanceTier.Medium, "high" => Launcher.Core.Ai.PerformanceTier.High, "ultra" => Launcher.Core.Ai.PerformanceTier.Ultra, _ => throw new RuleException(parentPath + "." + propertyName, "must be low, medium, high or ultra") };
    }
    private static JsonElement ReadRequiredArray(JsonElement parent, string propertyName, string parentPath)
    {
        if (!parent.TryGetProperty(propertyName, out var element)) Fail(parentPath + "." + propertyName, "is required");
        if (element.ValueKind != JsonValueKind.Array) Fail(parentPath + "." + propertyName, "must be an array");
        return element;
    }
    /// <summary>
    /// value starts at 0 because an out argument in the second half of the || is not definitely
    /// assigned. Fractions such as 1.5, and numbers outside the int range, fail TryGetInt32 and
    /// report "must be an integer".
    /// </summary>
    private static int ReadRequiredInt(JsonElement parent, string propertyName, string parentPath)
    {
        if (!parent.TryGetProperty(propertyName, out var element)) Fail(parentPath + "." + propertyName, "is required");
        var value = 0;
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out value)) Fail(parentPath + "." + propertyName, "must be an integer");
        return value;
    }
    private static string ReadRequiredString(JsonElement parent, string propertyName, string parentPath)
    {
        if (!parent.TryGetProperty(propertyName, out var element)) Fail(parentPath + "." + propertyName, "is required");
        return ReadString(element, parentPath + "." + propertyName);
    }
    /// <summary>
    /// GetString returns non-null for a String element, which the check above guarantees.
    /// </summary>
    private static string ReadString(JsonElement element, string path) { if (element.ValueKind != JsonValueKind.String) Fail(path, "must be a string"); return element.GetString()!; }
    private static void RequireObject(JsonElement element, string path) { if (element.ValueKind != JsonValueKind.Object) Fail(path, "must be an object"); }
    /// <summary>
    /// Whether an id is valid is decided entirely by CatalogIdentifier.IsValid; the message only
    /// states the expected shape.
    /// </summary>
    private static void ValidateId(string value, string path) { if (!CatalogIdentifier.IsValid(value)) Fail(path, "must match ^[a-z0-9][a-z0-9._-]{1,63}$"); }
    /// <summary>
    /// The length limit counts UTF-16 characters as given by string.Length.
    /// </summary>
    private static void ValidateText(string value, string path) { if (string.IsNullOrWhiteSpace(value) || value.Length > 200) Fail(path, "must be non-empty and 200 characters or fewer"); }
    /// <summary>
    /// Callers pass only strings that already matched MinimumVersionPattern, so parts[1] always
    /// exists. The result always has three components, so "1.5" and "1.5.0" compare as equal.
    /// </summary>
    private static Version ParseVersion(string value)
    {
        var parts = value.Split('.'); int major = 0, minor = 0;
        // NumberStyles.None allows only digits, which the pattern already ensures. A failure here
        // therefore means a component overflowed int, such as "1.2147483648".
        if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor) || (parts.Length == 3 && !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out _))) Fail("$.minLauncherVersion", "contains a version component outside the numeric range");
        var patch = parts.Length == 3 ? int.Parse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture) : 0;
        // Fail always throws; the return after it only satisfies the language's rule that every
        // path returns a value.
        try { return new Version(major, minor, patch); } catch { Fail("$.minLauncherVersion", "contains a version component outside the numeric range"); return default!; }
    }
    /// <summary>
    /// Returns false instead of failing, because a running version that cannot be read skips the
    /// minimum check rather than rejecting the catalog.
    /// </summary>
    private static bool TryParseRunningVersion(string value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (string.IsNullOrWhiteSpace(value) || !RunningVersionPattern().IsMatch(value)) return false;
        // Everything from the first - or + is dropped: "1.2.3+build-4" becomes "1.2.3", then the
        // parts 1, 2 and 3.
        var core = value.Split('-', '+')[0].Split('.');
        // Because the pattern matched, a failed parse here can only mean a component overflowed
        // int.
        if (!int.TryParse(core[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) || !int.TryParse(core[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor) || (core.Length == 3 && !int.TryParse(core[2], NumberStyles.None, CultureInfo.InvariantCulture, out _))) return false;
        try { version = new Version(major, minor, core.Length == 3 ? int.Parse(core[2], CultureInfo.InvariantCulture) : 0); return true; }
        catch { return false; }
    }
    private static CatalogValidation Invalid(string path, string rule) => new(CatalogValidationStatus.Invalid, null, path + ": " + rule);
    /// <summary>
    /// RuleException messages already hold "path: rule", so the message is passed on unchanged.
    /// </summary>
    private static CatalogValidation InvalidFromMessage(string message) => new(CatalogValidationStatus.Invalid, null, message);
    /// <summary>
    /// DoesNotReturn lets nullable analysis treat code after a Fail call as unreachable.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(string path, string rule) => throw new RuleException(path, rule);
    /// <summary>
    /// Used only inside this class to carry the first rule broken out to Validate.
    /// </summary>
    private sealed class RuleException(string path, string rule) : Exception(path + ": " + rule);
}
