using Microsoft.Extensions.Logging;
using Peldedex.Core.Persistence;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Games;

/// <summary>
/// Watches every running Icarus server's Steam registration: each pass gathers the log and
/// localhost query evidence for the current process run, lets
/// <see cref="IcarusSteamRegistrationWatchdogPolicy" /> decide, stores the state for the status
/// views and, when the policy asks for it, has the supervisor make its one bounded recovery
/// restart.
/// </summary>
internal sealed class IcarusSteamRegistrationWatchdogService(
    PeldedexPaths paths,
    ServerProfileStore profiles,
    GameAdapterRuntimeProfileResolver resolver,
    GameServerSupervisor supervisor,
    IcarusSteamRegistrationLogProbe logProbe,
    ISteamA2sInfoQuery infoQuery,
    IcarusSteamRegistrationStateStore stateStore,
    IcarusSteamRegistrationSnapshotCache snapshotCache,
    IcarusSteamRegistrationMutationGate mutationGate,
    IcarusShippingWindowMinimizer windowMinimizer,
    TimeProvider time,
    ILogger<IcarusSteamRegistrationWatchdogService> logger) : PeriodicWorker(time)
{
    /// <summary>
    /// Three back-to-back failing passes reach the policy's threshold well inside its cooldown.
    /// </summary>
    protected override TimeSpan Interval => TimeSpan.FromSeconds(30);

    protected override async Task RunOnceAsync(CancellationToken stoppingToken)
    {
        var watched = new HashSet<Guid>();
        foreach (var profile in await profiles.ListAsync(stoppingToken).ConfigureAwait(false))
        {
            var resolved = await resolver.ResolveAsync(profile, stoppingToken).ConfigureAwait(false);
            var plan = IcarusRegistrationPlan.TryCreate(resolved, paths);
            if (plan is null)
            {
                continue;
            }

            watched.Add(profile.Id);
            try
            {
                await WatchAsync(profile.Id, plan, stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // One server's failed pass leaves the others watched.
                logger.LogWarning(exception, "The Icarus Steam registration check of {ProfileId} failed", profile.Id);
            }
        }

        snapshotCache.RemoveExcept(watched);
    }

    protected override void OnRunFailed(Exception exception) =>
        logger.LogWarning(exception, "The Icarus Steam registration watchdog pass failed");

    private async Task WatchAsync(Guid profileId, IcarusRegistrationPlan plan, CancellationToken stoppingToken)
    {
        var status = await supervisor.GetStatusAsync(profileId, stoppingToken).ConfigureAwait(false);
        IcarusSteamRegistrationPolicyResult result;
        IcarusProcessRunIdentity? identity;
        await using (await mutationGate.AcquireAsync(profileId, stoppingToken).ConfigureAwait(false))
        {
            var prior = await stateStore.GetAsync(profileId, stoppingToken).ConfigureAwait(false);
            var now = Time.GetUtcNow();
            if (!IcarusProcessRunIdentity.TryCreate(plan, status, paths, out identity) || identity is null)
            {
                await PublishAsync(IcarusSteamRegistrationWatchdogPolicy.NotRunning(profileId, prior, now), stoppingToken)
                    .ConfigureAwait(false);
                return;
            }

            // A new run's dedicated-server window is minimized once, when the run is first seen.
            if (!identity.Matches(prior?.GetCurrentIdentity()))
            {
                var minimized = await windowMinimizer.TryMinimizeAsync(identity, stoppingToken).ConfigureAwait(false);
                logger.LogDebug("Icarus window of {ProfileId}: {Result}", profileId, minimized);
            }

            result = IcarusSteamRegistrationWatchdogPolicy.Evaluate(
                profileId,
                prior,
                identity,
                now,
                await logProbe.InspectAsync(identity, plan.GameLogPath, stoppingToken).ConfigureAwait(false),
                await QueryAsync(plan.QueryPort, stoppingToken).ConfigureAwait(false),
                stoppingToken.IsCancellationRequested);
            await PublishAsync(result.State, stoppingToken).ConfigureAwait(false);
        }

        if (!result.RequestRestart)
        {
            return;
        }

        // The supervisor takes the registration lease's place with its own command gates, then
        // confirms the failure and stores the attempt before any stop.
        var outcome = await supervisor.TryRestartIcarusForRegistrationAsync(
                profileId,
                identity,
                plan,
                async cancellationToken =>
                    await logProbe.InspectAsync(identity, plan.GameLogPath, cancellationToken).ConfigureAwait(false)
                        != IcarusRegistrationLogEvidence.ExplicitSuccess
                    && await QueryAsync(plan.QueryPort, cancellationToken).ConfigureAwait(false)
                        == IcarusLocalQueryEvidence.NoResponse,
                cancellationToken => PublishAsync(
                    IcarusSteamRegistrationWatchdogPolicy.CommitRecoveryAttempt(result.State, Time.GetUtcNow()),
                    cancellationToken),
                stoppingToken)
            .ConfigureAwait(false);
        logger.LogWarning("Icarus server {ProfileId} failed its Steam registration; recovery restart: {Outcome}", profileId, outcome);
    }

    private async Task PublishAsync(IcarusSteamRegistrationWatchdogState state, CancellationToken cancellationToken)
    {
        await stateStore.SaveAsync(state, cancellationToken).ConfigureAwait(false);
        snapshotCache.Set(state);
    }

    /// <summary>
    /// No answer from the localhost query is NoResponse; a query that could not be made at all is
    /// Unavailable, which never counts as a failure.
    /// </summary>
    private async Task<IcarusLocalQueryEvidence> QueryAsync(int port, CancellationToken cancellationToken)
    {
        try
        {
            return await infoQuery.QueryLocalAsync(port, cancellationToken).ConfigureAwait(false) is null
                ? IcarusLocalQueryEvidence.NoResponse
                : IcarusLocalQueryEvidence.Responding;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger.LogDebug(exception, "The Icarus localhost query on port {Port} could not be made", port);
            return IcarusLocalQueryEvidence.Unavailable;
        }
    }
}
