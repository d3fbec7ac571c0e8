namespace Launcher.Core.Authentication;

/// <summary>
/// Represents the game info associated with a friend's presence.
/// </summary>
public sealed record FriendGameInfo(
    string Server,
    string ServerName,
    string ServerAddress,
    string Launcher
);

/// <summary>
/// The request body sent to update the user's presence.
/// </summary>
/// <param name="Status">The presence status.</param>
/// <param name="GameInfo">Optional game info.</param>
/// <param name="Client">Client platform.</param>
/// <param name="SessionId">The user's session identifier.</param>
internal sealed record PresenceStatusRequest(
    string Status,
    PresenceGameInfo? GameInfo,
    string Client,
    string? SessionId
);

/// <summary>
/// Minimal game info attached to a presence update.
/// </summary>
/// <param name="ServerAddress">The server address.</param>
/// <param name="ServerName">A human-readable server name.</param>
internal sealed record PresenceGameInfo(
    string ServerAddress,
    string ServerName
);

/// <summary>
/// Body sent to the server for a friend request.
/// </summary>
internal sealed record FriendRequestBody(string TargetUsername);

/// <summary>
/// Body sent to the server to act on a friend by UUID.
/// </summary>
internal sealed record FriendUuidBody(string FriendUuid);
