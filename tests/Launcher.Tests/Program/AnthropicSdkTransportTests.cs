/*
 * Runs the SDK-backed assistant transport against a local HTTP listener to check the request it
 * builds and the events it makes from the reply. SendAsync always sends one fixed three-turn
 * history (a question, a tool call and its error result), one tool and a system prompt, and
 * collects every streamed event. The tests change process environment variables, so they join the
 * serial environment collection and restore the saved values in Dispose.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Launcher.App.Ai;
using Launcher.Core.Ai;
using Launcher.Platform.Linux.Secrets;

namespace Launcher.Tests.Program;

[Collection(EnvironmentCollection.Name)]
public sealed class AnthropicSdkTransportTests : IDisposable
{
    private readonly string? _savedKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
    private readonly string? _savedUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", _savedKey);
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", _savedUrl);
    }

    /// <summary>
    /// The key store reads the JSON document held by the in-memory vault, which here carries only
    /// the assistant key.
    /// </summary>
    private static VaultTokenStore Keys(string document)
    {
        var vault = new MemorySecretVault();
        vault.Write(Encoding.UTF8.GetBytes(document));
        return new VaultTokenStore(vault);
    }

    private static async Task<List<AiStreamEvent>> SendAsync(VaultTokenStore keys, CancellationToken ct = default)
    {
        // The schema carries additionalProperties and a non-string entry in required, both of
        // which the first test expects the transport to drop before sending.
        var schema = JsonDocument.Parse("""{"type":"object","additionalProperties":false,"properties":{"q":{"type":"string"}},"required":["q",1]}""").RootElement;
        var history = new[]
        {
            new AiTurn(AiRole.User, [new AiTextBlock("find x")]),
            new AiTurn(AiRole.Assistant, [new AiToolUseBlock("tu0", "find", JsonDocument.Parse("""{"q":"x"}""").RootElement)]),
            new AiTurn(AiRole.User, [new AiToolResultBlock("tu0", "none", IsError: true)]),
        };
        var events = new List<AiStreamEvent>();
        await foreach (var ev in new AnthropicSdkTransport(keys).StreamAsync(history, [new AiToolDef("find", "Finds.", schema)], "Be brief.", ct))
            events.Add(ev);
        return events;
    }

    [Fact]
    public async Task TurnGoesToTheMessagesApiAndComesBackAsEvents()
    {
        // Port 0 makes the system pick a free port, which is released so HttpListener can bind the
        // same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The base URL points the SDK at this listener; an environment key is also set so the test
        // can show that the stored key wins over it.
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", $"http://127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", "from-env");
        // Serves exactly one request and returns its path, x-api-key header and body for the
        // assertions, answering with a complete message that holds a text block and a tool call.
        var served = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var request = (context.Request.Url!.AbsolutePath, context.Request.Headers["x-api-key"],
                await new StreamReader(context.Request.InputStream).ReadToEndAsync());
            var reply = Encoding.UTF8.GetBytes("""
                {"id":"msg_1","type":"message","role":"assistant","model":"m","stop_reason":"tool_use","stop_sequence":null,
                 "usage":{"input_tokens":1,"output_tokens":1},
                 "content":[{"type":"text","text":"Looking."},{"type":"tool_use","id":"tu1","name":"find","input":{"q":"y"}}]}
                """);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
            return request;
        });

        var events = await SendAsync(Keys("""{"v":1,"anthropicKey":"from-store"}"""));

        var (path, key, body) = await served;
        // The key sent is "from-store", not "from-env".
        Assert.Equal(("/v1/messages", "from-store"), (path, key));
        var sent = JsonDocument.Parse(body).RootElement;
        Assert.Equal("claude-haiku-5-5", sent.GetProperty("model").GetString());
        Assert.Contains("Be brief.", sent.GetProperty("system").GetRawText());
        var schema = sent.GetProperty("tools")[0].GetProperty("input_schema");
        Assert.False(schema.TryGetProperty("additionalProperties", out _));
        // The integer 1 has been dropped from required, leaving only "q".
        Assert.Equal("""["q"]""", schema.GetProperty("required").GetRawText());
        Assert.True(schema.GetProperty("properties").TryGetProperty("q", out _));
        var messages = sent.GetProperty("messages");
        Assert.Equal(["user", "assistant", "user"], messages.EnumerateArray().Select(m => m.GetProperty("role").GetString()));
        Assert.Equal("x", messages[1].GetProperty("content")[0].GetProperty("input").GetProperty("q").GetString());
        Assert.True(messages[2].GetProperty("content")[0].GetProperty("is_error").GetBoolean());

        // The reply's text block comes back first as a delta, then one completion event carries
        // the stop reason and all content blocks, with the tool call at index 1.
        Assert.Equal("Looking.", Assert.IsType<AiTextDelta>(events[0]).Text);
        var done = Assert.IsType<AiTurnComplete>(events[1]);
        Assert.Equal("tool_use", done.StopReason);
        Assert.Equal("y", Assert.IsType<AiToolUseBlock>(done.Blocks[1]).Input.GetProperty("q").GetString());

        listener.Stop();
        // With the listener stopped and the token already cancelled, the call must end in
        // cancellation rather than a connection error.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => SendAsync(Keys("""{"v":1,"anthropicKey":"k"}"""), new CancellationToken(true)));
    }

    [Fact]
    public async Task NoKeyAnywhereFailsBeforeAnyRequest()
    {
        // With no environment key, a blank stored key and a base URL aimed at port 9, an
        // InvalidOperationException rather than an HTTP error shows the transport stopped before
        // connecting.
        Environment.SetEnvironmentVariable("ANTHROPIC_API_KEY", null);
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", "http://127.0.0.1:9");

        await Assert.ThrowsAsync<InvalidOperationException>(() => SendAsync(Keys("""{"v":1,"anthropicKey":"  "}""")));
    }
}
