using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Launcher.Core.Authentication;

// MARK: - Friends

/// Response holding the friends list categories
public sealed record FriendsResponse(
    IReadOnlyList<FriendEntry> Friends,
    IReadOnlyList<FriendEntry> Pending,
    IReadOnlyList<FriendEntry> Outgoing);

/// A user entry in any friends list category
public sealed record FriendEntry(
    string Uuid,
    string Username,
    string Status,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    FriendGameInfo? GameInfo = null,
    long? LastOnlineAt = null,
    bool? IsPremium = null,
    string? Xuid = null);
