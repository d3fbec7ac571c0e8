/*
 * Sends authenticated JSON requests to the Worlds API and maps each reply onto a typed model. Each
 * public method builds a relative path, escaping caller identifiers through Segment, and passes it
 * to SendAsync with an optional body and idempotency key; the GET calls pass neither. SendAsync
 * attaches headers to a fresh request message and sends it through the shared HttpClient. It then
 * either deserializes a success body with the strict options or throws WorldsApiException built
 * from whatever problem body can be read.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core.Worlds;

/// <summary>Narrow PellaTia-authenticated Worlds transport over a caller-owned HttpClient.</summary>
public sealed class WorldsClient : IWorldsClient
{
    // Case-sensitive contract keys; unknown response properties are rejected.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        AllowDuplicateProperties = false,
    };

    private readonly HttpClient _http;

    /// <summary>Creates a client whose base URI is a terminating Worlds v1 prefix.</summary>
    public WorldsClient(HttpClient http)
    {
        _http = http;
    }

    public Task<WorldsList<WorldsSummary>> ListWorldsAsync(string bearer, CancellationToken ct = default)
        => SendAsync<WorldsList<WorldsSummary>>(bearer, HttpMethod.Get, "worlds/v1/worlds", null, null, ct);

    public Task<WorldsItems<WorldsIdentity>> ListIdentitiesAsync(string bearer, CancellationToken ct = default)
        => SendAsync<WorldsItems<WorldsIdentity>>(bearer, HttpMethod.Get, "worlds/v1/me/identity-links", null, null, ct);

    /// <summary>
    /// The anonymous body becomes a JSON object with minecraftUsername and serverHash properties,
    /// whose names already match the camel-case contract.
    /// </summary>
    public Task<WorldsIdentity> VerifyJavaIdentityAsync(
        string bearer, string minecraftUsername, string serverHash,
        string idempotencyKey, CancellationToken ct = default)
        => SendAsync<WorldsIdentity>(
            bearer, HttpMethod.Post, "worlds/v1/me/identity-links/java/verify",
            new { minecraftUsername, serverHash }, idempotencyKey, ct);

    /// <summary>
    /// worldId goes through Segment, so an id such as a/b is sent as a%2Fb and cannot add extra
    /// path segments.
    /// </summary>
    public Task<WorldsStatus> GetStatusAsync(string bearer, string worldId, CancellationToken ct = default)
        => SendAsync<WorldsStatus>(bearer, HttpMethod.Get,
            "worlds/v1/worlds/" + Segment(worldId) + "/status", null, null, ct);

    public Task<WorldsAccessGrant> GetAccessGrantAsync(
        string bearer, string worldId, string grantId, CancellationToken ct = default)
        => SendAsync<WorldsAccessGrant>(bearer, HttpMethod.Get,
            "worlds/v1/worlds/" + Segment(worldId) + "/access-grants/" + Segment(grantId), null, null, ct);

    public Task<WorldsInvitation> ResolveInvitationAsync(
        string bearer, string invitationToken, CancellationToken ct = default)
        => SendAsync<WorldsInvitation>(bearer, HttpMethod.Get,
            "worlds/v1/invitations/" + Segment(invitationToken), null, null, ct);

    public Task<WorldsInvitationAcceptance> AcceptInvitationAsync(
        string bearer, string invitationToken, WorldsInvitationAcceptRequest request,
        string idempotencyKey, CancellationToken ct = default)
        => SendAsync<WorldsInvitationAcceptance>(bearer, HttpMethod.Post,
            "worlds/v1/invitations/" + Segment(invitationToken) + "/accept", request, idempotencyKey, ct);

    /// <summary>
    /// POST calls like this one carry the caller's idempotency key, so repeating a call with the
    /// same key can be recognised by the server as the same request.
    /// </summary>
    public Task<WorldsLaunchSession> CreateLaunchSessionAsync(
        string bearer, string worldId, WorldsLaunchRequest request,
        string idempotencyKey, CancellationToken ct = default)
        => SendAsync<WorldsLaunchSession>(bearer, HttpMethod.Post,
            "worlds/v1/worlds/" + Segment(worldId) + "/launch-sessions", request, idempotencyKey, ct);

    // Per-request headers only; retained HttpClient is shared and immutable.
    private async Task<T> SendAsync<T>(string bearer, HttpMethod method, string relativePath,
        object? body, string? idempotencyKey, CancellationToken ct)
    {
        // Checked before any request is built, so a missing bearer fails with ArgumentException
        // and no network call is made.
        if (string.IsNullOrWhiteSpace(bearer))
        {
            throw new ArgumentException("A PellaTia bearer is required.", nameof(bearer));
        }

        using HttpRequestMessage request = new(method, relativePath);
        request.Headers.Authorization = new("Bearer", bearer);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // GET methods pass null here, so only POST calls send an Idempotency-Key; a blank key is
        // dropped rather than sent.
        if (!string.IsNullOrWhiteSpace(idempotencyKey))
        {
            // Added without header validation, so the key goes out exactly as given.
            request.Headers.TryAddWithoutValidation("Idempotency-Key", idempotencyKey);
        }
        if (body is not null)
        {
            // CamelCase maps property names such as EndpointId to endpointId, and WhenWritingNull
            // leaves null properties out of the body.
            request.Content = JsonContent.Create(body, options: Json);
        }

        using HttpResponseMessage response = await _http
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // Error bodies are parsed with the strict options; a body that is not a problem body
        // (not JSON, or with extra properties) is treated as missing.
        if (!response.IsSuccessStatusCode)
        {
            WorldsProblemBody? problem;
            try
            {
                // A declared length of zero skips parsing; an unknown length, as with chunked
                // replies, still goes to the JSON reader.
                problem = response.Content.Headers.ContentLength == 0
                    ? null
                    : await response.Content
                        .ReadFromJsonAsync<WorldsProblemBody>(Json, ct).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // Only JsonException is caught here; other failures, such as cancellation through
                // ct, propagate instead of the API exception.
                problem = null;
            }
            // An empty, missing, null or unreadable problem body still yields a WorldsApiException
            // carrying the status code, with generic code and message.
            throw new WorldsApiException(
                (int)response.StatusCode,
                problem?.Error?.Code ?? "request_failed",
                problem?.Error?.Message ?? "The Worlds request could not be completed.",
                problem?.Error?.RequestId);
        }

        // ResponseHeadersRead let the send return once headers arrived, so the body is read here
        // from the still-open response. The strict options mean an unknown or duplicate property
        // throws JsonException to the caller rather than a WorldsApiException.
        T? value = await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
        // A body holding the JSON literal null deserializes to null and becomes invalid_response
        // with the success status, for example 200.
        return value is not null
            ? value
            : throw new WorldsApiException(
                (int)response.StatusCode,
                "invalid_response",
                "The Worlds API returned an empty response.",
                null);
    }

    // Identifiers are encoded exactly once as one path segment.
    private static string Segment(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A path identifier is required.", nameof(value));
        }

        // Reserved characters are percent-encoded, so "a/b c" becomes "a%2Fb%20c".
        return Uri.EscapeDataString(value);
    }
}
