namespace Launcher.Core.Accounts;

/// <summary>How an account signs in to the game.</summary>
public enum AccountType
{
    Microsoft,
    Offline,
}

/// <summary>
/// A game account known to the launcher. <paramref name="PellaTiaAccountId"/> is null when the
/// account is not linked to a PellaTia account.
/// </summary>
public sealed record Account(
    string Id,
    string Uuid,
    string Username,
    string? PellaTiaAccountId,
    AccountType AccountType);
