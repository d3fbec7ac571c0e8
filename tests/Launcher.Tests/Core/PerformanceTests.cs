/*
 * Checks hardware-based tuning: caps per tier, memory clamping, per-mod tier floors, tier
 * classification from system specs, and shader eligibility. Specs builds a machine with an
 * integrated adapter at zero VRAM plus a second adapter with the given VRAM. The 8192 MB cases can
 * therefore reach the higher tiers only if the second adapter is the one counted.
 */
using Launcher.Core.Ai;

namespace Launcher.Tests.Core;

public sealed class PerformanceTests
{
    private static SystemSpecs Specs(int vramMb, double ramGb, int threads, int? width = null, string gpu = "NVIDIA") =>
        new(new CpuInfo("cpu", threads, threads), ramGb, [new GpuInfo("Intel", 0), new GpuInfo(gpu, vramMb)],
            new OsInfo("Linux", "Debian", "x64"), width is { } w ? new DisplayInfo(w) : null);

    [Fact]
    public void CapsFollowTheTier()
    {
        Assert.True(PerformanceCaps.For(PerformanceTier.Low).ForceFastGraphics);
        Assert.False(PerformanceCaps.For(PerformanceTier.Medium).DistantHorizonsAllowed);
        Assert.Equal(256, PerformanceCaps.For(PerformanceTier.Ultra).DistantHorizonsLodCap);
        // A value outside the enum's defined tiers is expected to throw rather than fall back to a
        // default.
        Assert.Throws<ArgumentOutOfRangeException>(() => PerformanceCaps.For((PerformanceTier)9));
    }

    [Fact]
    public void MemoryIsClampedBetweenFloorHalfOfRamAndHardCap()
    {
        // Worked cases: 12000 MB on 6 GB of RAM is cut to half the RAM, 3072. 512 MB is raised to
        // 1024. 20000 MB on 64 GB stops at the 8192 cap. On 2 GB of RAM the result is 2048, which
        // is above half the RAM.
        Assert.Equal(3072, PerformanceCaps.ClampMemoryMb(12000, 6, 2048));
        Assert.Equal(1024, PerformanceCaps.ClampMemoryMb(512, 32, 2048));
        Assert.Equal(8192, PerformanceCaps.ClampMemoryMb(20000, 64, 2048));
        Assert.Equal(2048, PerformanceCaps.ClampMemoryMb(4096, 2, 2048));
    }

    [Fact]
    public void TierFloorTakesTheStricterAndTheCatalogCannotLowerDistantHorizons()
    {
        // The stricter of the built-in tier and the catalog tier applies, and mod names match
        // without case. DistantHorizons fails at Medium even when the catalog says Low and passes
        // at High. A catalog value of Ultra raises its floor, and a catalog value of High raises
        // the floor for iris.
        Assert.False(PerformanceCaps.MeetsTierFloor("DistantHorizons", PerformanceTier.Medium, PerformanceTier.Low));
        Assert.True(PerformanceCaps.MeetsTierFloor("distanthorizons", PerformanceTier.High));
        Assert.False(PerformanceCaps.MeetsTierFloor("distanthorizons", PerformanceTier.High, PerformanceTier.Ultra));
        Assert.False(PerformanceCaps.MeetsTierFloor("iris", PerformanceTier.Medium, PerformanceTier.High));
        Assert.True(PerformanceCaps.MeetsTierFloor("sodium", PerformanceTier.Low));
    }

    [Fact]
    public void TierRisesWithVramRamAndThreads()
    {
        // Ultra needs 8 threads with 8 GB of VRAM and 15 GB of RAM, and 6 threads drop it to High.
        // 3 threads give Low despite strong memory. Zero VRAM with 7 GB and 4 threads still
        // reaches Medium.
        Assert.Equal(PerformanceTier.Ultra, PerformanceTierHeuristic.Classify(Specs(8192, 15, 8)));
        Assert.Equal(PerformanceTier.High, PerformanceTierHeuristic.Classify(Specs(8192, 15, 6)));
        Assert.Equal(PerformanceTier.Medium, PerformanceTierHeuristic.Classify(Specs(0, 7, 4)));
        Assert.Equal(PerformanceTier.Low, PerformanceTierHeuristic.Classify(Specs(8192, 16, 3)));
    }

    [Fact]
    public void ShadersFollowTierVramAndRam()
    {
        // Full shaders need the tier, the VRAM and the RAM together. 4096 MB with 6 threads gives
        // Light, 2048 MB gives none, and 8 GB of RAM gives none even with 8 GB of VRAM.
        Assert.Equal(ShaderAllowance.Full, ShaderEligibility.Evaluate(Specs(8192, 16, 8)));
        Assert.Equal(ShaderAllowance.Light, ShaderEligibility.Evaluate(Specs(4096, 16, 6)));
        Assert.Equal(ShaderAllowance.None, ShaderEligibility.Evaluate(Specs(2048, 16, 8)));
        Assert.Equal(ShaderAllowance.None, ShaderEligibility.Evaluate(Specs(8192, 8, 8)));
    }

    [Fact]
    public void CatalogMinimumOnlyRaisesTheFloor()
    {
        // A catalog minimum can only make shaders harder to get. A higher VRAM need for Full drops
        // Full to Light, a 32 GB RAM need removes Light, and minimums below the machine's own
        // values leave None unchanged.
        Assert.Equal(ShaderAllowance.Light, ShaderEligibility.Evaluate(Specs(8192, 16, 8), new ShaderMin(FullVramMb: 12288)));
        Assert.Equal(ShaderAllowance.None, ShaderEligibility.Evaluate(Specs(4096, 16, 6), new ShaderMin(RamGb: 32)));
        Assert.Equal(ShaderAllowance.None, ShaderEligibility.Evaluate(Specs(2048, 16, 8), new ShaderMin(1024, 2048, 4)));
    }

    [Fact]
    public void WideDisplaysAndBasicAdaptersLoseShaders()
    {
        // A 3840-pixel-wide display costs one step, Full to Light and Light to None. A GPU named
        // as the basic render driver gets no shaders.
        Assert.Equal(ShaderAllowance.Light, ShaderEligibility.Evaluate(Specs(8192, 16, 8, width: 3840)));
        Assert.Equal(ShaderAllowance.None, ShaderEligibility.Evaluate(Specs(4096, 16, 6, width: 3840)));
        Assert.Equal(ShaderAllowance.None, ShaderEligibility.Evaluate(Specs(8192, 16, 8, gpu: "Microsoft Basic Render Driver")));
    }
}
