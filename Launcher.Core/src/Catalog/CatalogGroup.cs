namespace Launcher.Core.Catalog;

/// <summary>Группа в каталоге.</summary>
public sealed record CatalogGroup(string Id, LocalizedText Title);
