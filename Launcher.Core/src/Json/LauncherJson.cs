using System.Text.Json;

namespace Launcher.Core.Json;

/// <summary>Shared serializer options.</summary>
public static class LauncherJson
{
    /// <summary>For documents fetched over the wire: web defaults (camelCase, case-insensitive).</summary>
    public static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web);
}
