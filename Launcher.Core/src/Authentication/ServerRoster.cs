using System.Collections.Generic;

namespace Launcher.Core.Authentication;

// MARK: - Server Roster

/// Response holding the players of a server
public sealed record ServerRosterResponse(
    IReadOnlyList<ServerRosterPlayer> Players,
    int Total);

/// A player entry within the roster.
public sealed record ServerRosterPlayer(
    string Uuid,
    string Username,
    int Level,
    string Status);
