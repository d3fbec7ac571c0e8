namespace Launcher.Core.Catalog;

/// <summary>Two entries that clash; <paramref name="Severity"/> is "ask" or "block".</summary>
public sealed record CatalogKnownConflict(string A, string B, string Severity, LocalizedText Message);
