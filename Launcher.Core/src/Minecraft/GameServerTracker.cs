using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Launcher.Core.Minecraft;

/// <summary>
/// Turns the game client's own log lines into the multiplayer server it is in.
///
/// The client logs
/// <c>Connecting to &lt;host&gt;[, &lt;port&gt;]</c> for every connection, then
/// <c>Loaded &lt;n&gt; advancements</c> / <c>Started &lt;n&gt; worker threads</c>
/// once the world is there, and
/// <c>Stopping worker threads</c> before going back to the main menu.
///
/// A logged disconnect reason, or the start of an integrated server, means the
/// player is not on a multiplayer server.
/// </summary>
public sealed partial class GameServerLogParser
{
    public const int DefaultPort = 25565;

    /// <summary>
    /// How long the client may announce the next connection after the workers
    /// stop before that stop is taken to mean the player is back at the menu.
    /// </summary>
    public static readonly TimeSpan LeaveGrace = TimeSpan.FromSeconds(6);

    private readonly Func<DateTimeOffset> _clock;

    private DateTimeOffset? _stoppedAt;
    private string? _pending;

    public GameServerLogParser(Func<DateTimeOffset>? clock = null) =>
        _clock = clock ?? (() => DateTimeOffset.UtcNow);

    /// <summary>
    /// The server the player is on right now, or <c>null</c> at the main menu /
    /// in single player.
    /// </summary>
    public string? CurrentServer { get; private set; }

    /// <summary>Fires once per actual change; never repeats the same value.</summary>
    public event EventHandler<string?>? ServerChanged;

    /// <summary>Reads one raw log line (timestamp prefix and all).</summary>
    public void Feed(string? line)
    {
        if (string.IsNullOrEmpty(line)) return;
        if (!TryMessageOf(line, out var message)) return;

        var connecting = ConnectingRegex().Match(message);
        if (connecting.Success)
        {
            // A new connection cancels any pending stop and clears the old server at once, so a
            // switch reads as old, then null, then new rather than old straight to new.
            _stoppedAt = null;
            Set(null);
            // The address is held back until the world loads, so a failed connect never reports a
            // server.
            _pending = Address(connecting.Groups["host"].Value, connecting.Groups["port"].Value);
            return;
        }

        if (WorldLoadedRegex().IsMatch(message))
        {
            _stoppedAt = null;
            // A load line with nothing pending, such as a second "Started" line, changes nothing
            // beyond cancelling the stop.
            if (_pending is { } pending)
            {
                Set(pending);
                _pending = null;
            }
            return;
        }

        if (DisconnectedRegex().IsMatch(message))
        {
            _stoppedAt = null;
            _pending = null;
            Set(null);
            return;
        }

        if (IntegratedServerRegex().IsMatch(message))
        {
            _stoppedAt = null;
            _pending = null;
            Set(null);
            return;
        }

        // Reached only when a worker start did not already match as a world load above; it just
        // cancels a pending stop.
        if (WorkersStartedRegex().IsMatch(message))
        {
            _stoppedAt = null;
            return;
        }

        // Only a stop while on a server starts the grace clock; at the menu or in single player
        // the line is ignored.
        if (CurrentServer is null || !WorkersStoppedRegex().IsMatch(message)) return;

        // ??= keeps the first stop time, so repeated stop lines cannot push the leave further out.
        _stoppedAt ??= _clock();
    }

    /// <summary>
    /// Re-evaluates the pending stop against the clock. The host calls this on a
    /// timer so that "player is at the menu" is reached one
    /// <see cref="LeaveGrace"/> after the stop rather than on the line after.
    /// </summary>
    public void Tick()
    {
        // Nothing happens until a full LeaveGrace has passed; with the 2s timer the leave lands
        // between 6s and 8s after the stop.
        if (_stoppedAt is not { } stoppedAt || _clock() - stoppedAt < LeaveGrace) return;

        _stoppedAt = null;
        Set(null);
    }

    private void Set(string? server)
    {
        // Ordinal compare on the normalised address; this is what keeps the event from repeating a
        // value.
        if (string.Equals(CurrentServer, server, StringComparison.Ordinal)) return;

        CurrentServer = server;
        ServerChanged?.Invoke(this, server);
    }

    private static bool TryMessageOf(string line, out string message)
    {
        var prefix = LinePrefixRegex().Match(line);
        // Lines without the time and thread prefix are checked as they stand.
        message = prefix.Success ? prefix.Groups["msg"].Value : line;
        // Server chat is echoed with a bracketed username and can say anything,
        // so it may not drive the state machine.
        return !message.StartsWith('[') && !message.Contains("[CHAT]", StringComparison.Ordinal);
    }

