namespace Launcher.Core.Worlds;

/// <summary>
/// Starts a game instance after a Worlds address has been prepared.
/// </summary>
public interface IWorldsGameStarter
{
    /// <summary>
    /// Starts the process for an instance (or account fallback), using the
    /// address returned by the final server address callback.
    /// </summary>
    Task StartAsync(string? instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress, CancellationToken ct);
}
