/*
 * Declares the Worlds API calls. Each takes a bearer token first and an optional cancellation
 * token last. List calls return wrapped collections, and the other calls return single records.
 */
using System.Text.Json;

namespace Launcher.Core.Worlds;

/// <summary>
/// Transport abstraction for the Worlds API.
/// </summary>
public interface IWorldsClient
{
    Task<WorldsList<WorldsSummary>> ListWorldsAsync(string bearer, CancellationToken ct = default);
    Task<WorldsItems<WorldsIdentity>> ListIdentitiesAsync(string bearer, CancellationToken ct = default);
    /// <summary>
    /// This is one of three calls that take a caller-supplied idempotency key next to the bearer.
    /// The other two are invitation acceptance and launch-session creation.
    /// </summary>
    Task<WorldsIdentity> VerifyJavaIdentityAsync(string bearer,
        string minecraftUsername,
        string serverHash,
        string idempotencyKey,
        CancellationToken ct = default);
    Task<WorldsStatus> GetStatusAsync(string bearer, string worldId, CancellationToken ct = default);
    /// <summary>
    /// Unlike the invitation calls, which need only a token, this call identifies a grant by both
    /// its world id and its grant id.
    /// </summary>
    Task<WorldsAccessGrant> GetAccessGrantAsync(string bearer, string worldId, string grantId, CancellationToken ct = default);
    Task<WorldsInvitation> ResolveInvitationAsync(string bearer, string invitationToken, CancellationToken ct = default);
    Task<WorldsInvitationAcceptance> AcceptInvitationAsync(string bearer,
        string invitationToken,
        WorldsInvitationAcceptRequest request,
        string idempotencyKey,
        CancellationToken ct = default);
    Task<WorldsLaunchSession> CreateLaunchSessionAsync(string bearer,
        string worldId,
        WorldsLaunchRequest request,
        string idempotencyKey,
        CancellationToken ct = default);
}
