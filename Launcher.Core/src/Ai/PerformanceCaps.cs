namespace Launcher.Core.Ai;

/// <summary>
/// Concrete hardware ceilings for one <see cref="PerformanceTier"/>.
/// </summary>
/// <param name="RenderDistanceDefault">Vanilla <c>renderDistance</c> for a first launch.</param>
/// <param name="RenderDistanceCap">Hard max for renderDistance on this tier.</param>
/// <param name="SimulationDistanceDefault">Vanilla <c>simulationDistance</c> for a first launch.</param>
/// <param name="SimulationDistanceCap">Hard max for simulationDistance on this tier.</param>
/// <param name="ForceFastGraphics">Pin the fast graphics profile on this tier.</param>
/// <param name="ForceDecreasedParticles">Cap vanilla particle density on this tier.</param>
/// <param name="EntityDistanceScaling">
/// Vanilla entityDistanceScaling multiplier (1.0 = unscaled).
/// </param>
public sealed record PerformanceCaps(
	int RenderDistanceDefault,
	int RenderDistanceCap,
	int SimulationDistanceDefault,
	int SimulationDistanceCap,
	bool ForceFastGraphics,
	bool ForceDecreasedParticles,
	double EntityDistanceScaling,
	int? DistantHorizonsLodDefault,
	int? DistantHorizonsLodCap)
{
	/// <summary>
	/// Distant Horizons is allowed only on tiers that set <see cref="DistantHorizonsLodDefault"/>.
	/// </summary>
	public bool DistantHorizonsAllowed => DistantHorizonsLodDefault is not null;
	/// <summary>The caps for a tier — constants only, no I/O.</summary>
	public static PerformanceCaps For(PerformanceTier tier) => tier switch
	{
		// Low: reduced entity scaling, fast graphics and a particle cap; no Distant Horizons.
		PerformanceTier.Low => new(
			RenderDistanceDefault: 8, RenderDistanceCap: 10,
			SimulationDistanceDefault: 6, SimulationDistanceCap: 8,
			ForceFastGraphics: true, ForceDecreasedParticles: true,
			EntityDistanceScaling: 0.75,
			DistantHorizonsLodDefault: null, DistantHorizonsLodCap: null),
		PerformanceTier.Medium => new(
			RenderDistanceDefault: 12, RenderDistanceCap: 14,
			SimulationDistanceDefault: 10, SimulationDistanceCap: 10,
			ForceFastGraphics: false, ForceDecreasedParticles: false,
			EntityDistanceScaling: 1.0,
			DistantHorizonsLodDefault: null, DistantHorizonsLodCap: null),
		PerformanceTier.High => new(
			RenderDistanceDefault: 16, RenderDistanceCap: 20,
			SimulationDistanceDefault: 12, SimulationDistanceCap: 12,
			ForceFastGraphics: false, ForceDecreasedParticles: false,
			EntityDistanceScaling: 1.0,
			DistantHorizonsLodDefault: 128, DistantHorizonsLodCap: 192),
		PerformanceTier.Ultra => new(
			RenderDistanceDefault: 20, RenderDistanceCap: 32,
			SimulationDistanceDefault: 12, SimulationDistanceCap: 16,
			ForceFastGraphics: false, ForceDecreasedParticles: false,
			EntityDistanceScaling: 1.0,
			DistantHorizonsLodDefault: 192, DistantHorizonsLodCap: 256),
		_ => throw new ArgumentOutOfRangeException(nameof(tier), tier, null)
	};

	/// <summary>
	/// Pick-maximum floor, half-of-RAM ceiling and a hard 8192 MB cap — the one
	/// memory-slider formula.
	/// </summary>
	public static int MaxMemoryMb(double ramGb, int pickMaxMb) =>
		Math.Max(pickMaxMb, Math.Min((int)(ramGb * 1024 / 2), 8192));

	/// <summary>
	/// Result is always at least 1024 MB. Math.Clamp throws if its minimum exceeds its maximum, so
	/// MaxMemoryMb must return at least 1024. That holds only if pickMaxMb is at least 1024 or RAM
	/// is at least 2 GB. Example: 6 GB RAM with pickMaxMb 2048 gives a ceiling of 3072, so a 12000
	/// MB request becomes 3072.
	/// </summary>
	public static int ClampMemoryMb(int requestedMb, double ramGb, int pickMaxMb) =>
		Math.Clamp(requestedMb, 1024, MaxMemoryMb(ramGb, pickMaxMb));

	/// <summary>The minimum tier a project needs regardless of the catalog, if any.</summary>
	public static PerformanceTier? CodeMinTier(string project) =>
		string.Equals(project, "distanthorizons", StringComparison.OrdinalIgnoreCase) ? PerformanceTier.High : null;

	/// <summary>
	/// True when the hardware tier reaches the stricter of the code and catalog minimum tiers.
	/// </summary>
	public static bool MeetsTierFloor(string project, PerformanceTier hardwareTier, PerformanceTier? catalogMinTier = null)
	{
		// The code minimum cannot be lowered by the catalog. For "distanthorizons", even a catalog
		// saying Low still yields a High floor.
		var codeMin = CodeMinTier(project);
		// When both minimums exist, the stricter one wins, which relies on the enum's numeric
		// order rising with tier. Otherwise whichever one is present is used.
		PerformanceTier? floor = codeMin is { } code && catalogMinTier is { } catalog
			? (code > catalog ? code : catalog)
			: codeMin ?? catalogMinTier;
		// With no floor from either source, every hardware tier passes.
		return floor is not { } min || hardwareTier >= min;
	}
}
