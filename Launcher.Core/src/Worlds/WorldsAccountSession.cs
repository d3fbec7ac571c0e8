/*
 * Tracks the active account and hands out snapshots of generation number, account id and
 * cancellation token, so asynchronous work can check it still belongs to that account. Switching
 * to another id cancels the old token and bumps the generation, while the same id gets the
 * existing snapshot. All state is read and written under one lock.
 */
using System;
using System.Threading;

namespace Launcher.Core.Worlds;

public sealed class WorldsAccountSession : IDisposable
{
    private readonly object _gate = new();
    private long _generation;
    private string _accountId;
    private CancellationTokenSource _generationCancellation = new();

    public WorldsAccountGeneration Activate(string accountId)
    {
        lock (_gate)
        {
            if (string.Equals(_accountId, accountId, StringComparison.Ordinal))
            {
                return new WorldsAccountGeneration(_generation, _accountId, _generationCancellation.Token);
            }

            // Cancel before disposing, so work holding the old token sees the cancellation.
            _generationCancellation.Cancel();
            _generationCancellation.Dispose();
            _generationCancellation = new CancellationTokenSource();
            _accountId = accountId;
            // Bumps even when an id returns: A, then B, then A gives generations 1, 2, 3, so old A
            // snapshots stay stale.
            _generation++;
            return new WorldsAccountGeneration(_generation, _accountId, _generationCancellation.Token);
        }
    }

    public WorldsAccountGeneration Capture()
    {
        lock (_gate)
        {
            return new WorldsAccountGeneration(_generation, _accountId, _generationCancellation.Token);
        }
    }

    public bool IsCurrent(WorldsAccountGeneration generation)
    {
        lock (_gate)
        {
            // All three must match, so a snapshot whose token was cancelled, as after Dispose,
            // fails even when its numbers match.
            return generation.Generation == _generation
                && string.Equals(generation.AccountId, _accountId, StringComparison.Ordinal)
                && !generation.Cancellation.IsCancellationRequested;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _generationCancellation.Cancel();
            _generationCancellation.Dispose();
        }
    }
}
