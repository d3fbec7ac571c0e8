/*
 * Points the Linux specs reader at a fake proc, sys and os-release tree in a temp folder and
 * checks each parsed field and its fallback. Write creates any missing parent folders before
 * writing the file.
 */
using Launcher.Platform.Linux.Specs;

namespace Launcher.Tests.Program;

public sealed class LinuxSystemSpecsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private void Write(string relative, string text)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    private Task<Launcher.Core.Ai.SystemSpecs> ReadAsync() =>
        new LinuxSystemSpecsProvider(Path.Combine(_dir, "proc"), Path.Combine(_dir, "sys"), Path.Combine(_dir, "os-release")).GetAsync();

    [Fact]
    public async Task SpecsAreReadFromProcSysAndOsRelease()
    {
        // Four processor entries, each reporting 2 cores, give 2 physical cores and 4 logical
        // processors.
        Write("proc/cpuinfo", string.Concat(Enumerable.Range(0, 4).Select(i =>
            $"processor\t: {i}\nmodel name\t: Ryzen 5 5600\ncpu cores\t: 2\n\n")));
        // Only MemTotal counts: 16384000 kB / 1024 / 1024 = 15.625 GB.
        Write("proc/meminfo", "MemFree:   100 kB\nMemTotal:       16384000 kB\n");
        // The expected GPUs follow card number, card0 then card1, not the write order; the
        // connector entry card0-HDMI-A-1 and card2's vendor add nothing.
        Write("sys/class/drm/card1/device/vendor", "0x8086\n");
        Write("sys/class/drm/card0/device/vendor", "0x10DE\n");
        Write("sys/class/drm/card0-HDMI-A-1/device/vendor", "0x1002\n");
        Write("sys/class/drm/card2/device/vendor", "0x1234\n");
        // PRETTY_NAME is quoted and holds escaped inner quotes, which must come out unescaped.
        Write("os-release", "NAME=Debian\nPRETTY_NAME=\"Debian GNU/Linux 12 (\\\"bookworm\\\")\"\n");

        var specs = await ReadAsync();

        Assert.Equal(("Ryzen 5 5600", 2, 4), (specs.Cpu.Model, specs.Cpu.PhysicalCores, specs.Cpu.LogicalProcessors));
        Assert.Equal(15.625, specs.RamGb);
        Assert.Equal(["NVIDIA", "Intel"], specs.Gpus.Select(g => g.Name));
        Assert.Equal("Debian GNU/Linux 12 (\"bookworm\")", specs.Os.Version);
    }

    [Fact]
    public async Task MissingFilesFallBackFieldByField()
    {
        // A zero core count is raised to 1, and the missing meminfo, drm and os-release files give
        // 0 GB, no GPUs and "Linux".
        Write("proc/cpuinfo", "processor : 0\ncpu cores : 0\n");

        var specs = await ReadAsync();

        Assert.Equal(("Unknown CPU", 1, 1), (specs.Cpu.Model, specs.Cpu.PhysicalCores, specs.Cpu.LogicalProcessors));
        Assert.Equal(0, specs.RamGb);
        Assert.Empty(specs.Gpus);
        Assert.Equal(("Linux", "Linux"), (specs.Os.Name, specs.Os.Version));
    }
}
