namespace Launcher.Core.Authentication;

/// <summary>One DM as projected for the thread list — the other participant
/// plus how to render it: last message preview, who sent it, when, and how
/// many messages the caller has not read yet.</summary>
public sealed record DmThread(
    string OtherAccountId,
    string OtherUsername,
    long LastMessageAt,
    string LastMessagePreview,
    string LastSenderAccountId,
    int UnreadCount);

/// <summary>One <see cref="DmThread"/> per conversation.</summary>
public sealed record DmThreadsResponse(IReadOnlyList<DmThread> Threads);

/// <summary>One persisted DM message, full content included.</summary>
public sealed record DmMessage(
    string Id,
    string ThreadId,
    string SenderAccountId,
    string SenderUsername,
    string RecipientAccountId,
    string RecipientUsername,
    string Content,
    long SentAt);

/// <summary>A page of DM messages; <see cref="HasMore"/> tells whether
/// older messages remain.</summary>
public sealed record DmHistoryResponse(IReadOnlyList<DmMessage> Messages, bool HasMore);

/// <summary>Body of a DM send request: the target user and the message
/// content.</summary>
internal sealed record DmSendBody(string TargetUserId, string Content);
