using System.Collections.Generic;

namespace Launcher.Core.Authentication;

/// <summary>
/// Result of a player username search.
/// </summary>
public sealed record PlayerSearchResponse(
    IReadOnlyList<PlayerSearchResult> Players
);

/// <summary>
/// A single match from a username search, carried in PlayerSearchResponse.Players.
/// </summary>
public sealed record PlayerSearchResult(
    string Uuid,
    string Username
);

/// <summary>
/// A member of a DM, with their account ID and username.
/// </summary>
public sealed record DmParticipant(
    string AccountId,
    string Username
);
