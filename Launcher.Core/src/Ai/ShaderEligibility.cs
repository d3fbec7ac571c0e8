/*
 * Decides how much shader support a machine gets (None, Light or Full) from its hardware specs,
 * with optional catalog minimums that can only tighten the built-in thresholds. Evaluate picks the
 * GPU with the most VRAM, rejects unusable adapters, checks thresholds against the tier from
 * PerformanceTierHeuristic, then steps down one level on displays 3840 pixels wide or more.
 */
using System;
using System.Linq;

namespace Launcher.Core.Ai
{
    /// <summary>
    /// A null field keeps the built-in threshold for that requirement.
    /// </summary>
    public sealed record ShaderMin(int? LightVramMb = null, int? FullVramMb = null, double? RamGb = null);

    public static class ShaderEligibility
    {
        private const int LightVramMb = 4096;
        private const int FullVramMb = 8192;
        private const double RequiredRamGb = 15.0;

        public static ShaderAllowance Evaluate(SystemSpecs specs, ShaderMin? catalogMin = null)
        {
            if (specs is null || specs.Gpus.Count is 0)
            {
                return ShaderAllowance.None;
            }

            // The most VRAM wins, and on a tie the earlier GPU in the list wins because ThenBy
            // sorts by original index.
            GpuInfo bestGpu = specs.Gpus
                .Select((gpu, index) => (gpu, index))
                .OrderByDescending(item => item.gpu.VramMb)
                .ThenBy(item => item.index)
                .First().gpu;

            // A blank name, a basic display adapter or zero VRAM counts as no usable GPU.
            if (string.IsNullOrWhiteSpace(bestGpu.Name)
                || bestGpu.Name.Contains("microsoft basic", StringComparison.OrdinalIgnoreCase)
                || bestGpu.VramMb is 0)
            {
                return ShaderAllowance.None;
            }

            // Math.Max means a catalog value can only raise a threshold: a LightVramMb of 2048
            // still yields 4096, while 6144 yields 6144.
            int minLight = Math.Max(LightVramMb, catalogMin?.LightVramMb ?? LightVramMb);
            int minFull = Math.Max(FullVramMb, catalogMin?.FullVramMb ?? FullVramMb);
            double minRam = Math.Max(RequiredRamGb, catalogMin?.RamGb ?? RequiredRamGb);

            var tier = PerformanceTierHeuristic.Classify(specs);

            // Full needs the Ultra tier, full VRAM and 8 threads; Light needs at least the Medium
            // tier (Low forces fast graphics), light VRAM and 6 threads.
            var allowance = tier is PerformanceTier.Ultra && bestGpu.VramMb >= minFull && specs.RamGb >= minRam && specs.Cpu.LogicalProcessors >= 8
                ? ShaderAllowance.Full
                : tier >= PerformanceTier.Medium && bestGpu.VramMb >= minLight && specs.RamGb >= minRam && specs.Cpu.LogicalProcessors >= 6
                    ? ShaderAllowance.Light
                    : ShaderAllowance.None;

            // A null Display compares false here, so the allowance is kept unchanged.
            return specs.Display?.Width >= 3840
                ? allowance switch
                {
                    ShaderAllowance.Light => ShaderAllowance.None,
                    ShaderAllowance.Full => ShaderAllowance.Light,
                    _ => ShaderAllowance.None,
                }
                : allowance;
        }

        public static bool IsShaderLoader(string project) =>
            string.Equals(project, "iris", StringComparison.OrdinalIgnoreCase)
            || string.Equals(project, "oculus", StringComparison.OrdinalIgnoreCase);
    }
}
