/*
 * Checks how the host OS and architecture map to a Java runtime target, a Minecraft native
 * classifier and a path comparison mode. Windows on Arm64 is expected to reuse the x64 targets,
 * and Linux is the only host moved to Arm64. MacOS has no target and returns null.
 */
using System.Runtime.InteropServices;
using Launcher.Core.Platform;

namespace Launcher.Tests.Core;

public sealed class PlatformTargetTests
{
    [Fact]
    public void JavaRuntimeFollowsOsAndArchitecture()
    {
        Assert.Same(JavaRuntimeTarget.WindowsX64, JavaRuntimeTarget.For(HostOs.Windows, Architecture.Arm64));
        Assert.Same(JavaRuntimeTarget.LinuxAarch64, JavaRuntimeTarget.For(HostOs.Linux, Architecture.Arm64));
        Assert.Same(JavaRuntimeTarget.LinuxX64, JavaRuntimeTarget.For(HostOs.Linux, Architecture.X64));
        Assert.Null(JavaRuntimeTarget.For(HostOs.MacOS, Architecture.Arm64));
    }

    [Fact]
    public void MinecraftTargetMovesOnlyLinuxToArm64()
    {
        // ForArchitecture returns the same instance when nothing changes, so Assert.Same checks
        // identity and not just equal values.
        var arm = MinecraftOsTarget.For(HostOs.Linux)!.ForArchitecture(Architecture.Arm64);
        Assert.Equal("natives-linux-arm64", arm.LwjglMavenNativesClassifier);
        Assert.Same(arm, arm.ForArchitecture(Architecture.Arm64));
        Assert.Same(MinecraftOsTarget.Linux, MinecraftOsTarget.Linux.ForArchitecture(Architecture.X64));
        Assert.Same(MinecraftOsTarget.Windows, MinecraftOsTarget.For(HostOs.Windows)!.ForArchitecture(Architecture.Arm64));
        Assert.Null(MinecraftOsTarget.For(HostOs.MacOS));
    }

    [Fact]
    public void PathsCompareWithoutCaseOnlyOnWindows()
    {
        Assert.Equal(StringComparison.OrdinalIgnoreCase, HostPlatform.For(HostOs.Windows));
        Assert.Equal(StringComparison.Ordinal, HostPlatform.For(HostOs.Linux));
    }
}
