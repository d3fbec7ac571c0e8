using System.Text.RegularExpressions;

namespace Launcher.Core.GameRuntime;

/// <summary>
/// Patterns for recognizing Minecraft log lines.
/// </summary>
public static partial class RunLogClassifier
{
    // Log line prefix "[hh:mm:ss] [thread/level]:" followed by the message body.
    [GeneratedRegex("^\\[\\d{1,2}:\\d{2}:\\d{2}\\]\\s*\\[[^\\]]*\\]:\\s*(?<msg>.*)$")]
    internal static partial Regex ChatMessageRegex();

    // Lifecycle noise: timing summaries, advancement loading, worker pools.
    [GeneratedRegex("^(Loaded \\d+ advancements|Started \\d+ worker threads|Time from main menu to in-game)")]
    internal static partial Regex LoadingProgressRegex();

    [GeneratedRegex("^Stopping worker threads")]
    internal static partial Regex StoppingWorkersRegex();

    [GeneratedRegex("^Started \\d+ worker threads")]
    internal static partial Regex StartedWorkersRegex();

    [GeneratedRegex("^Starting integrated minecraft server", RegexOptions.IgnoreCase)]
    internal static partial Regex IntegratedServerStartRegex();

    // Network / disconnect events.
    [GeneratedRegex("^Client disconnected with reason:")]
    internal static partial Regex DisconnectReasonRegex();

    [GeneratedRegex("^Connecting to (?<host>[^\\s,]+)(?:,\\s*(?<port>\\d{1,5}))?\\s*$")]
    internal static partial Regex ConnectingToServerRegex();
}
