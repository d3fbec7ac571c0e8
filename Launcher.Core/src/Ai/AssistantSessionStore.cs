/*
 * Keeps one assistant session, with its details held in LauncherSettings and its token in
 * ITokenStore, keyed by account id. Current shows the session only while both parts are valid, and
 * Save and Clear update both stores, persist the settings, then raise Changed.
 */
using Launcher.Core.Config;
using Launcher.Core.Security;

namespace Launcher.Core.Ai;

public sealed class AssistantSessionStore
{
    private readonly ITokenStore _tokens;
    private readonly LauncherSettings _settings;
    private readonly TimeProvider _time;

    public AssistantSessionStore(ITokenStore tokens, LauncherSettings settings, TimeProvider? time = null)
    {
        _tokens = tokens;
        _settings = settings;
        // Falls back to the system clock when no TimeProvider is given.
        _time = time ?? TimeProvider.System;
    }

    public event EventHandler? Changed;

    /// <summary>
    /// Yields null once ExpiresAt is at or before now, or when the token for that account is
    /// missing or blank.
    /// </summary>
    public AssistantSessionInfo? Current =>
        _settings.AssistantSession is { } info && info.ExpiresAt > _time.GetUtcNow()
            && !string.IsNullOrWhiteSpace(_tokens.GetAssistantToken(info.AccountId))
            ? info
            : null;

    public string? GetToken() =>
        Current is { } info ? _tokens.GetAssistantToken(info.AccountId) : null;

    public void Save(AssistantSessionInfo info, string token)
    {
        var previous = _settings.AssistantSession;
        // Removes the old token only when the account changes.
        if (previous is not null && previous.AccountId != info.AccountId)
            _tokens.RemoveAssistantToken(previous.AccountId);
        _tokens.StoreAssistantToken(info.AccountId, token);
        _settings.AssistantSession = info;
        _settings.Save();
        // Listeners run only after the settings have been saved.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Clear()
    {
        if (_settings.AssistantSession is { } info)
            _tokens.RemoveAssistantToken(info.AccountId);
        _settings.AssistantSession = null;
        _settings.Save();
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
