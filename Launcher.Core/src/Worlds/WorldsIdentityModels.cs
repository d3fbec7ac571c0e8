/*
 * Immutable records holding a linked identity, an endpoint's state and a caller's access to an
 * endpoint, with one derived display name.
 */
using System.Text.Json.Serialization;

namespace Launcher.Core.Worlds;

public sealed record WorldsIdentity(
    string IdentityLinkId,
    string AccountId,
    string Kind,
    string Status,
    string? Subject,
    string? ProofMethod,
    string? Provenance,
    DateTimeOffset? VerifiedAt,
    IReadOnlyList<WorldsIdentityAlias> Aliases,
    IReadOnlyList<string> EligibleEditions,
    bool DefaultForMinecraftAccess,
    int Revision,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Computed, so JSON skips it: the first "minecraft_username" alias wins, else Subject, else
    /// "Minecraft Java"; no aliases and a null Subject yield "Minecraft Java".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => Aliases.FirstOrDefault(alias =>
        alias.Kind == "minecraft_username")?.Value
            ?? Subject ?? "Minecraft Java";
}

/// <summary>
/// ObservedAt and LeaseExpiresAt default to null when omitted.
/// </summary>
public sealed record WorldsEndpointState(
    string EndpointId,
    string Status,
    int OnlineCount,
    int MaximumCount,
    DateTimeOffset? ObservedAt = null,
    DateTimeOffset? LeaseExpiresAt = null);

public sealed record WorldsCallerAccess(
    string EndpointId,
    string GrantId,
    string Readiness);
