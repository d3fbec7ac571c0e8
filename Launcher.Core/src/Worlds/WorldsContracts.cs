using System.Text.Json.Serialization;
using Launcher.Core.Minecraft;

namespace Launcher.Core.Worlds;

/// <summary>
/// User-initiated Worlds launch request. The endpoint and its current grant are
/// resolved by the backend, so this DTO does not carry any capabilities.
/// </summary>
public sealed record WorldsLaunchRequest(string EndpointId, string IdentityLinkId);

/// <summary>
/// Both fields are optional; when they are null they are left to the backend.
/// </summary>
public sealed record WorldsInvitationAcceptRequest(
    string? MinecraftIdentityId = null,
    string? EndpointId = null);

/// <summary>
/// Short-lived Minecraft Bedrock handoff issued by the Worlds backend bridge. The
/// ticket is deliberately transient and is never persisted by the client.
/// </summary>
public sealed record WorldsLaunchSession(
    string LaunchSessionId,
    string WorldId,
    string EndpointId,
    string GrantId,
    int GrantDesiredRevision,
    string IdentityLinkId,
    string Edition,
    string Host,
    int Port,
    string VersionHint,
    string Ticket,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// Port 25565 is left off the address, so Host alone is returned; any other port is appended as
    /// "Host:Port", for example "play.example:19132".
    /// </summary>
    [JsonIgnore]
    public string ServerAddress => Port == GameServerLogParser.DefaultPort ? Host : $"{Host}:{Port}";

    /// <summary>
    /// Client clock freshness predicate. The client clock is compared only to
    /// another client clock; backend authorization still controls whether this
    /// operation is permitted.
    /// </summary>
    public bool IsFresh(DateTimeOffset now) =>
        IssuedAt <= now &&
        ExpiresAt > now &&
        ExpiresAt - IssuedAt <= TimeSpan.FromSeconds(60) &&
        now - IssuedAt <= TimeSpan.FromSeconds(60);
}

/// <summary>
/// The error payload nests the problem under a single Error property.
/// </summary>
public sealed record WorldsProblemBody(WorldsProblem Error);

public sealed record WorldsProblem(
    string Code,
    string Message,
    string RequestId,
    IReadOnlyDictionary<string, System.Text.Json.JsonElement>? Details = null);

public sealed class WorldsApiException(int statusCode, string code, string message, string? requestId = null) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string Code { get; } = code;

    public string? RequestId { get; } = requestId;
}
