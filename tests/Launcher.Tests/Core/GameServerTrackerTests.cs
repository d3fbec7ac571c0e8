/*
 * Drives GameServerTracker with whole client log lines and a hand-set clock, and records each
 * value it raises through ServerChanged. The tests expect a connect line to report nothing until a
 * world-loaded line follows. Switching servers should report null in between, and a stop line
 * should clear the server only once Tick runs after the grace period. Chat and name-prefixed lines
 * should change nothing.
 */
using Launcher.Core.Minecraft;

namespace Launcher.Tests.Core;

public sealed class GameServerTrackerTests : IDisposable
{
    /// <summary>
    /// The tracker reads this clock through its injected delegate, so tests move time by changing
    /// the field and then calling Tick, with no real waiting.
    /// </summary>
    private DateTimeOffset _now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly GameServerTracker _tracker;
    private readonly List<string?> _changes = new();

    public GameServerTrackerTests()
    {
        _tracker = new GameServerTracker(() => _now);
        _tracker.ServerChanged += (_, server) => _changes.Add(server);
    }

    public void Dispose() => _tracker.Dispose();

    /// <summary>
    /// Adds a timestamp and thread tag to each message, so the tracker sees full log lines rather
    /// than bare messages.
    /// </summary>
    private void Feed(params string[] messages)
    {
        foreach (var message in messages) _tracker.Feed("[12:00:00] [Render thread/INFO]: " + message);
    }

    [Fact]
    public void ConnectThenWorldLoadedReportsTheServerWithoutTheDefaultPort()
    {
        // The mixed-case host with a trailing dot and the default port is expected to become a
        // lower-case host with no port. The non-default 25566 in the next test is kept as
        // host:port.
        Feed("Connecting to Play.Example.com., 25565");
        Assert.Empty(_changes);

        Feed("Loaded 12 advancements");

        Assert.Equal(["play.example.com"], _changes);
        Assert.Equal("play.example.com", _tracker.CurrentServer);
    }

    [Fact]
    public void SwitchingReportsOldNullNew()
    {
        // Connecting to b while a is current reports null at once, and each later world-loaded
        // line reports the pending server.
        Feed("Connecting to a.example", "Started 4 worker threads", "Connecting to b.example, 25566", "Time from main menu to in-game was 3s");

        Assert.Equal(["a.example", null, "b.example:25566"], _changes);
    }

    [Theory]
    [InlineData("Client disconnected with reason: Kicked")]
    [InlineData("Starting integrated minecraft server version 1.21.1")]
    public void LeavingForMenuOrSinglePlayerReportsNull(string message)
    {
        Feed("Connecting to a.example", "Loaded 1 advancements", message);

        Assert.Equal(["a.example", null], _changes);
    }

    [Fact]
    public void StopReportsNullOnlyAfterTheGrace()
    {
        Feed("Connecting to a.example", "Loaded 1 advancements", "Stopping worker threads");
        // One second short of LeaveGrace the server must still be current. The next second reaches
        // the grace exactly and clears it, so null appears only after the second Tick.
        _now += GameServerLogParser.LeaveGrace - TimeSpan.FromSeconds(1);
        _tracker.Tick();
        Assert.Equal("a.example", _tracker.CurrentServer);

        _now += TimeSpan.FromSeconds(1);
        _tracker.Tick();

        Assert.Equal(["a.example", null], _changes);
    }

    [Fact]
    public void ChatLinesChangeNothing()
    {
        // Both lines carry text that would otherwise change the server, but a chat line and a line
        // starting with a bracketed name are expected to be ignored.
        Feed("Connecting to a.example", "Loaded 1 advancements", "[CHAT] <Steve> Connecting to evil.example", "[Steve] Client disconnected with reason: x");

        Assert.Equal(["a.example"], _changes);
    }
}
