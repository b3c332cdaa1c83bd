/*
 * Runs on a one-second interval and checks each saved server profile. A profile qualifies when its
 * recorded state shows a live, running or restarting process under this installation's root, its
 * resolved package manifest asks to minimize late, and its executable is one of the launch plan's
 * managed paths. For each qualifying profile it asks the window poller to inspect that process's
 * window. _attempts remembers, per profile, the process identity, a two-minute deadline and
 * whether polling has finished, so each process is polled until done or expired. Errors for a
 * profile are logged and skipped, while cancellation propagates.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed class DedicatedServerWindowService(
    ServerProfileStore profiles,
    ServerRuntimeStateStore runtimeStates,
    GameAdapterRuntimeProfileResolver resolver,
    GameAdapterV2ProcessRuntime runtime,
    IDedicatedServerWindowPoller windows,
    PeldedexPaths paths,
    TimeProvider clock,
    ILogger<DedicatedServerWindowService> logger) : PeriodicWorker(clock)
{
    private readonly ServerProfileStore profiles = profiles;
    private readonly ServerRuntimeStateStore runtimeStates = runtimeStates;
    private readonly GameAdapterRuntimeProfileResolver resolver = resolver;
    private readonly GameAdapterV2ProcessRuntime runtime = runtime;
    private readonly IDedicatedServerWindowPoller windows = windows;
    private readonly PeldedexPaths paths = paths;
    private readonly ILogger<DedicatedServerWindowService> logger = logger;
    /// <summary>
    /// Keyed by profile id and changed only inside PollOnceAsync.
    /// </summary>
    private readonly Dictionary<Guid, Attempt> _attempts = new();

    protected override TimeSpan Interval => TimeSpan.FromSeconds(1);

    protected override Task RunOnceAsync(CancellationToken stoppingToken)
        => PollOnceAsync(stoppingToken);

    protected override void OnRunFailed(Exception exception)
    {
        logger.LogDebug(
            "Dedicated-server window inspection unavailable ({ExceptionType})",
            exception.GetType().Name);
    }

    internal async Task PollOnceAsync(CancellationToken token)
    {
        var current = await profiles.ListAsync(token).ConfigureAwait(false);
        // Drops attempts for deleted profiles. The first ToArray copies the keys so the dictionary
        // is not modified while its keys are enumerated, and the second forces the lazy Select to
        // run.
        _ = _attempts.Keys.Where(id => current.All(profile => profile.Id != id))
            .ToArray()
            .Select(id => _attempts.Remove(id))
            .ToArray();

        foreach (var profile in current)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                var status = await runtimeStates.GetAsync(profile.Id, token).ConfigureAwait(false);
                // Any failed condition clears the attempt, so a process that later qualifies gets
                // a fresh deadline.
                if (status?.ProcessId is not > 0 || status.ProcessStartedAtUtc is not { } startedAt ||
                    status.ExecutablePath is null ||
                    status.State is not (ServerState.Running or ServerState.Restarting) ||
                    !string.Equals(status.PortableRootPath, paths.RootDirectory,
                        StringComparison.OrdinalIgnoreCase))
                {
                    _attempts.Remove(profile.Id);
                    continue;
                }

                var identity = new DedicatedServerWindowIdentity(
                    status.ProcessId.Value, startedAt, status.ExecutablePath);
                // An attempt for the same identity that is complete or past its deadline is left
                // alone. A restarted process yields a different identity and is polled again.
                if (_attempts.TryGetValue(profile.Id, out var attempt) &&
                    attempt.Identity == identity && (attempt.Complete || Time.GetUtcNow() >= attempt.Deadline))
                {
                    continue;
                }

                var resolved = await resolver.ResolveAsync(profile, token).ConfigureAwait(false);
                if (resolved.CompiledPackageV2?.Manifest.Launch.WindowState !=
                    GameAdapterWindowState.MinimizeLate)
                {
                    continue;
                }

                var plan = runtime.PrepareLaunch(resolved);
                if (!plan.ManagedExecutablePaths.Contains(identity.ExecutablePath,
                    StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Reusing the existing attempt keeps its original deadline. For example, a process
                // first seen at 10:00:00 is polled each second until 10:02:00 unless it completes
                // sooner.
                var nextAttempt = attempt is not null && attempt.Identity == identity
                    ? attempt
                    : new Attempt(identity, Time.GetUtcNow().AddMinutes(2), false);
                var result = windows.Poll(identity);
                // Only Minimized or IdentityMismatch ends polling early. Any other result keeps
                // retrying until the deadline passes.
                _attempts[profile.Id] = nextAttempt with
                {
                    Complete = result is DedicatedServerWindowResult.Minimized or
                        DedicatedServerWindowResult.IdentityMismatch
                };
            }
            // Window inspection is best-effort.
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogDebug(
                    "Dedicated-server window inspection skipped for profile {ProfileId} ({ExceptionType})",
                    profile.Id, exception.GetType().Name);
            }
        }
    }

    private sealed record Attempt(
        DedicatedServerWindowIdentity Identity,
        DateTimeOffset Deadline,
        bool Complete);
}
