using System.Text.Json;

namespace Launcher.Core.Ai;

/// <summary>Who spoke a turn of an assistant conversation.</summary>
public enum AiRole
{
    User,
    Assistant,
}

/// <summary>One turn of the conversation: its speaker and its blocks, in order.</summary>
public sealed record AiTurn(AiRole Role, IReadOnlyList<AiBlock> Blocks);

/// <summary>One block of a turn.</summary>
public abstract record AiBlock;

/// <summary>Plain text.</summary>
public sealed record AiTextBlock(string Text) : AiBlock;

/// <summary>The assistant asks for a tool to be run with <paramref name="Input"/> as its arguments.</summary>
public sealed record AiToolUseBlock(string Id, string Name, JsonElement Input) : AiBlock;

/// <summary>The answer to the tool use whose id is <paramref name="ToolUseId"/>.</summary>
public sealed record AiToolResultBlock(string ToolUseId, string Content, bool IsError) : AiBlock;

/// <summary>A tool the assistant may call; <paramref name="InputSchema"/> is a JSON schema object.</summary>
public sealed record AiToolDef(string Name, string Description, JsonElement InputSchema);

/// <summary>What a transport yields while a turn arrives.</summary>
public abstract record AiStreamEvent;

/// <summary>Text of the assistant's turn.</summary>
public sealed record AiTextDelta(string Text) : AiStreamEvent;

/// <summary>The whole assistant turn; always the last event.</summary>
public sealed record AiTurnComplete(IReadOnlyList<AiBlock> Blocks, string StopReason) : AiStreamEvent;

/// <summary>Sends a conversation to an assistant and streams its next turn back.</summary>
public interface IAiTransport
{
    IAsyncEnumerable<AiStreamEvent> StreamAsync(
        IReadOnlyList<AiTurn> history, IReadOnlyList<AiToolDef> tools, string systemPrompt,
        CancellationToken ct = default);
}

/// <summary>Why a transport could not answer.</summary>
public enum AiErrorReason
{
    Unauthorized,
}

/// <summary>A transport failure the user can act on, such as signing in.</summary>
public sealed class AiTransportException(AiErrorReason reason, string message) : Exception(message)
{
    public AiErrorReason Reason { get; } = reason;
}
