/*
 * Constants for the mod CDN host and the single allowlisted project, and a builder for each
 * project's index URL on that host.
 */
namespace Launcher.Core.Mods;

public static class PellaTiaMods
{
    public const string CdnHost = "pellatiacdn.blob.core.windows.net";
    public const string Essentials = "pellatia-essentials";
    public const string EssentialsName = "PellaTia Essentials";

    /// <summary>
    /// Ordinal comparison, so project IDs must match exactly, case included.
    /// </summary>
    public static readonly IReadOnlySet<string> Allowlist = new HashSet<string>(StringComparer.Ordinal)
    {
        Essentials,
    };

    public static string IndexUrl(string project) => $"https://{CdnHost}/mods/{project}/index.json";
}
