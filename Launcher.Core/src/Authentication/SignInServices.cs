using Launcher.Core.Accounts;

namespace Launcher.Core.Authentication;

/// <summary>Microsoft sign-in, handed in by the library's caller.</summary>
public interface IMicrosoftAuthService
{
    /// <summary>Refreshes the account's tokens and returns the account as it now stands.</summary>
    Task<Account> RefreshAccountAsync(string accountId, CancellationToken ct = default);

    /// <summary>The cached Minecraft access token of the profile <paramref name="uuid"/>, if any.</summary>
    string? GetMinecraftAccessToken(string uuid);
}

/// <summary>The Mojang session server, handed in by the library's caller.</summary>
public interface IMojangSessionClient
{
    /// <summary>Announces a join of <paramref name="serverHash"/> for the profile <paramref name="uuid"/>.</summary>
    Task JoinServerAsync(string accessToken, string uuid, string serverHash, CancellationToken ct = default);
}
