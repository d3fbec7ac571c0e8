/*
 * Lists three invalidation responses: ignore, snapshot refresh, or full resync.
 */
namespace Launcher.Core.Worlds;

public enum WorldsInvalidationAction
{
    Ignore,
    RefreshSnapshot,
    FullResync
}
