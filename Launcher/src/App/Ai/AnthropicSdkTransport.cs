/*
 * Resolves an API key from the key store, falling back to the ANTHROPIC_API_KEY environment
 * variable, then sends the whole conversation to the Anthropic Messages API in one non-streaming
 * request and replays the reply as transport events. BuildMessages and BuildTools translate the
 * launcher's turns and tool definitions into SDK parameter objects, and ToDict flattens JSON
 * objects into property maps for tool-use inputs. Although StreamAsync is an async stream, it
 * yields at most two events: one text delta holding all text blocks joined together, then a
 * turn-complete event carrying the text and tool-use blocks in reply order. Content blocks of any
 * other kind are dropped.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Anthropic;
using Anthropic.Core;
using Anthropic.Models.Messages;
using Launcher.Core.Ai;
using Launcher.Core.Security;

namespace Launcher.App.Ai;

/// <summary>
/// Calls the Anthropic Messages API DIRECTLY with a developer-supplied key (dev escape hatch + CLI).
/// This is the path taken when no PellaTia session is present and a local key exists
/// (<c>ANTHROPIC_API_KEY</c> or encrypted store).
/// </summary>
public sealed class AnthropicSdkTransport : IAiTransport
{
    private const string ModelId = "claude-haiku-5-5";
    private readonly IAnthropicKeyStore _keys;

    public AnthropicSdkTransport(IAnthropicKeyStore keys) => _keys = keys;

    public async IAsyncEnumerable<AiStreamEvent> StreamAsync(
        IReadOnlyList<AiTurn> history, IReadOnlyList<AiToolDef> tools, string systemPrompt,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The stored key wins, and the environment variable is read only when the store returns
        // null, empty or whitespace.
        var apiKey = _keys.GetKey();
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = System.Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        }
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException("No Anthropic API key configured.");
        }

        // The client is built on every call from the key just resolved, so a key that changes
        // between turns is used on the next turn.
        var client = new AnthropicClient { ApiKey = apiKey };

        // Collect the full assistant turn from the non-streaming API (tool-use blocks arrive whole).
        var message = await client.Messages.Create(new MessageCreateParams
        {
            Model = ModelId,   // cheap/fast per-turn
            MaxTokens = 4096,
            Thinking = new ThinkingConfigDisabled(), // keep latency low for a conversational turn
            OutputConfig = new OutputConfig { Effort = Effort.Medium },
            System = systemPrompt,
            Tools = BuildTools(tools),
            Messages = BuildMessages(history),
        }, ct);

        // blocks keeps every text and tool-use block in reply order, while textBuilder
        // concatenates only the text, so text blocks "Hi " and "there" become the single delta "Hi
        // there".
        var blocks = new List<AiBlock>();
        var textBuilder = new StringBuilder();
        foreach (var block in message.Content)
        {
            if (block.TryPickText(out var txt))
            {
                blocks.Add(new AiTextBlock(txt.Text));
                textBuilder.Append(txt.Text);
            }
            else if (block.TryPickToolUse(out var tu))
            {
                // Converts the SDK's input object into a JsonElement, which is the form
                // AiToolUseBlock holds and ToDict later reads back.
                var inputJson = JsonSerializer.SerializeToElement(tu.Input);
                blocks.Add(new AiToolUseBlock(tu.ID, tu.Name, inputJson));
            }
        }

        // A reply made only of tool-use blocks yields no text delta, only the completion event.
        if (textBuilder.Length > 0)
        {
            yield return new AiTextDelta(textBuilder.ToString());
        }

        // A missing stop reason is reported as "end_turn".
        yield return new AiTurnComplete(blocks, message.StopReason ?? "end_turn");
    }

    private static List<ToolUnion> BuildTools(IReadOnlyList<AiToolDef> tools)
    {
        var list = new List<ToolUnion>();
        foreach (var t in tools)
        {
            // Only the "properties" and "required" keys of the schema are carried over, and other
            // top-level schema keywords are not sent; a missing or non-object "properties" gives
            // an empty map.
            var props = new Dictionary<string, JsonElement>();
            if (t.InputSchema.TryGetProperty("properties", out var p) && p.ValueKind == JsonValueKind.Object)
            {
                foreach (var prop in p.EnumerateObject())
                {
                    props[prop.Name] = prop.Value;
                }
            }
            var required = new List<string>();
            if (t.InputSchema.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.Array)
            {
                foreach (var r in req.EnumerateArray())
                {
                    // Entries of "required" that are not strings are skipped rather than failing
                    // the call.
                    var s = r.ValueKind == JsonValueKind.String ? r.GetString() : null;
                    if (s is not null) { required.Add(s); }
                }
            }

            list.Add(new Tool
            {
                Name = t.Name,
                Description = t.Description,
                InputSchema = new InputSchema
                {
                    Properties = props,
                    Required = required,
                },
            });
        }
        return list;
    }

    /// <summary>
    /// Each turn becomes one message, and any role other than User is sent as Assistant; block
    /// types outside the three cases below are left out of the message.
    /// </summary>
    private static List<MessageParam> BuildMessages(IReadOnlyList<AiTurn> history)
    {
        var list = new List<MessageParam>();
        foreach (var turn in history)
        {
            var parts = new List<ContentBlockParam>();
            foreach (var b in turn.Blocks)
            {
                switch (b)
                {
                    case AiTextBlock text:
                        parts.Add(new TextBlockParam { Text = text.Text });
                        break;
                    case AiToolUseBlock use:
                        parts.Add(new ToolUseBlockParam
                        {
                            ID = use.Id,
                            Name = use.Name,
                            Input = ToDict(use.Input),
                        });
                        break;
                    case AiToolResultBlock result:
                        parts.Add(new ToolResultBlockParam
                        {
                            ToolUseID = result.ToolUseId,
                            Content = result.Content,
                            IsError = result.IsError,
                        });
                        break;
                }
            }
            list.Add(new MessageParam
            {
                Role = turn.Role == AiRole.User ? Role.User : Role.Assistant,
                Content = parts,
            });
        }
        return list;
    }

    /// <summary>
    /// A non-object element such as null or an array yields an empty dictionary, and a repeated
    /// property name keeps its last value.
    /// </summary>
    private static Dictionary<string, JsonElement> ToDict(JsonElement obj)
    {
        var dict = new Dictionary<string, JsonElement>();
        if (obj.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in obj.EnumerateObject())
            {
                dict[prop.Name] = prop.Value;
            }
        }
        return dict;
    }
}
