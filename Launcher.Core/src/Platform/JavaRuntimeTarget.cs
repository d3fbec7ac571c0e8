using System.Runtime.InteropServices;

namespace Launcher.Core.Platform;

/// <summary>
/// Everything launcher-side that varies by HOST PLATFORM about Java runtime handling:
/// which Adoptium OS/arch coordinates to download, which archive format to expect
/// (Windows zip, Linux tar.gz), and the executable basenames inside the bundle.
/// </summary>
/// <param name="AdoptiumOs">The Adoptium binary-assets `os` coordinate ("windows"/"linux").</param>
/// <param name="AdoptiumArch">The Adoptium binary-assets `architecture` coordinate ("x64"/"aarch64").</param>
/// <param name="Archive">Archive format for this host — Windows zip, Linux tar.gz.</param>
/// <param name="JavaExecutable">Java binary basename ("java.exe" on Windows, "java" elsewhere).</param>
/// <param name="WindowlessJavaExecutable">Windowless executable ("javaw.exe") where one exists; null on Linux,
/// where there is no javaw at all.</param>
public sealed record JavaRuntimeTarget(
    string AdoptiumOs,
    string AdoptiumArch,
    JavaArchiveFormat Archive,
    string JavaExecutable,
    string? WindowlessJavaExecutable)
{
    /// <summary>The Windows x64 target.</summary>
    public static JavaRuntimeTarget WindowsX64 { get; } = new(
        AdoptiumOs: "windows",
        AdoptiumArch: "x64",
        Archive: JavaArchiveFormat.Zip,
        JavaExecutable: "java.exe",
        WindowlessJavaExecutable: "javaw.exe");

    /// <summary>
    /// The Linux x64 target. The only executable is plain "java", so
    /// <see cref="WindowlessJavaExecutable"/> is null.
    /// </summary>
    public static JavaRuntimeTarget LinuxX64 { get; } = new(
        AdoptiumOs: "linux",
        AdoptiumArch: "x64",
        Archive: JavaArchiveFormat.TarGz,
        JavaExecutable: "java",
        WindowlessJavaExecutable: null);

    /// <summary>
    /// The Linux ARM64 target — same layout as x64, only the Adoptium
    /// `architecture` coordinate differs ("aarch64").
    /// </summary>
    public static JavaRuntimeTarget LinuxAarch64 { get; } = new(
        AdoptiumOs: "linux",
        AdoptiumArch: "aarch64",
        Archive: JavaArchiveFormat.TarGz,
        JavaExecutable: "java",
        WindowlessJavaExecutable: null);

    /// <summary>
    /// Resolves the target the CURRENT process runs on. Windows always gets the Windows target
    /// regardless of architecture. Linux gets the Arm64 target on Arm64 and x64 otherwise.
    /// Other hosts resolve null.
    /// </summary>
    public static JavaRuntimeTarget? ForCurrentProcess() =>
        For(HostPlatform.Current, RuntimeInformation.OSArchitecture);

    /// <summary>
    /// The per-OS PURE SEAM: the rule, with OS and architecture passed in. Hosts other than Windows and
    /// Linux resolve null.
    /// </summary>
    internal static JavaRuntimeTarget? For(HostOs os, Architecture osArchitecture) => os switch
    {
        HostOs.Windows => WindowsX64,
        HostOs.Linux => osArchitecture == Architecture.Arm64 ? LinuxAarch64 : LinuxX64,
        _ => null,
    };
}
