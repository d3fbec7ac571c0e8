/*
 * Tests that the assistant session store keeps its session in settings and its token in a
 * file-backed vault, both under a temporary folder. A newly opened store reads back what an
 * earlier one saved, and expiry, account switching and clearing each drop the token.
 */
using Launcher.Core.Ai;
using Launcher.Core.Config;
using Launcher.Platform.Linux.Secrets;

namespace Launcher.Tests;

public sealed class AssistantSessionTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Each call opens a new file vault on the same path, as after a restart.
    /// </summary>
    private VaultTokenStore Tokens() => new(new FileSecretVault(Path.Combine(_dir, "secret")));

    private AssistantSessionStore Open(VaultTokenStore? tokens = null) =>
        new(tokens ?? Tokens(), LauncherSettings.Load(Path.Combine(_dir, "settings.json")));

    /// <summary>
    /// Negative hours give a session that has already expired.
    /// </summary>
    private static AssistantSessionInfo Session(string accountId, double hours = 1) =>
        new(accountId, "Alex", DateTimeOffset.UtcNow.AddHours(hours));

    [Fact]
    public void SavedSessionIsReadBackFromDisk()
    {
        var info = Session("acc-1");
        Open().Save(info, "tok-1");

        var reopened = Open();
        Assert.Equal(info, reopened.Current);
        Assert.Equal("tok-1", reopened.GetToken());
    }

    [Fact]
    public void ExpiredSessionIsNotCurrent()
    {
        Open().Save(Session("acc-1", hours: -1), "tok-1");

        // An expired session reads as absent, and its token is not handed out.
        Assert.Null(Open().Current);
        Assert.Null(Open().GetToken());
    }

    [Fact]
    public void SavingAnotherAccountRemovesTheOldToken()
    {
        var tokens = Tokens();
        var store = Open(tokens);
        store.Save(Session("acc-1"), "tok-1");
        store.Save(Session("acc-2"), "tok-2");

        // Saving for acc-2 removed acc-1's token from the shared token store.
        Assert.Null(tokens.GetAssistantToken("acc-1"));
        Assert.Equal("tok-2", Open().GetToken());
    }

    [Fact]
    public void ClearEndsTheSessionAndDropsItsToken()
    {
        var tokens = Tokens();
        var store = Open(tokens);
        store.Save(Session("acc-1"), "tok-1");
        store.Clear();

        Assert.Null(Open().Current);
        Assert.Null(tokens.GetAssistantToken("acc-1"));
    }
}
