namespace Launcher.Core.Authentication;

/// <summary>A party: id, leader, members, pending invites and creation
/// time.</summary>
public sealed record PartyView(
    string Id,
    string LeaderAccountId,
    IReadOnlyList<PartyMemberView> Members,
    IReadOnlyList<PartyInviteView> Invites,
    long CreatedAt);
