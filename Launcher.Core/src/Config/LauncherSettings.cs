using System.Text.Json;

namespace Launcher.Core.Config;

/// <summary>
/// The launcher's settings, kept as one JSON file. A missing file gives the defaults; Save writes
/// back to the file the settings were loaded from.
/// </summary>
public sealed class LauncherSettings
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private string _path = "";

    /// <summary>The signed-in assistant session; its token lives in the token store.</summary>
    public AssistantSessionInfo? AssistantSession { get; set; }

    /// <summary>Ids of the default instances already seeded once.</summary>
    public List<string> SeededInstances { get; set; } = new();

    public static LauncherSettings Load(string path)
    {
        var settings = File.Exists(path)
            ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(path), Json) ?? new()
            : new LauncherSettings();
        settings._path = path;
        return settings;
    }

    public void Save()
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(_path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(_path, JsonSerializer.Serialize(this, Json));
    }
}

/// <summary>The legacy game preferences that catalog choices are migrated from.</summary>
public sealed record GamePreferences(IReadOnlyList<string?>? RequiredMods, bool Minimap, bool Fullbright);
