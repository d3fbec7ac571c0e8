using System;

namespace Launcher.Core.Platform;

/// <summary>
/// Current is computed once at type initialization; For takes the OS as an argument so each rule
/// can be exercised for any OS without switching hosts.
/// </summary>
public static class HostPlatform
{
    /// <summary>Detects the host OS the launcher process runs on.</summary>
    internal static HostOs Detect() =>
        OperatingSystem.IsWindows() ? HostOs.Windows :
        OperatingSystem.IsMacOS() ? HostOs.MacOS :
        HostOs.Linux; // "otherwise Linux" — every remaining non-Windows host takes the Linux rule.

    /// <summary>
    /// The host platform, detected exactly once for the process.
    /// </summary>
    public static HostOs Current { get; } = Detect();

    /// <summary>
    /// The host file-path comparison: case-insensitive on Windows, ordinal elsewhere.
    /// </summary>
    public static StringComparison PathComparison => For(Current);

    /// <summary>
    /// The per-OS PURE SEAM: the rule, with the OS passed in.
    /// </summary>
    internal static StringComparison For(HostOs os) =>
        os == HostOs.Windows ? StringComparison.OrdinalIgnoreCase :
        // "otherwise Ordinal"
        StringComparison.Ordinal;
}
