/*
 * Sends one assistant turn through the launcher's AI proxy as a single HTTP POST and replays the
 * reply as stream events. A missing session token or a 401 reply becomes an AiTransportException
 * with Unauthorized, which the caller can turn into a sign-in prompt; other error statuses throw
 * from EnsureSuccessStatusCode. ToWire maps history blocks to the Messages API wire shape. The
 * reply's text and tool_use blocks come back as at most one AiTextDelta, followed by one
 * AiTurnComplete.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Launcher.Core.Ai;

namespace Launcher.App.Ai;

/// <summary>
/// Sends the conversation to the launcher's AI proxy, which holds the Anthropic key, with the
/// PellaTia session's token as Bearer. The request and reply have the Messages API's shape.
/// </summary>
public sealed class HttpAiProxyTransport : IAiTransport
{
    private const string SignInMessage = "Sign in to your PellaTia account to use Quick Setup.";
    private readonly HttpClient _http;
    private readonly AssistantSessionStore _sessions;

    /// <param name="http">A client whose BaseAddress is the launcher's API base.</param>
    public HttpAiProxyTransport(HttpClient http, AssistantSessionStore sessions)
    {
        _http = http;
        _sessions = sessions;
    }

    /// <summary>
    /// Reports only whether the session store has a current session; the token itself is not read
    /// here.
    /// </summary>
    public bool HasSession() => _sessions.Current is not null;

    public async IAsyncEnumerable<AiStreamEvent> StreamAsync(
        IReadOnlyList<AiTurn> history, IReadOnlyList<AiToolDef> tools, string systemPrompt,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // Because this is an async iterator, the check and its exception run on the first
        // MoveNextAsync, not when StreamAsync is called.
        var token = _sessions.GetToken();
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new AiTransportException(AiErrorReason.Unauthorized, SignInMessage);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "ai/v1/messages")
        {
            Content = JsonContent.Create(new
            {
                system = systemPrompt,
                tools = tools.Select(t => new { name = t.Name, description = t.Description, input_schema = t.InputSchema }),
                messages = history.Select(turn => new
                {
                    role = turn.Role == AiRole.User ? "user" : "assistant",
                    content = turn.Blocks.Select(ToWire).OfType<object>(),
                }),
            }),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        // The whole reply is read before any event is yielded, so the caller sees nothing until
        // the proxy has finished.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new AiTransportException(AiErrorReason.Unauthorized, SignInMessage);
        }
        response.EnsureSuccessStatusCode();

        using var reply = await JsonDocument.ParseAsync(
            await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), cancellationToken: ct).ConfigureAwait(false);
        var blocks = new List<AiBlock>();
        var text = new StringBuilder();
        // Block types other than text and tool_use are dropped from the turn.
        foreach (var block in reply.RootElement.GetProperty("content").EnumerateArray())
        {
            switch (block.GetProperty("type").GetString())
            {
                case "text":
                    var value = block.GetProperty("text").GetString() ?? "";
                    blocks.Add(new AiTextBlock(value));
                    // All text blocks are joined with no separator into the single delta yielded
                    // below.
                    text.Append(value);
                    break;
                case "tool_use":
                    // Clone detaches the input from the JsonDocument, which is disposed when the
                    // iterator ends.
                    blocks.Add(new AiToolUseBlock(
                        block.GetProperty("id").GetString()!,
                        block.GetProperty("name").GetString()!,
                        block.GetProperty("input").Clone()));
                    break;
            }
        }

        // A reply with no text yields only the AiTurnComplete.
        if (text.Length > 0)
        {
            yield return new AiTextDelta(text.ToString());
        }
        // A missing or non-string stop_reason falls back to end_turn.
        var stopReason = reply.RootElement.TryGetProperty("stop_reason", out var stop) && stop.ValueKind == JsonValueKind.String
            ? stop.GetString()!
            : "end_turn";
        yield return new AiTurnComplete(blocks, stopReason);
    }

    /// <summary>
    /// Unknown block kinds map to null, and OfType&lt;object&gt; in the request body removes them.
    /// </summary>
    private static object? ToWire(AiBlock block) => block switch
    {
        AiTextBlock text => new { type = "text", text = text.Text },
        AiToolUseBlock use => new { type = "tool_use", id = use.Id, name = use.Name, input = use.Input },
        AiToolResultBlock result => new { type = "tool_result", tool_use_id = result.ToolUseId, content = result.Content, is_error = result.IsError },
        _ => null,
    };
}
