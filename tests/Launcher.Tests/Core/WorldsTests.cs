/*
 * Covers the Worlds API client and launch flow against fake HTTP handlers. The tests check request
 * shape, error mapping, endpoint choice, launch coordination, invalidation ordering and Java
 * identity proof. Client builds a WorldsClient on the production base address whose handler
 * answers with the given replies in order and then repeats the last one. In the launch tests the
 * final address comes from a later session reply, which must keep the first reply's grant and be
 * freshly issued.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Launcher.Core.Accounts;
using Launcher.Core.Authentication;
using Launcher.Core.Worlds;

namespace Launcher.Tests.Core;

public sealed class WorldsTests
{
    /// <summary>
    /// The space in the world id checks that the id is escaped in the request path.
    /// </summary>
    private static readonly WorldsLaunchSelection Selection = new("w 1", "e1", "il1");

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Issued issuedSecondsAgo seconds before now and expiring 30 seconds after now. The fixed host
    /// and port are expected to combine as host:port.
    /// </summary>
    private static string Session(string grant = "g1", int issuedSecondsAgo = 0)
    {
        var now = DateTimeOffset.UtcNow;
        return JsonSerializer.Serialize(new
        {
            launchSessionId = "ls1", worldId = "w 1", endpointId = "e1", grantId = grant, grantDesiredRevision = 1,
            identityLinkId = "il1", edition = "java", host = "play.example", port = 25570, versionHint = "1.21.1",
            ticket = "t", issuedAt = now.AddSeconds(-issuedSecondsAgo), expiresAt = now.AddSeconds(30),
        });
    }

    private static (WorldsClient Client, RecordingHandler Handler) Client(params string[] replies)
    {
        var count = 0;
        // count++ moves to the next reply on each request and Math.Min holds it at the last, so a
        // single reply serves every call.
        var handler = new RecordingHandler(_ => Json(replies[Math.Min(count++, replies.Length - 1)]));
        return (new WorldsClient(new HttpClient(handler) { BaseAddress = WorldsApiEndpoint.Production }), handler);
    }

    [Fact]
    public async Task LaunchSessionRequestCarriesPathBearerAndIdempotencyKey()
    {
        var (client, handler) = Client(Session());

        var session = await client.CreateLaunchSessionAsync("tok", "w 1", new("e1", "il1"), "key-1");

        var (request, body) = Assert.Single(handler.Requests);
        // The world id is escaped as w%201 in the path, the token becomes a Bearer header and the
        // key becomes Idempotency-Key. The body holds only the endpoint and identity-link ids.
        Assert.Equal("/api/worlds/v1/worlds/w%201/launch-sessions", request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer tok", request.Headers.Authorization!.ToString());
        Assert.Equal(["key-1"], request.Headers.GetValues("Idempotency-Key"));
        Assert.Equal("""{"endpointId":"e1","identityLinkId":"il1"}""", body);
        Assert.Equal("play.example:25570", session.ServerAddress);
    }

    [Fact]
    public async Task ProblemsAndUnknownPropertiesAreRefused()
    {
        // A JSON error envelope supplies the code and requestId, and the exception pairs them with
        // the HTTP status.
        var handler = new RecordingHandler(HttpStatusCode.NotFound, """{"error":{"code":"not_found","message":"No such world","requestId":"r1"}}""");
        var client = new WorldsClient(new HttpClient(handler) { BaseAddress = WorldsApiEndpoint.Production });
        var problem = await Assert.ThrowsAsync<WorldsApiException>(() => client.GetStatusAsync("tok", "w1"));
        Assert.Equal((404, "not_found", "r1"), (problem.StatusCode, problem.Code, problem.RequestId));
        // An empty, non-JSON or envelope-free body at 502 falls back to a generic request_failed
        // code and message with no request id.
        foreach (var body in new[] { "", "<html>Bad Gateway</html>", "{}" })
        {
            var empty = await Assert.ThrowsAsync<WorldsApiException>(() =>
                new WorldsClient(new HttpClient(new RecordingHandler(HttpStatusCode.BadGateway, body)) { BaseAddress = WorldsApiEndpoint.Production })
                    .GetStatusAsync("tok", "w1"));
            Assert.Equal((502, "request_failed", "The Worlds request could not be completed.", null), (empty.StatusCode, empty.Code, empty.Message, empty.RequestId));
        }

        // An unknown property in a success body is refused with JsonException, and a blank token
        // is refused with ArgumentException.
        var (strict, _) = Client("""{"worldId":"w1","endpoints":[],"callerAccess":[],"extra":1}""");
        await Assert.ThrowsAsync<JsonException>(() => strict.GetStatusAsync("tok", "w1"));
        await Assert.ThrowsAsync<ArgumentException>(() => strict.GetStatusAsync(" ", "w1"));
    }

    [Fact]
    public void EndpointOverrideOnlySelectsTheCanary()
    {
        // A blank override gives production. An override naming the canary host, matched without
        // case, gives the canary only when the canary flag is on, and a different port is refused.
        Assert.Same(WorldsApiEndpoint.Production, WorldsApiEndpoint.Resolve(" ", privateCanaryEnabled: false));
        Assert.Same(WorldsApiEndpoint.PrivateCanary, WorldsApiEndpoint.Resolve("https://DEV.worlds.example/api/", true));
        Assert.Throws<InvalidOperationException>(() => WorldsApiEndpoint.Resolve(WorldsApiEndpoint.PrivateCanary.ToString(), false));
        Assert.Throws<InvalidOperationException>(() => WorldsApiEndpoint.Resolve("https://dev.worlds.example:8443/api/", true));
    }

    private sealed class Preparation : IWorldsLaunchPreparation
    {
        public Task<string?> PrepareAsync(WorldsLaunchSelection selection, WorldsLaunchSession? preliminary, CancellationToken ct) =>
            Task.FromResult<string?>("inst-1");
    }

    /// <summary>
    /// Runs the optional action first and then awaits the address callback, so the action happens
    /// before the final address is requested.
    /// </summary>
    private sealed class Starter(Action? beforeAddress = null) : IWorldsGameStarter
    {
        public string? Address { get; private set; }

        public async Task StartAsync(string? instanceId, string accountId, Func<CancellationToken, Task<string?>> finalServerAddress, CancellationToken ct)
        {
            beforeAddress?.Invoke();
            Address = await finalServerAddress(ct);
        }
    }

    /// <summary>
    /// Runs one launch with a new client built from the given replies and returns the address the
    /// starter received.
    /// </summary>
    private static async Task<string?> LaunchAsync(WorldsAccountSession accounts, Starter starter, params string[] replies)
    {
        var coordinator = new WorldsLaunchCoordinator(Client(replies).Client, accounts, new Preparation(), starter);
        await coordinator.LaunchAsync("tok", Selection);
        return starter.Address;
    }

    [Fact]
    public async Task LaunchHandsTheFreshSessionAddressToTheStarter()
    {
        using var accounts = new WorldsAccountSession();
        accounts.Activate("acc-1");

        Assert.Equal("play.example:25570", await LaunchAsync(accounts, new Starter(), Session()));
    }

    [Fact]
    public async Task AccountSwitchBeforeTheAddressCancels()
    {
        using var accounts = new WorldsAccountSession();
        accounts.Activate("acc-1");

        // Activating another account before the address is requested is expected to cancel the
        // launch.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => LaunchAsync(accounts, new Starter(() => accounts.Activate("acc-2")), Session()));
    }

    /// <summary>
    /// With two replies, the second must match the first. A different grant gives
    /// launch_binding_mismatch, and a reply issued 45 seconds ago gives launch_session_stale.
    /// </summary>
    [Theory]
    [InlineData("g2", 0, "launch_binding_mismatch")]
    [InlineData("g1", 45, "launch_session_stale")]
    public async Task SpawnSessionMustKeepTheGrantAndBeFresh(string grant, int issuedSecondsAgo, string code)
    {
        using var accounts = new WorldsAccountSession();
        accounts.Activate("acc-1");

        var error = await Assert.ThrowsAsync<WorldsApiException>(
            () => LaunchAsync(accounts, new Starter(), Session(), Session(grant, issuedSecondsAgo)));
        Assert.Equal(code, error.Code);
    }

    [Fact]
    public void InvalidationsAdvanceOneStreamByOne()
    {
        var tracker = new WorldsInvalidationTracker();
        // Select is lazy, so Observe runs in array order only when ToList enumerates it inside the
        // assert. On s1, 1 and 2 refresh, a repeated 2 is ignored, and 5 after 2 skips ahead and
        // forces a resync. After that, 4 is ignored and 6 refreshes. s2 first seen at 3 and an
        // empty stream id both force a resync.
        var actions = new[] { ("s1", 1L), ("s1", 2L), ("s1", 2L), ("s1", 5L), ("s1", 4L), ("s1", 6L), ("s2", 3L), ("", 1L) }
            .Select(e => tracker.Observe(e.Item1, e.Item2));

        Assert.Equal(
            [WorldsInvalidationAction.RefreshSnapshot, WorldsInvalidationAction.RefreshSnapshot, WorldsInvalidationAction.Ignore,
             WorldsInvalidationAction.FullResync, WorldsInvalidationAction.Ignore, WorldsInvalidationAction.RefreshSnapshot,
             WorldsInvalidationAction.FullResync, WorldsInvalidationAction.FullResync],
            actions.ToList());
    }

    /// <summary>
    /// One fake serves both the refresh and the join. Refresh always returns a Microsoft account, a
    /// token exists only for uuid-1, and each join writes to the shared log and keeps the server
    /// hash it was given.
    /// </summary>
    private sealed class SignIn(List<string> log) : IMicrosoftAuthService, IMojangSessionClient
    {
        public string? Hash { get; private set; }

        public Task<Account> RefreshAccountAsync(string accountId, CancellationToken ct = default) =>
            Task.FromResult(new Account(accountId, "uuid-1", "Steve", null, AccountType.Microsoft));

        public string? GetMinecraftAccessToken(string uuid) => uuid == "uuid-1" ? "mc-token" : null;

        public Task JoinServerAsync(string accessToken, string uuid, string serverHash, CancellationToken ct = default)
        {
            log.Add("join");
            Hash = serverHash;
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task JavaIdentityIsProvedByAJoinBeforeTheVerify()
    {
        var log = new List<string>();
        var signIn = new SignIn(log);
        var handler = new RecordingHandler(_ =>
        {
            log.Add("verify");
            return Json("""{"identityLinkId":"il1","accountId":"acc-1","kind":"java","status":"verified"}""");
        });
        var proof = new WorldsJavaIdentityProofService(signIn, signIn,
            new WorldsClient(new HttpClient(handler) { BaseAddress = WorldsApiEndpoint.Production }));

        // An offline account is refused before any join or HTTP call, so the log stays empty.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => proof.VerifyAsync(new Account("acc-1", "uuid-1", "Steve", null, AccountType.Offline), "tok"));
        Assert.Empty(log);

        var identity = await proof.VerifyAsync(new Account("acc-1", "uuid-1", "Steve", null, AccountType.Microsoft), "tok");

        Assert.Equal("il1", identity.IdentityLinkId);
        // The join must come before the verify request, and the verify body must carry the same
        // server hash the join used, together with the username.
        Assert.Equal(["join", "verify"], log);
        var body = JsonDocument.Parse(handler.Requests[0].Body).RootElement;
        Assert.Equal(signIn.Hash, body.GetProperty("serverHash").GetString());
        Assert.Equal("Steve", body.GetProperty("minecraftUsername").GetString());
    }
}
