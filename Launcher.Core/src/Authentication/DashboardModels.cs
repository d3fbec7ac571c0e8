using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Launcher.Core.Authentication;

/// <summary>
/// Compact player profile used inside party payloads. The launcher only
/// needs enough to render roster entries, so these records stay small.
/// </summary>
public sealed record PartyMemberView(
    [property: JsonPropertyName("accountId")] string AccountId,
    [property: JsonPropertyName("uuid"    )] string Uuid,
    [property: JsonPropertyName("username")] string Username,
    [property: JsonPropertyName("joinedAt")] long JoinedAt);

/// <summary>
/// Pending invite seen from the party's side. Unlike PartyInviteInfo, it identifies the invited
/// player in full, while the inviter is given only by username.
/// </summary>
public sealed record PartyInviteView(
    [property: JsonPropertyName("accountId"        )] string AccountId,
    [property: JsonPropertyName("uuid"             )] string Uuid,
    [property: JsonPropertyName("username"         )] string Username,
    [property: JsonPropertyName("invitedByUsername")] string InvitedByUsername,
    [property: JsonPropertyName("invitedAt"        )] long InvitedAt);

/// <summary>
/// Compact <c>GET /v1/parties/mine</c> response. The party is optional
/// because the signed-in player may not have a current party.
/// </summary>
public sealed record PartyMineResponse(
    [property: JsonPropertyName("party" )] PartyView? Party,
    [property: JsonPropertyName("invites")] IReadOnlyList<PartyInviteInfo> Invites);

/// <summary>
/// Invitation addressed to the signed-in player. Members are plain strings rather than
/// PartyMemberView entries, so this list carries no account ids or join times for the inviting
/// party's roster.
/// </summary>
public sealed record PartyInviteInfo(
    [property: JsonPropertyName("partyId"     )] string PartyId,
    [property: JsonPropertyName("fromUsername")] string FromUsername,
    [property: JsonPropertyName("members"     )] IReadOnlyList<string> Members,
    [property: JsonPropertyName("invitedAt"   )] long InvitedAt);

/// <summary>
/// Pushed by the server when a party leader asks the party to join a
/// game server.
/// </summary>
public sealed record PartyJoinPush(
    [property: JsonPropertyName("partyId"     )] string PartyId,
    [property: JsonPropertyName("address"     )] string Address,
    [property: JsonPropertyName("serverName"  )] string ServerName,
    [property: JsonPropertyName("fromUsername")] string FromUsername);

/// <summary>
/// Envelope wrapper for party endpoints, carrying the party under a
/// <c>{ "Party": ... }</c> key.
/// </summary>
internal sealed record PartyEnvelope(
    [property: JsonPropertyName("Party")] PartyView Party);

/// <summary>
/// The invitee is identified by uuid, not by account id or username.
/// </summary>
internal sealed record PartyInviteBody(
    [property: JsonPropertyName("friendUuid")] string FriendUuid);

internal sealed record PartyIdBody(
    [property: JsonPropertyName("partyId")] string PartyId);

/// <summary>
/// ServerName is nullable, so a join request may carry only the address. Address itself has no such
/// allowance.
/// </summary>
internal sealed record PartyJoinBody(
    [property: JsonPropertyName("address"   )] string Address,
    [property: JsonPropertyName("serverName")] string? ServerName);
