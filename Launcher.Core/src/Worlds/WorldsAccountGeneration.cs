namespace Launcher.Core.Worlds;

/// <summary>Captured discovery/authorisation epoch for Worlds work.</summary>
public readonly record struct WorldsAccountGeneration(
    long Generation,
    string AccountId,
    CancellationToken Cancellation);
