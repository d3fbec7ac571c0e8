namespace Launcher.Core.Catalog;

/// <summary>A shader pack from the catalog; <paramref name="Weight"/> is "light" or "full".</summary>
public sealed record CatalogShader(string Project, string Weight, LocalizedText Name, LocalizedText Summary);
