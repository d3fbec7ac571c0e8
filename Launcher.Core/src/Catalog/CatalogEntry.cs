using Launcher.Core.Ai;

namespace Launcher.Core.Catalog;

/// <summary>Одна позиция каталога.</summary>
public sealed record CatalogEntry(
    string Id,
    string Source,
    string Project,
    string Group,
    bool? Recommended,
    PerformanceTier MinTier,
    string? OneOf,
    LocalizedText Name,
    LocalizedText Summary,
    LocalizedDetails Details);
