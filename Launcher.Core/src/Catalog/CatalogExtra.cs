using Launcher.Core.Ai;

namespace Launcher.Core.Catalog;

/// <summary>Доп. проект из каталога.</summary>
public sealed record CatalogExtra(string Project, PerformanceTier MinTier);
