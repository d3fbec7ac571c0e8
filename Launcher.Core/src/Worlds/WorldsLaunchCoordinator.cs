/*
 * Runs a Worlds launch under two launch-session authorisations, both bound to the account that was
 * active when the launch began. LaunchAsync captures the account generation, requests a
 * preliminary session and lets the preparation step produce a world directory. It then hands a
 * callback to the game starter, which requests a second session, checks it against the selection
 * and the first session's grant, and returns its server address. Generation checks before and
 * inside the callback stop the launch with OperationCanceledException once the active account
 * changes.
 */
namespace Launcher.Core.Worlds;

/// <summary>Immutable selected world, endpoint, and identity binding.</summary>
public sealed record WorldsLaunchSelection(string WorldId, string EndpointId, string IdentityLinkId);

/// <summary>Guards the prepare/start boundary for one confirmed active account.</summary>
public sealed class WorldsLaunchCoordinator
{
    private readonly IWorldsClient _client;
    private readonly WorldsAccountSession _accounts;
    private readonly IWorldsLaunchPreparation _preparation;
    private readonly IWorldsGameStarter _starter;
    private readonly TimeProvider _time;

    public WorldsLaunchCoordinator(
        IWorldsClient client,
        WorldsAccountSession accounts,
        IWorldsLaunchPreparation preparation,
        IWorldsGameStarter starter,
        TimeProvider? time = null)
    {
        _client = client;
        _accounts = accounts;
        _preparation = preparation;
        _starter = starter;
        _time = time ?? TimeProvider.System;
    }

    public async Task LaunchAsync(
        string bearer,
        WorldsLaunchSelection selection,
        CancellationToken ct = default)
    {
        // The captured generation is compared later through IsCurrent; a blank AccountId means no
        // active account, so nothing is requested.
        WorldsAccountGeneration generation = _accounts.Capture();
        if (string.IsNullOrWhiteSpace(generation.AccountId))
        {
            throw new InvalidOperationException("An active launcher account is required.");
        }

        using CancellationTokenSource linked = CancellationTokenSource
            .CreateLinkedTokenSource(ct, generation.Cancellation);
        // Cancelled by either the caller's token or the generation's own cancellation, so an
        // account change also aborts the preliminary request and preparation.
        CancellationToken token = linked.Token;
        // Each session request uses a fresh idempotency key, so this call and the one in the
        // callback are separate requests.
        WorldsLaunchSession preliminary = await _client.CreateLaunchSessionAsync(
            bearer,
            selection.WorldId,
            new WorldsLaunchRequest(selection.EndpointId, selection.IdentityLinkId),
            idempotencyKey: Guid.NewGuid().ToString("N"),
            token).ConfigureAwait(false);
        // Binding is checked before preparation, so a mismatched session stops the launch before
        // any preparation work begins.
        Validate(selection, preliminary);

        // Preparation can take time, so the generation is rechecked once it returns, before the
        // directory is handed to the starter.
        string worldDirectory = await _preparation.PrepareAsync(selection, preliminary, token)
            .ConfigureAwait(false);
        EnsureCurrent(generation);
        // No complete session or spawn may cross an account boundary.
        EnsureCurrent(generation);

        // StartAsync receives the linked token, while the callback uses only the spawnToken the
        // starter passes to it.
        await _starter.StartAsync(
            worldDirectory,
            generation.AccountId,
            async spawnToken =>
            {
                EnsureCurrent(generation);
                WorldsLaunchSession session = await _client.CreateLaunchSessionAsync(
                    bearer,
                    selection.WorldId,
                    new WorldsLaunchRequest(selection.EndpointId, selection.IdentityLinkId),
                    idempotencyKey: Guid.NewGuid().ToString("N"),
                    spawnToken).ConfigureAwait(false);
                Validate(selection, session);
                // Both sessions must name the same grant under an ordinal comparison; a different
                // GrantId means the authorisation changed between prepare and start.
                if (!string.Equals(session.GrantId, preliminary.GrantId, StringComparison.Ordinal))
                {
                    throw new WorldsApiException(
                        409,
                        "launch_binding_mismatch",
                        "Launch authorization changed to a different access grant.",
                        null);
                }
                // Freshness is judged against the injected TimeProvider's current UTC time, not
                // the system clock directly.
                if (!session.IsFresh(_time.GetUtcNow()))
                {
                    throw new WorldsApiException(
                        409,
                        "launch_session_stale",
                        "Launch authorization is no longer fresh.",
                        null);
                }

                // Rechecked after the network call, so an account switch during that call still
                // prevents the address from being returned.
                EnsureCurrent(generation);
                return session.ServerAddress;
            },
            token).ConfigureAwait(false);
    }

    // OperationCanceledException is treated as fail-closed supersession.
    private void EnsureCurrent(WorldsAccountGeneration generation)
    {
        if (!_accounts.IsCurrent(generation))
        {
            throw new OperationCanceledException(
                "The active account changed during Worlds launch preparation.");
        }
    }

    // The session must match the selection and be for the java edition.
    private static void Validate(WorldsLaunchSelection selection, WorldsLaunchSession session)
    {
        // Every comparison is ordinal and case-sensitive, so an Edition of "Java" fails just as a
        // different world id would.
        if (!string.Equals(session.WorldId, selection.WorldId, StringComparison.Ordinal)
            || !string.Equals(session.EndpointId, selection.EndpointId, StringComparison.Ordinal)
            || !string.Equals(
                session.IdentityLinkId,
                selection.IdentityLinkId,
                StringComparison.Ordinal)
            || !string.Equals(session.Edition, "java", StringComparison.Ordinal))
        {
            throw new WorldsApiException(
                409,
                "launch_binding_mismatch",
                "Launch authorization does not match the selected World, endpoint, and identity.",
                null);
        }
    }
}
