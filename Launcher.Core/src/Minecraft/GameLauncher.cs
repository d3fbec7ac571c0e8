using System;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher.Core.Minecraft;

/// <summary>
/// Event args for when a launched game process exits.
/// </summary>
/// <param name="InstanceId">The instance ID.</param>
/// <param name="ExitCode">The process exit code.</param>
/// <param name="Crashed">True if the game crashed.</param>
public sealed record GameExitedEventArgs(string InstanceId, int ExitCode, bool Crashed);

/// <summary>
/// Event args for when a launched game process starts.
/// </summary>
/// <param name="InstanceId">The instance ID.</param>
public sealed record GameStartedEventArgs(string InstanceId);

/// <summary>
/// One step of a launch.
/// </summary>
/// <param name="Stage">The stage the launch has reached.</param>
public sealed record LaunchProgress(string Stage);

/// <summary>
/// Launches game instances and tracks their running processes.
/// </summary>
public interface IGameLauncher
{
    /// <summary>Launch the instance. Progress events stream back through <paramref name="progress"/>.</summary>
    /// <param name="instanceId">Instance ID to launch.</param>
    /// <param name="accountId">Optional account ID to use for authentication.</param>
    /// <param name="serverAddress">Optional server address to auto-join on launch.</param>
    /// <param name="progress">Progress reporter for launch stages.</param>
    /// <param name="ct">Cancellation token.</param>
    Task LaunchAsync(string instanceId, string? accountId = null, string? serverAddress = null,
        IProgress<LaunchProgress>? progress = null, CancellationToken ct = default);

    /// <summary>
    /// Launch the instance after obtaining the server address from
    /// <paramref name="serverAddressProvider"/>.
    /// </summary>
    /// <param name="instanceId">Instance ID to launch.</param>
    /// <param name="accountId">Account ID to use for authentication.</param>
    /// <param name="serverAddressProvider">Async delegate that supplies the server address to join.</param>
    /// <param name="progress">Progress reporter for launch stages.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task LaunchAuthorizedAsync(string instanceId, string accountId,
        Func<CancellationToken, Task<string>> serverAddressProvider,
        IProgress<LaunchProgress>? progress = null, CancellationToken ct = default)
    {
        // The address is fetched with the same token before anything starts, so a cancelled token
        // or a throwing provider ends the call without LaunchAsync ever running. A null result is
        // passed on exactly as if no server address had been given. ConfigureAwait(false) lets the
        // launch continue without returning to the caller's context.
        var serverAddress = await serverAddressProvider(ct).ConfigureAwait(false);
        // This goes through the interface, so whichever LaunchAsync the implementing class
        // provides does the actual launch and reports the progress.
        await LaunchAsync(instanceId, accountId, serverAddress, progress, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true if the instance's game process is currently running.
    /// </summary>
    bool IsRunning(string instanceId);

    /// <summary>
    /// Stop the running instance.
    /// </summary>
    void Stop(string instanceId);

    /// <summary>
    /// Fires when the game process starts.
    /// </summary>
    event EventHandler<GameStartedEventArgs>? Started;

    /// <summary>
    /// Fires when the game process exits.
    /// </summary>
    event EventHandler<GameExitedEventArgs>? Exited;

    /// <summary>
    /// Fires when the player moves to a different server.
    /// </summary>
    event EventHandler<GameServerChangedEventArgs>? ServerChanged;
}
