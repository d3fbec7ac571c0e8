/*
 * Immutable positional records for a world, an account's membership in it, and its channels, tied
 * together by WorldId and compared by value.
 */
namespace Launcher.Core.Worlds;

public sealed record WorldsWorld(
    string WorldId,
    string Slug,
    string Name,
    string Description,
    string Visibility,
    string JoinPolicy,
    bool GrantOnJoin,
    string OwnerAccountId,
    IReadOnlyList<string> DefaultRoleIds,
    int Revision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// The four lifecycle timestamps are nullable and separate from the Status string, so this record
/// does nothing to keep them consistent.
/// </summary>
public sealed record WorldsMembership(
    string MembershipId,
    string WorldId,
    string AccountId,
    string Status,
    IReadOnlyList<string> RoleIds,
    DateTimeOffset? JoinedAt,
    DateTimeOffset? SuspendedAt,
    DateTimeOffset? LeftAt,
    DateTimeOffset? BannedAt,
    int Revision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// The record places no range or uniqueness rule on Position.
/// </summary>
public sealed record WorldsChannel(
    string ChannelId,
    string WorldId,
    string Kind,
    string Name,
    int Position,
    int Revision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
