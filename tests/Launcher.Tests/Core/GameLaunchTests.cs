/*
 * Checks that LaunchAuthorizedAsync on IGameLauncher gets the server address from its callback and
 * passes it on as the server address of LaunchAsync. The fake launcher does no process work,
 * reports nothing as running and drops event subscribers, so the only thing the test can observe
 * is the address it last received.
 */
using Launcher.Core.Minecraft;

namespace Launcher.Tests.Core;

public sealed class GameLaunchTests
{
    private sealed class RecordingLauncher : IGameLauncher
    {
        public string? Address { get; private set; }
        public Task LaunchAsync(string instanceId, string? accountId = null, string? serverAddress = null,
            IProgress<LaunchProgress>? progress = null, CancellationToken ct = default)
        {
            Address = serverAddress;
            return Task.CompletedTask;
        }
        public bool IsRunning(string instanceId) => false;
        public void Stop(string instanceId) { }
        public event EventHandler<GameStartedEventArgs>? Started { add { } remove { } }
        public event EventHandler<GameExitedEventArgs>? Exited { add { } remove { } }
        public event EventHandler<GameServerChangedEventArgs>? ServerChanged { add { } remove { } }
    }

    [Fact]
    public async Task AuthorizedLaunchJoinsTheProvidedAddress()
    {
        IGameLauncher launcher = new RecordingLauncher();

        // The callback ignores its token and returns a fixed host and port; the assert expects
        // that exact string, port included, to reach the launcher.
        await launcher.LaunchAuthorizedAsync("inst-1", "acc-1", _ => Task.FromResult("play.example:25570"));

        Assert.Equal("play.example:25570", ((RecordingLauncher)launcher).Address);
    }
}
