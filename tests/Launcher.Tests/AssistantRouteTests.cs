/*
 * Tests which route the routing transport takes. With a saved session it posts to the proxy, with
 * the session token as Bearer, and translates the reply. A 401 from the proxy surfaces as
 * Unauthorized, and with neither a session nor a key it refuses at once. Tokens live in an
 * in-memory vault, and settings live in a temporary folder removed after each test.
 */
using System.Net;
using System.Text.Json;
using Launcher.App.Ai;
using Launcher.Core.Ai;
using Launcher.Core.Config;
using Launcher.Platform.Linux.Secrets;

namespace Launcher.Tests;

/// <summary>
/// Tests in one xUnit collection do not run in parallel, which keeps the ANTHROPIC_API_KEY change
/// below from reaching the others.
/// </summary>
[Collection(EnvironmentCollection.Name)]
public sealed class AssistantRouteTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly VaultTokenStore _tokens = new(new MemorySecretVault());

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private RoutingAiTransport Route(RecordingHandler handler, bool signedIn)
    {
        var sessions = new AssistantSessionStore(_tokens, LauncherSettings.Load(Path.Combine(_dir, "settings.json")));
        // The session expires an hour ahead, so it is current; its token is stored under acc-1.
        if (signedIn) sessions.Save(new("acc-1", "Alex", DateTimeOffset.UtcNow.AddHours(1)), "tok-1");
        // The trailing slash keeps /api/ when the relative proxy route is resolved against this
        // base.
        var api = new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/api/") };
        return new RoutingAiTransport(new HttpAiProxyTransport(api, sessions), new AnthropicSdkTransport(_tokens), _tokens);
    }

    private static async Task<List<AiStreamEvent>> SendAsync(RoutingAiTransport route)
    {
        // A real schema object lets the test check that input_schema is sent through unchanged.
        var schema = JsonDocument.Parse("""{"type":"object","properties":{"q":{"type":"string"}}}""").RootElement;
        var history = new[] { new AiTurn(AiRole.User, [new AiTextBlock("hello")]) };
        var events = new List<AiStreamEvent>();
        await foreach (var ev in route.StreamAsync(history, [new AiToolDef("find", "Finds.", schema)], "Be brief."))
            events.Add(ev);
        return events;
    }

    [Fact]
    public async Task SessionTakesTheProxy()
    {
        var handler = new RecordingHandler(HttpStatusCode.OK, """
            {"content":[{"type":"text","text":"Hi"},{"type":"tool_use","id":"tu1","name":"find","input":{"q":"x"}}],"stop_reason":"tool_use"}
            """);

        var events = await SendAsync(Route(handler, signedIn: true));

        // A turn makes exactly one HTTP request.
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal("/api/ai/v1/messages", request.RequestUri!.AbsolutePath);
        Assert.Equal("Bearer tok-1", request.Headers.Authorization!.ToString());
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal("Be brief.", sent.GetProperty("system").GetString());
        Assert.Equal("object", sent.GetProperty("tools")[0].GetProperty("input_schema").GetProperty("type").GetString());
        var message = sent.GetProperty("messages")[0];
        Assert.Equal("user", message.GetProperty("role").GetString());
        Assert.Equal("hello", message.GetProperty("content")[0].GetProperty("text").GetString());

        // The reply text Hi arrives as the first event; the tool_use stop reason and the tool
        // input pass through to the final event.
        Assert.Equal("Hi", Assert.IsType<AiTextDelta>(events[0]).Text);
        var done = Assert.IsType<AiTurnComplete>(events[1]);
        Assert.Equal("tool_use", done.StopReason);
        Assert.Equal("x", Assert.IsType<AiToolUseBlock>(done.Blocks[1]).Input.GetProperty("q").GetString());
    }

    [Fact]
    public async Task ProxyRefusalIsUnauthorized()
    {
        var route = Route(new RecordingHandler(HttpStatusCode.Unauthorized, "{}"), signedIn: true);

        // The refusal happens while the events are enumerated, so the async assertion is needed.
        var error = await Assert.ThrowsAsync<AiTransportException>(() => SendAsync(route));
        Assert.Equal(AiErrorReason.Unauthorized, error.Reason);
    }

    [Fact]
    public void NeitherSessionNorKeyAsksToSignIn()
    {
        var saved = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        // The variable is cleared so no key can come from the environment either, and it is
        // restored in finally.
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
        try
        {
            var route = Route(new RecordingHandler(HttpStatusCode.OK, "{}"), signedIn: false);
            // Assert.Throws is synchronous, so the refusal must come from the StreamAsync call
            // itself, before any enumeration.
            var error = Assert.Throws<AiTransportException>(() => route.StreamAsync([], [], ""));
            Assert.Equal(AiErrorReason.Unauthorized, error.Reason);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", saved);
        }
    }
}
