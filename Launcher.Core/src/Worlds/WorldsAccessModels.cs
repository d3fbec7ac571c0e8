/*
 * Immutable records for world access data: grants, per-world status, invitations and invitation
 * acceptance, which nests a membership and a list of grants.
 */
namespace Launcher.Core.Worlds;

/// <summary>
/// Holds desired and observed state side by side; ObservedRevision is nullable, so it can be empty
/// while DesiredRevision always has a value.
/// </summary>
public sealed record WorldsAccessGrant(
    string GrantId,
    string WorldId,
    string AccessDomainId,
    string EndpointId,
    string MembershipId,
    string IdentityLinkId,
    int IdentityLinkRevision,
    string DesiredState,
    string ObservedState,
    int DesiredRevision,
    int? ObservedRevision,
    bool ReadyToPlay,
    DateTimeOffset? ExpiresAt,
    string LastCommandId,
    string? SafeErrorCode,
    int Revision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);

/// <summary>
/// Groups endpoint states and caller access for one world as read-only lists.
/// </summary>
public sealed record WorldsStatus(
    string WorldId,
    IReadOnlyList<WorldsEndpointState> Endpoints,
    IReadOnlyList<WorldsCallerAccess> CallerAccess);

/// <summary>
/// ExpiresAt is a plain string here, not a DateTimeOffset as in the grant, so no date is parsed.
/// </summary>
public sealed record WorldsInvitation(
    string InvitationId,
    string WorldId,
    string WorldName,
    string WorldDescription,
    string Status,
    string ExpiresAt);

/// <summary>
/// A redeemed invitation: the created membership plus any access grants.
/// </summary>
public sealed record WorldsInvitationAcceptance(
    WorldsMembership Membership,
    string AccessStatus,
    bool IdentitySelectionRequired,
    bool EndpointSelectionRequired,
    IReadOnlyList<WorldsAccessGrant> Grants);