    // Normalise so an address compares equal however it was spelled, and put
    // a non-default port on so two servers that share a host stay distinct.
    private static string Address(string host, string port)
    {
        var hostPart = host.Trim().TrimEnd('.').ToLowerInvariant();
        // Port 25565, 0, or anything over 65535 is dropped, so "Example.com., 25565" and
        // "example.com" both give "example.com", while port 25566 gives "example.com:25566".
        return int.TryParse(port, out var p) && p is not DefaultPort and > 0 and <= 65535
            ? $"{hostPart}:{p}"
            : hostPart;
    }

    /// <summary>
    /// Matches the "[hh:mm:ss] [thread/LEVEL]: message" prefix; the hour may be one or two digits.
    /// </summary>
    [GeneratedRegex(@"^\[\d{1,2}:\d{2}:\d{2}\]\s*\[[^\]]*\]:\s*(?<msg>.*)$")]
    private static partial Regex LinePrefixRegex();

    /// <summary>
    /// Host stops at a comma or space; the port is optional and at most five digits.
    /// </summary>
    [GeneratedRegex(@"^Connecting to (?<host>[^\s,]+)(?:,\s*(?<port>\d{1,5}))?\s*$")]
    private static partial Regex ConnectingRegex();

    [GeneratedRegex("^(Loaded \\d+ advancements|Started \\d+ worker threads|Time from main menu to in-game)")]
    private static partial Regex WorldLoadedRegex();

    [GeneratedRegex("^Client disconnected with reason:")]
    private static partial Regex DisconnectedRegex();

    [GeneratedRegex(@"^Stopping worker threads")]
    private static partial Regex WorkersStoppedRegex();

    [GeneratedRegex(@"^Started \d+ worker threads")]
    private static partial Regex WorkersStartedRegex();

    // Game log line that marks the *start* of a local integrated server.
    [GeneratedRegex(@"^Starting integrated minecraft server", RegexOptions.IgnoreCase)]
    private static partial Regex IntegratedServerRegex();
}

/// <summary>
/// Watches the game's log lines and reports the multiplayer server the player
/// is on, re-checking a pending stop on a timer. See
/// <see cref="GameServerLogParser"/>
/// </summary>
public sealed class GameServerTracker : IDisposable
{
    public event EventHandler<string?>? ServerChanged;

    /// <summary>
    /// How often the pending stop is re-checked. Two seconds bounds the delay
    /// to <see cref="GameServerLogParser.LeaveGrace"/> + 2s.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);

    private readonly GameServerLogParser _parser;
    private readonly Timer _timer;
    private readonly object _gate = new();
    /// <summary>
    /// Holds the changes one step raises; cleared at the start of every step.
    /// </summary>
    private readonly List<string?> _pendingChanges = new();
    private bool _disposed;

    public GameServerTracker(Func<DateTimeOffset>? clock = null)
    {
        _parser = new GameServerLogParser(clock);
        // Raised while holding the gate; the public event is replayed after the
        // gate is released.
        _parser.ServerChanged += (_, server) => _pendingChanges.Add(server);
        // One-shot timer, re-armed after each tick, so ticks never overlap.
        _timer = new Timer(OnTick, null, TickInterval, Timeout.InfiniteTimeSpan);
    }

    /// <summary>Current value of <see cref="GameServerLogParser.CurrentServer"/>.</summary>
    public string? CurrentServer
    {
        get { lock (_gate) return _parser.CurrentServer; }
    }

    /// <summary>Reads one log line; see <see cref="GameServerLogParser.Feed"/>.</summary>
    public void Feed(string? line) => Drive(p => p.Feed(line));

    /// <summary>Advances the clock; see <see cref="GameServerLogParser.Tick"/>.</summary>
    public void Tick() => Drive(p => p.Tick());

    private void Drive(Action<GameServerLogParser> step)
    {
        string?[] batch;
        lock (_gate)
        {
            if (_disposed) return;
            _pendingChanges.Clear();
            // The parser has no locking of its own; every call to it goes through the gate.
            step(_parser);
            if (_pendingChanges.Count == 0) return;
            batch = _pendingChanges.ToArray();
        }
        // Listeners run outside the lock, so a handler may call back into the tracker without
        // deadlocking, in the order the changes were raised.
        foreach (var server in batch) ServerChanged?.Invoke(this, server);
    }

    private void OnTick(object? _)
    {
        try { Tick(); }
        catch
        {
            // A tick must never knock the host over.
        }
        finally
        {
            lock (_gate)
            {
                // Checked under the gate so the timer is not re-armed after Dispose has set the
                // flag.
                if (!_disposed)
                {
                    try { _timer.Change(TickInterval, Timeout.InfiniteTimeSpan); }
                    catch
                    {
                        // The timer may already be gone.
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // Outside the lock; a callback already running may still finish but will not re-arm.
        try { _timer.Dispose(); }
        catch
        {
            // Racing the timer callback; disposing is all we needed to do.
        }
    }
}
