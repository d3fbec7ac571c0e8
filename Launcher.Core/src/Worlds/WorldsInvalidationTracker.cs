/*
 * Tracks the last sequence seen on one invalidation stream and reports whether an event is a
 * duplicate, the next expected step, or a sign of a gap. Observe and Reset share the stream id and
 * high-water mark under one lock.
 */
namespace Launcher.Core.Worlds;

/// <summary>Classifies event sequences without applying metadata or retaining tokens.</summary>
public sealed class WorldsInvalidationTracker
{
    private readonly object _gate = new();
    private string? _streamId;
    private long _highWater;

    /// <summary>Advances the exact stream by one or signals a full resync.</summary>
    public WorldsInvalidationAction Observe(string streamId, long sequence)
    {
        if (string.IsNullOrWhiteSpace(streamId) || sequence < 1)
        {
            return WorldsInvalidationAction.FullResync;
        }

        lock (_gate)
        {
            if (!string.Equals(_streamId, streamId, StringComparison.Ordinal))
            {
                _streamId = streamId;
                _highWater = sequence;
                // A new or changed stream restarts at the given sequence: (b, 1) yields
                // RefreshSnapshot, while (b, 3) yields FullResync because 1 and 2 were never seen.
                return sequence == 1
                    ? WorldsInvalidationAction.RefreshSnapshot
                    : WorldsInvalidationAction.FullResync;
            }

            // Duplicates and late events, such as 4 after 5, leave the mark unchanged.
            if (sequence <= _highWater)
            {
                return WorldsInvalidationAction.Ignore;
            }

            // A jump such as 5 after 2 moves the mark to 5, so a following 6 counts as contiguous
            // again.
            if (sequence != _highWater + 1)
            {
                _highWater = sequence;
                return WorldsInvalidationAction.FullResync;
            }

            _highWater = sequence;
            return WorldsInvalidationAction.RefreshSnapshot;
        }
    }

    /// <summary>Clears the per-account stream high-water mark.</summary>
    public void Reset()
    {
        lock (_gate)
        {
            _streamId = null;
            _highWater = 0;
        }
    }
}
