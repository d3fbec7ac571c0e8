/*
 * Proves to the Worlds API that the user controls a Microsoft-backed Java account. VerifyAsync
 * refreshes the account and uses its Minecraft access token to join a server under a random hash
 * through the Mojang session client. Only after that join completes does it send the username with
 * that same hash to the Worlds verify call.
 */
using System.Security.Cryptography;
using Launcher.Core.Authentication;

namespace Launcher.Core.Worlds;

/// <summary>Verifies a cached microsoft Java account through Mojang sessionserver.</summary>
public sealed class WorldsJavaIdentityProofService : IWorldsJavaIdentityProofService
{
    private readonly IMicrosoftAuthService _microsoft;
    private readonly IMojangSessionClient _mojang;
    private readonly IWorldsClient _worlds;

    public WorldsJavaIdentityProofService(
        IMicrosoftAuthService microsoft,
        IMojangSessionClient mojang,
        IWorldsClient worlds)
    {
        _microsoft = microsoft;
        _mojang = mojang;
        _worlds = worlds;
    }

    public async Task<WorldsIdentity> VerifyAsync(
        Accounts.Account account,
        string pellaTiaBearer,
        CancellationToken ct = default)
    {
        if (account.AccountType != Accounts.AccountType.Microsoft)
        {
            throw new InvalidOperationException("A Microsoft-owned Java identity is required.");
        }

        // The account is refreshed so its Minecraft access token is current.
        Accounts.Account fresh = await _microsoft.RefreshAccountAsync(account.Id, ct).ConfigureAwait(false);
        // Looked up by the refreshed account's Uuid; a null or blank token stops here, before any
        // join is attempted.
        string? accessToken = _microsoft.GetMinecraftAccessToken(fresh.Uuid);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new InvalidOperationException("Minecraft authentication is unavailable.");
        }

        // 32 lowercase hex characters from a cryptographic generator, drawn anew on each call and
        // passed unchanged to both the join and the verify request.
        string serverHash = RandomNumberGenerator.GetHexString(32, lowercase: true);
        await _mojang.JoinServerAsync(accessToken, fresh.Uuid, serverHash, ct)
            .ConfigureAwait(false);
        // A new Guid key is made per call, so repeated VerifyAsync calls are sent as distinct
        // requests.
        return await _worlds.VerifyJavaIdentityAsync(
            pellaTiaBearer,
            fresh.Username,
            serverHash,
            idempotencyKey: Guid.NewGuid().ToString("N"),
            ct).ConfigureAwait(false);
    }
}
