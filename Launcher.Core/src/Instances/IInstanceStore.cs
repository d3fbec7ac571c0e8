namespace Launcher.Core.Instances;

/// <summary>Where the user's instances are kept.</summary>
public interface IInstanceStore
{
    Task<IReadOnlyList<Instance>> ListAsync(CancellationToken ct = default);

    /// <summary>Creates an instance from <paramref name="request"/> and returns it.</summary>
    Task<Instance> CreateAsync(CreateInstanceRequest request, CancellationToken ct = default);
}

/// <summary>The game-config files to stage on first launch of a "scratch" instance.</summary>
public sealed class GameConfigPlan
{
}
