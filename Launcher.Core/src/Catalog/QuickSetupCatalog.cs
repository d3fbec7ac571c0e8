using System.Collections.Generic;
using Launcher.Core.Ai;

namespace Launcher.Core.Catalog;

/// <summary>Каталог быстрой настройки.</summary>
public sealed record QuickSetupCatalog(
    int Schema,
    int Revision,
    System.DateTimeOffset? UpdatedAt,
    string? MinLauncherVersion,
    IReadOnlyList<CatalogGroup> Groups,
    IReadOnlyList<string> Core,
    IReadOnlyList<CatalogExtra> Extras,
    IReadOnlyList<CatalogEntry> Entries,
    IReadOnlyList<CatalogOneOf> OneOf,
    IReadOnlyList<CatalogKnownConflict> KnownConflicts,
    IReadOnlyList<CatalogShader> Shaders,
    ShaderMin ShaderMin);
