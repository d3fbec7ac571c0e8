using System.Runtime.InteropServices;

namespace Launcher.Core.Platform;

/// <summary>
/// The Minecraft/Mojang OS coordinates the launcher uses: the <c>os.name</c> value in version.json
/// rules and the natives classifier.
/// </summary>
/// <param name="MojangOsName">Mojang <c>os.name</c> value ("windows"/"linux").</param>
/// <param name="NativesClassifier">Mojang natives classifier key ("natives-windows"/"natives-linux").</param>
public sealed record MinecraftOsTarget(string MojangOsName, string NativesClassifier)
{
    /// <summary>
    /// Maven-artifact spelling of the natives classifier where it differs from <see cref="NativesClassifier"/>
    /// (the arm64 leg: "natives-linux-arm64"); null otherwise.
    /// </summary>
    public string? LwjglMavenNativesClassifier { get; init; }

    /// <summary>
    /// Resolves the target the CURRENT process runs on.
    /// Unsupported hosts resolve null.
    /// </summary>
    public static MinecraftOsTarget? ForCurrentProcess() => For(HostPlatform.Current);

    /// <summary>The per-OS PURE SEAM (mirrors <see cref="JavaRuntimeTarget.For"/>): the rule, OS passed in.</summary>
    internal static MinecraftOsTarget? For(HostOs os) => os switch
    {
        HostOs.Windows => Windows,
        HostOs.Linux => Linux,
        _ => null,
    };

    /// <summary>Re-points the Linux target to <see cref="LinuxArm64"/> on arm64 hosts; every other
    /// combination returns this target unchanged.</summary>
    public MinecraftOsTarget ForArchitecture(Architecture architecture) =>
        architecture == Architecture.Arm64 && Equals(Linux)
            ? LinuxArm64
            : this;

    /// <summary>
    /// Windows and Linux leave LwjglMavenNativesClassifier null, so callers fall back to
    /// NativesClassifier for the maven artifact name.
    /// </summary>
    public static MinecraftOsTarget Windows { get; } = new("windows", "natives-windows");
    /// <summary>
    /// ForArchitecture relies on record value equality: Equals(Linux) is false for LinuxArm64,
    /// because its LwjglMavenNativesClassifier differs, so applying Arm64 twice leaves LinuxArm64
    /// unchanged.
    /// </summary>
    public static MinecraftOsTarget Linux { get; } = new("linux", "natives-linux");

    /// <summary>The Linux arm64 target — identical to <see cref="Linux"/> except the maven
    /// natives classifier carries the arm64 suffix.</summary>
    public static MinecraftOsTarget LinuxArm64 { get; } = new("linux", "natives-linux")
        { LwjglMavenNativesClassifier = "natives-linux-arm64" };
}
