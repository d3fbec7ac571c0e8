namespace Launcher.Core.Ai;

/// <summary>The hardware and OS the launcher runs on.</summary>
public sealed record SystemSpecs(
    CpuInfo Cpu,
    double RamGb,
    IReadOnlyList<GpuInfo> Gpus,
    OsInfo Os,
    DisplayInfo? Display);

public sealed record CpuInfo(string Model, int PhysicalCores, int LogicalProcessors);

/// <summary>A graphics adapter; <paramref name="VramMb"/> is 0 when unknown.</summary>
public sealed record GpuInfo(string Name, int VramMb);

public sealed record OsInfo(string Name, string Version, string Architecture);

/// <summary>The main display, in pixels.</summary>
public sealed record DisplayInfo(int Width);

/// <summary>Reads the <see cref="SystemSpecs"/> of this machine.</summary>
public interface ISystemSpecsProvider
{
    Task<SystemSpecs> GetAsync(CancellationToken ct = default);
}
