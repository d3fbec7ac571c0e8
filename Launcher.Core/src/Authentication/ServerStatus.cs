namespace Launcher.Core.Authentication;

using System.Collections.Generic;

/// Response holding the live status of each server
public sealed record ServerStatusResponse(
    IReadOnlyList<ServerLiveStatus> Servers);

/// Per-server status within the multi-server status response.
public sealed record ServerLiveStatus(
    string Id,
    string Name,
    string Address,
    string Version,
    string Region,
    bool Online,
    int PlayerCount,
    int MaxPlayers,
    double? Tps);
