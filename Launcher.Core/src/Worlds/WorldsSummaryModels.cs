/*
 * Immutable records for a world summary: the world, the caller's membership and permissions, its
 * channels and endpoints, plus a kind/value alias pair.
 */
namespace Launcher.Core.Worlds;

public sealed record WorldsEndpoint(
    string EndpointId,
    string WorldId,
    string AccessDomainId,
    string InstallationId,
    string DisplayName,
    string Edition,
    string Host,
    int Port,
    string VersionHint,
    bool OnlineMode,
    string Status,
    int Revision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record WorldsSummary(
    WorldsWorld World,
    WorldsMembership CallerMembership,
    IReadOnlyList<string> CallerPermissions,
    IReadOnlyList<WorldsChannel> Channels,
    IReadOnlyList<WorldsEndpoint> Endpoints);

public sealed record WorldsIdentityAlias(
    string Kind,
    string Value);
