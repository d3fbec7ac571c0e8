/*
 * Carries an account identifier, a display name and an expiry time for an assistant session.
 */
namespace Launcher.Core.Config;

public sealed record AssistantSessionInfo(
    string AccountId,
    string DisplayName,
    DateTimeOffset ExpiresAt);
