namespace Launcher.Core.Ai;

/// <summary>
/// Hardware class of this machine. Values rise with capability, so tiers compare by number.
/// </summary>
public enum PerformanceTier
{
    Low,
    Medium,
    High,
    Ultra,
}

/// <summary>Places <see cref="SystemSpecs"/> in a <see cref="PerformanceTier"/>.</summary>
public static class PerformanceTierHeuristic
{
    /// <summary>
    /// From the GPU with the most VRAM, the RAM and the logical processors: Ultra at 8192 MB,
    /// 15 GB and 8 threads; High at 4096 MB, 15 GB and 6 threads; Medium at 7 GB and 4 threads.
    /// </summary>
    public static PerformanceTier Classify(SystemSpecs specs)
    {
        var vramMb = specs.Gpus.Count == 0 ? 0 : specs.Gpus.Max(gpu => gpu.VramMb);
        var threads = specs.Cpu.LogicalProcessors;
        if (vramMb >= 8192 && specs.RamGb >= 15 && threads >= 8) return PerformanceTier.Ultra;
        if (vramMb >= 4096 && specs.RamGb >= 15 && threads >= 6) return PerformanceTier.High;
        if (specs.RamGb >= 7 && threads >= 4) return PerformanceTier.Medium;
        return PerformanceTier.Low;
    }
}
