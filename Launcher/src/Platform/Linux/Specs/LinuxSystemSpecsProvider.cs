/*
 * Gathers CPU, memory, GPU and OS details by reading text files under the proc, sys and os-release
 * paths, which are constructor parameters, so another directory tree can be read in their place.
 * Every file read goes through ReadLines, which turns a failed read into no lines, so a missing
 * file gives a fallback value instead of an error. Any other exception yields a whole fallback
 * result with "Unknown CPU", zero RAM and no GPUs. The work runs synchronously, and the returned
 * task has already completed.
 */
using System.Runtime.InteropServices;
using Launcher.Core.Ai;

namespace Launcher.Platform.Linux.Specs;

public sealed class LinuxSystemSpecsProvider : ISystemSpecsProvider
{
    private readonly string _procRoot;
    private readonly string _sysRoot;
    private readonly string _osReleasePath;

    public LinuxSystemSpecsProvider(
        string procRoot = "/proc",
        string sysRoot = "/sys",
        string osReleasePath = "/etc/os-release")
    {
        _procRoot = procRoot;
        _sysRoot = sysRoot;
        _osReleasePath = osReleasePath;
    }

    public Task<SystemSpecs> GetAsync(CancellationToken ct = default)
    {
        try
        {
            // Lines are split on the first colon only, so a value containing colons stays whole;
            // both parts are trimmed because cpuinfo pads keys with tabs.
            var cpuFields = ReadLines(Path.Combine(_procRoot, "cpuinfo"))
                .Select(static line => line.Split(':', 2))
                .Where(static parts => parts.Length == 2)
                .Select(static parts => (Key: parts[0].Trim(), Value: parts[1].Trim()))
                .ToArray();
            // Counts one logical CPU per "processor" entry, with a minimum of one.
            var logical = Math.Max(1, cpuFields.Count(static field => field.Key == "processor"));
            var model = cpuFields.FirstOrDefault(static field => field.Key == "model name").Value;
            var coresText = cpuFields.FirstOrDefault(static field => field.Key == "cpu cores").Value;
            // Eight "processor" lines and "cpu cores : 4" give physical 4 and logical 8; a missing
            // or non-positive value falls back to the logical count.
            var physical = int.TryParse(coresText, out var cores) && cores > 0 ? cores : logical;
            var cpu = new CpuInfo(string.IsNullOrWhiteSpace(model) ? "Unknown CPU" : model, physical, logical);

            // The second whitespace-separated token is the kB figure, e.g. "MemTotal:  16777216
            // kB" gives "16777216".
            var memTotal = ReadLines(Path.Combine(_procRoot, "meminfo"))
                .FirstOrDefault(static line => line.StartsWith("MemTotal:", StringComparison.Ordinal))
                ?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                .ElementAtOrDefault(1);
            // NumberStyles.None rejects signs and decimals, and kB divided by 1,048,576 gives GiB,
            // so 16777216 becomes 16.0; unparseable input gives 0.
            var ramGb = double.TryParse(
                memTotal,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var memKb) && memKb >= 0
                ? memKb / 1_048_576.0
                : 0;

            var gpus = new List<GpuInfo>();
            // Only vendor IDs matching the three cases below are added, and memory size is always
            // reported as 0.
            foreach (var cardPath in ReadCards(Path.Combine(_sysRoot, "class", "drm")))
            {
                var vendor = ReadLines(Path.Combine(cardPath, "device", "vendor")).FirstOrDefault()?.Trim().ToLowerInvariant();
                var name = vendor switch
                {
                    "0x10de" => "NVIDIA",
                    "0x1002" => "AMD",
                    "0x8086" => "Intel",
                    _ => null,
                };
                if (name is not null)
                {
                    gpus.Add(new GpuInfo(name, 0));
                }
            }

            var prettyName = ReadLines(_osReleasePath).FirstOrDefault(static line => line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal));
            // When the file has no PRETTY_NAME line, the version text is just "Linux".
            var os = new OsInfo("Linux", prettyName is null ? "Linux" : Unquote(prettyName["PRETTY_NAME=".Length..]), Architecture());
            return Task.FromResult(new SystemSpecs(cpu, ramGb, gpus, os, Display: null));
        }
        catch
        {
            return Task.FromResult(new SystemSpecs(new CpuInfo("Unknown CPU", 1, 1), 0, Array.Empty<GpuInfo>(), new OsInfo("Linux", "Linux", Architecture()), Display: null));
        }
    }

    private static string Architecture() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    private static string[] ReadLines(string path)
    {
        try { return File.ReadAllLines(path); } catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Keeps names like card0 or card12 but drops connector entries such as card0-HDMI-A-1; the
    /// ordinal sort puts card10 before card2.
    /// </summary>
    private static string[] ReadCards(string path)
    {
        try
        {
            return Directory.GetDirectories(path, "card*")
                .Where(static dir =>
                {
                    var name = Path.GetFileName(dir);
                    return name.Length > 4 && name[4..].All(char.IsAsciiDigit);
                })
                .Order(StringComparer.Ordinal)
                .ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Single-quoted values are stripped literally, and unquoted or unbalanced values are returned
    /// trimmed.
    /// </summary>
    private static string Unquote(string value)
    {
        value = value.Trim();
        if (value.Length < 2)
        {
            return value;
        }
        if (value[0] == '\'' && value[^1] == '\'')
        {
            return value[1..^1];
        }
        if (value[0] != '"' || value[^1] != '"')
        {
            return value;
        }
        var builder = new System.Text.StringBuilder();
        for (var index = 1; index < value.Length - 1; index++)
        {
            // Unescapes \", \\, \$ and \` inside double quotes, so "Foo \"Bar\"" becomes Foo
            // "Bar"; a backslash just before the closing quote is kept as is.
            if (value[index] == '\\' && index + 1 < value.Length - 1 && value[index + 1] is '"' or '\\' or '$' or '`')
            {
                index++;
            }
            builder.Append(value[index]);
        }
        return builder.ToString();
    }
}
