namespace Launcher.Core.Catalog;

/// <summary>Описание группы one_of.</summary>
public sealed record CatalogOneOf(string Id, LocalizedText Message);
