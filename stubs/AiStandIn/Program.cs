// STAND-IN, not the real service: the Anthropic Messages API and the launcher's AI proxy are
// servers that can't be had here. This small app answers both routes in the Messages API's reply
// shape, with a text computed from the request (the last user text echoed back, with the number
// of turns). Start it with: dotnet run --project stubs/AiStandIn -- --urls http://127.0.0.1:5055
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

// The direct route: the SDK sends the developer key as x-api-key.
app.MapPost("/v1/messages", (HttpRequest request, JsonElement body) =>
    string.IsNullOrWhiteSpace(request.Headers["x-api-key"]) ? Results.Unauthorized() : Results.Json(Reply(body)));

// The proxy route: the launcher sends the PellaTia session's token as Bearer.
app.MapPost("/ai/v1/messages", (HttpRequest request, JsonElement body) =>
    request.Headers.Authorization.ToString() is { Length: > 7 } auth && auth.StartsWith("Bearer ", StringComparison.Ordinal)
        ? Results.Json(Reply(body))
        : Results.Unauthorized());

app.Run();

static object Reply(JsonElement body)
{
    var messages = body.GetProperty("messages");
    var lastUserText = messages.EnumerateArray()
        .Where(m => m.GetProperty("role").GetString() == "user")
        .SelectMany(m => m.GetProperty("content") is { ValueKind: JsonValueKind.String } text
            ? [text.GetString() ?? ""]
            : m.GetProperty("content").EnumerateArray()
                .Where(b => b.GetProperty("type").GetString() == "text")
                .Select(b => b.GetProperty("text").GetString() ?? ""))
        .LastOrDefault() ?? "";
    var answer = $"You said \"{lastUserText}\" ({messages.GetArrayLength()} turn(s) so far).";
    return new
    {
        id = "msg_" + Guid.NewGuid().ToString("N"),
        type = "message",
        role = "assistant",
        model = body.TryGetProperty("model", out var model) ? model.GetString() : "stand-in",
        content = new[] { new { type = "text", text = answer } },
        stop_reason = "end_turn",
        stop_sequence = (string?)null,
        usage = new { input_tokens = lastUserText.Length, output_tokens = answer.Length },
    };
}
