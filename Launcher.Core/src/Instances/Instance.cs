/*
 * Instance is a mutable settings holder with defaults for a fresh instance, while InstanceUpdate
 * carries optional replacements for a subset of its editable fields; Id, GameDir, CreatedAt,
 * LastPlayed, PlayTime and PendingInstall have no counterpart in the update.
 */
using System.Collections.Generic;

namespace Launcher.Core.Instances
{
    // A user-facing Minecraft instance. Instances are plain data.
    public sealed class Instance
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Version { get; set; } = "";
        public string Icon { get; set; } = "cube";
        public string Color { get; set; } = "blue";
        public int MemoryMin { get; set; } = 1024;
        public int MemoryMax { get; set; } = 4096;
        public List<string> JvmArgs { get; set; } = new();
        public string GameDir { get; set; } = "";
        /// <summary>
        /// Loader, LoaderVersion, JavaPath and JoinServer have no initializer, so they stay null
        /// rather than empty like the strings above.
        /// </summary>
        public string Loader { get; set; }
        public string LoaderVersion { get; set; }
        public long CreatedAt { get; set; }
        /// <summary>
        /// Null until set, unlike CreatedAt and PlayTime, which start at zero.
        /// </summary>
        public long? LastPlayed { get; set; }
        public long PlayTime { get; set; }
        public string JavaPath { get; set; }
        public PendingInstall PendingInstall { get; set; }
        public string JoinServer { get; set; }
    }

    // Partial update payload. Nulls mean "leave unchanged".
    public sealed record InstanceUpdate
    {
        public string Name { get; init; }
        public string Version { get; init; }
        public string Loader { get; init; }
        public string LoaderVersion { get; init; }
        public string Icon { get; init; }
        public string Color { get; init; }
        /// <summary>
        /// Nullable so that null can mean unchanged while any number, including zero, is a
        /// replacement.
        /// </summary>
        public int? MemoryMin { get; init; }
        public int? MemoryMax { get; init; }
        public string JavaPath { get; init; }
        /// <summary>
        /// A null list leaves the arguments unchanged, while an empty list is a distinct value
        /// rather than a skip.
        /// </summary>
        public List<string> JvmArgs { get; init; }
        public string JoinServer { get; init; }
        // Explicit clear signal for the Java path, since `null` alone means
        // "leave unchanged".
        public bool ClearJavaPath { get; init; }
    }
}
