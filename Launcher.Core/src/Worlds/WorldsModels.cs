using System.Collections.Generic;

namespace Launcher.Core.Worlds;

/// <summary>Opaque cursor metadata for one accessible World page.</summary>
public sealed record WorldsPage(bool HasMore, string? NextCursor = null);

/// <summary>Cursor-paginated accessible Worlds response.</summary>
public sealed record WorldsList<T>(IReadOnlyList<T> Items, WorldsPage Page);

/// <summary>Non-paginated personal identity-link response.</summary>
public sealed record WorldsItems<T>(IReadOnlyList<T> Items);
