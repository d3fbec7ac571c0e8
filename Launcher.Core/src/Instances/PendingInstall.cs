using System.Collections.Generic;

namespace Launcher.Core.Instances
{
    // Records the user's intent when an instance was created, so the first launch
    // can install the client + modloader, install the Modrinth pack, and stage
    // the optional mods and game-config files.
    public sealed class PendingInstall
    {
        // "scratch" or "modrinth".
        public string Source { get; set; } = "scratch";

        // Modrinth fields, only meaningful when Source is "modrinth".
        public string PackUrl { get; set; }
        /// <summary>
        /// These have no default, so they stay null unless set, as with a "scratch" source.
        /// </summary>
        public string PackVersion { get; set; }
        public string PackProjectId { get; set; }
        public string PackSha1 { get; set; }

        // User-chosen or implicit optional mods.
        public List<PendingMod> Mods { get; set; } = new();

        // Game-config plan, only meaningful for Source == "scratch".
        public GameConfigPlan GameConfig { get; set; }

        /// <summary>
        /// A string, unlike the long Instance.CreatedAt, so the two cannot be assigned to each
        /// other directly.
        /// </summary>
        public string CreatedAt { get; set; } = "";
    }

    // A single mod the user picked from a catalog backend, or a required
    // display-only entry (e.g. Sodium for shaders).
    public sealed class PendingMod
    {
        // Catalog backend the mod was resolved from.
        public string Source { get; set; } = "modrinth";

        /// <summary>
        /// Defaults to empty rather than null; the properties below have no default.
        /// </summary>
        public string ProjectId { get; set; } = "";
        public string VersionId { get; set; }
        public string FileName { get; set; }
        public string IconUrl { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
    }

}
