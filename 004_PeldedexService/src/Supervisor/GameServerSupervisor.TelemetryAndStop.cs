/*
 * Builds telemetry snapshots for profiles driven by signed schema-v2 adapter packages, and runs
 * the stop and process-cleanup paths of the supervisor. The telemetry path samples process
 * metrics, reuses a per-profile probe boundary, and evaluates probes. It then merges readiness,
 * player activity, world name and maximum players into a result that is recorded as stable
 * telemetry, and the paused path replays that result when it can. A stop first takes the
 * per-profile command semaphore and then the shared lifecycle lock, and only then delegates.
 * Process cleanup gathers every in-bound candidate before it kills any of them, and the
 * ExecuteWhileStopped wrappers only pick flag combinations for one core method.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.IO;
using Peldedex.Core.Notifications;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;

namespace Peldedex.Service.Supervisor;
internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Produces one telemetry sample for a resolved profile, probing only while the server is
    /// running and falling back to configured settings and cached values otherwise.
    /// </summary>
    private async Task<ServerTelemetryResult> GetSchemaV2TelemetryAsync(
        ResolvedGameAdapterRuntimeProfile resolved,
        ServerStatus status,
        CancellationToken cancellationToken)
    {
        var profile = resolved.Profile;
        // When the guard reports a selected console-owner declaration, the sample comes from
        // CreateConsoleOwnerTelemetry, and no metrics sampling, probing or stable-telemetry
        // recording happens.
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(resolved))
            return CreateConsoleOwnerTelemetry(
                profile,
                status,
                resolved.CompiledPackageV2.Manifest.Players.WorldPresentation?.Label);

        // A single timestamp feeds CPU sampling, stall observation, online-since tracking, uptime
        // and the result, so every field describes the same instant.
        var sampledAt = _time.GetUtcNow();
        var (cpuPercent, workingSetBytes, threadCount) = SampleProcessMetrics(profile.Id, status, sampledAt);
        GameAdapterV2ProbeEvaluation? evaluation = null;
        GameStallWarning? stallWarning = null;
        // Outside the Running state, evaluation and stallWarning stay null, so readiness later
        // resolves to NotRunning or Unconfirmed.
        if (status.State == ServerState.Running)
        {
            // The missing-engine exception is thrown only when a running server is actually
            // probed, so stopped profiles still report telemetry.
            var probeEngine = _packageV2ProbeEngine
                ?? throw new InvalidOperationException(
                    "The signed adapter probe engine is unavailable.");
            // The boundary is captured once per profile and cached, so later samples keep
            // comparing against the same post-adoption baseline instead of recapturing it.
            if (!_packageV2ProbeBoundaries.TryGetValue(profile.Id, out var boundary))
            {
                // The native output store is read only when the manifest declares
                // NativeFileOutput; otherwise no file identity is passed to the capture.
                var nativeOutput = resolved.CompiledPackageV2?.Manifest.Process.NativeFileOutput is null
                    ? null
                    : await new NativeFileOutputRunStore(_paths)
                        .TryReadAsync(resolved, status, cancellationToken)
                        .ConfigureAwait(false);
                // The single entry is keyed by the output's relative path with ordinal comparison,
                // so path lookups are case-sensitive.
                var nativeIdentities = nativeOutput is null
                    ? null
                    : new Dictionary<string, NativeProbeFileIdentity>(StringComparer.Ordinal)
                    {
                        [nativeOutput.OutputRelativePath] = nativeOutput.OutputIdentity
                    };
                boundary = probeEngine.CapturePostAdoptionBoundary(
                    resolved,
                    cancellationToken,
                    status.ProcessStartedAtUtc,
                    nativeIdentities);
                // Caching here is what lets the TryGetValue branch above skip capture on every
                // later running sample.
                _packageV2ProbeBoundaries[profile.Id] = boundary;
            }
            // Binding runs on every sample, including for a cached boundary, so the boundary
            // always sees the current process start time.
            boundary.BindVerifiedProcessStart(status.ProcessStartedAtUtc);
            evaluation = await probeEngine.EvaluateAsync(
                    resolved,
                    boundary,
                    cancellationToken)
                .ConfigureAwait(false);
            stallWarning = ObserveStall(
                profile,
                resolved.CompiledPackageV2,
                boundary,
                evaluation,
                sampledAt);
        }
        // The readiness declaration is observed in every state, not only while running.
        ObserveReadinessDeclaration(
            profile.Id,
            resolved.CompiledPackageV2.Manifest.Readiness.UnconfirmedOnly);

        var stopped = IsAuthoritativelyStopped(status);
        // Package-supplied player activity wins; the probe-derived snapshot is built only when
        // evaluation is null or carries no package activity.
        var processActivity = evaluation?.PackagePlayerActivity
            ?? CreateSchemaV2ProbePlayerActivity(evaluation, sampledAt);
        // A stopped server always reports zero players as reliable evidence, whatever the probes
        // last said.
        var playerActivity = stopped
            ? new PlayerActivitySnapshot(
                0,
                Array.Empty<string>(),
                Array.Empty<PlayerActivityEvent>(),
                IsReliable: true,
                "The server is stopped; no players are online.")
            : processActivity;
        playerActivity = _onlineSince.Attach(profile.Id, playerActivity, sampledAt);
        // Only a Ready probe result maps to Ready; Failure and every other state become
        // Unconfirmed but keep the evaluation's own message.
        var readiness = stopped
            ? (ServerReadinessState.NotRunning, "The server is not running.")
            : evaluation is null
                ? (ServerReadinessState.Unconfirmed, "The signed adapter has not yet captured current-run readiness evidence.")
                : evaluation.Readiness switch
                {
                    GameAdapterV2ProbeReadinessState.Ready => (ServerReadinessState.Ready, evaluation.ReadinessMessage),
                    GameAdapterV2ProbeReadinessState.Failure => (ServerReadinessState.Unconfirmed, evaluation.ReadinessMessage),
                    _ => (ServerReadinessState.Unconfirmed, evaluation.ReadinessMessage)
                };
        var package = resolved.CompiledPackageV2.Manifest.Players;
        // With a world-name setting id, the name is projected from settings; otherwise the probe's
        // name wins, then the "world-name" game setting.
        var worldName = package.WorldNameSettingId is not null
            ? GameAdapterWorldNameSetting.Project(package, profile.GameSettings)
            : evaluation?.WorldName
                ?? profile.GameSettings.GetValueOrDefault("world-name");
        // A non-blank name found without a setting id is cached per profile so that later samples
        // with no name can reuse it.
        if (package.WorldNameSettingId is null &&
            !string.IsNullOrWhiteSpace(worldName))
        {
            _stableWorldNames[profile.Id] = worldName;
        }
        else if (package.WorldNameSettingId is null &&
            resolved.CompiledPackageV2.Manifest.Probes.Any(probe =>
                probe.Id == resolved.CompiledPackageV2.Manifest.Players.WorldNameProbeId &&
                probe.MatchKind == GameAdapterProbeMatchKind.TextPattern) &&
            status.State == ServerState.Running)
        {
            // When the world-name probe is a text pattern and the server is running but yielded no
            // name, the cache is cleared so a stale name is not shown.
            _ = _stableWorldNames.TryRemove(profile.Id, out _);
        }
        else if (package.WorldNameSettingId is null)
        {
            // In the remaining no-setting case, a blank name is replaced by the cached one, which
            // may itself be null.
            worldName = _stableWorldNames.GetValueOrDefault(profile.Id);
        }
        // A positive configured maximum is preferred, and the advertised lookup is awaited only
        // when the configured value is null.
        var current = ResolveSchemaV2MaximumPlayers(profile, resolved.CompiledPackageV2);
        var maximumPlayers = current ?? await ResolveAdvertisedMaximumPlayersAsync(
                profile,
                resolved.CompiledPackageV2,
                status,
                cancellationToken)
            .ConfigureAwait(false);
        // The connection label is set only when join metadata is non-blank and the manifest
        // declares a connection identifier kind.
        var telemetry = new ServerTelemetryResult(
            profile.Id,
            status.State,
            sampledAt,
            cpuPercent,
            workingSetBytes,
            status.GetUptime(sampledAt),
            playerActivity,
            status.ProcessId,
            threadCount,
            worldName,
            evaluation?.JoinMetadata,
            !string.IsNullOrWhiteSpace(evaluation?.JoinMetadata)
                       && resolved.CompiledPackageV2.Manifest.Players.ConnectionIdentifierKind is { } joinKind
                ? GameAdapterConnectionIdentifiers.Label(joinKind)
                : null,
            maximumPlayers,
            readiness.Item1,
            readiness.Item2,
            resolved.CompiledPackageV2.Manifest.Players.WorldPresentation?.Label,
            stallWarning);
        // Recording the full sample lets CreateSchemaV2PausedTelemetry return it while sampling is
        // paused.
        _stableTelemetry.Record(status, telemetry);
        return telemetry;
    }
    /// <summary>
    /// Turns a probe evaluation into a player snapshot; a null evaluation yields a null count, no
    /// names, no events and an unconfirmed message.
    /// </summary>
    internal static PlayerActivitySnapshot CreateSchemaV2ProbePlayerActivity(
        GameAdapterV2ProbeEvaluation? evaluation,
        DateTimeOffset sampledAt)
    {
        // Either a reported count or available join/leave events counts as current evidence, and
        // that flag becomes the snapshot's reliability.
        var hasCurrentCount = evaluation is
            {
                CurrentPlayers: not null
            } or
            {
                PlayerEventsAvailable: true
            };
        // All joins come before all leaves, and every event carries sampledAt and uses the name
        // for both name fields; with events unavailable the list is empty.
        var events = evaluation?.PlayerEventsAvailable == true
            ? evaluation.PlayerJoins
                .Select(name => new PlayerActivityEvent(
                    "Joined",
                    name,
                    name,
                    sampledAt))
                .Concat(evaluation.PlayerLeaves
                    .Select(name => new PlayerActivityEvent(
                        "Left",
                        name,
                        name,
                        sampledAt)))
                .ToArray()
            : Array.Empty<PlayerActivityEvent>();
        // Messages are picked in order: events available, then a roster explicitly marked
        // unreliable, then plain current-player evidence.
        var evidenceState = hasCurrentCount
            ? evaluation?.PlayerEventsAvailable == true
                ? "Signed adapter player probes are active."
                : evaluation?.CurrentPlayerRosterIsReliable == false
                    ? "The server reported a player count; named roster and join/leave evidence are unavailable."
                    : "Signed adapter current-player evidence is active."
            : "Current player activity has not been confirmed by this signed adapter run.";
        // The count stays null when only events were available, and RosterIsReliable copies the
        // evaluation's flag, null included.
        return new PlayerActivitySnapshot(
            evaluation?.CurrentPlayers,
            evaluation?.CurrentPlayerNames ?? [],
            events,
            hasCurrentCount,
            evidenceState)
        {
            RosterIsReliable = evaluation?.CurrentPlayerRosterIsReliable
        };
    }
    /// <summary>
    /// Supplies telemetry while a server operation pauses sampling, preferring the last stable
    /// sample for this status.
    /// </summary>
    private ServerTelemetryResult CreateSchemaV2PausedTelemetry(
        ServerProfile profile,
        ServerStatus status,
        GameAdapterPlayerDefinition players)
    {
        var worldNameLabel = players.WorldPresentation?.Label;
        var sampledAt = _time.GetUtcNow();
        // If a stable sample is returned, no placeholder is built and the world-name label
        // computed above goes unused.
        if (_stableTelemetry.TryGet(status, sampledAt, out var stable)) return stable;
        // The placeholder has no CPU, memory, thread, join or maximum-player data; the count is 0
        // and reliable when stopped, otherwise null and unreliable.
        var stopped = IsAuthoritativelyStopped(status);
        return new ServerTelemetryResult(
            profile.Id,
            status.State,
            sampledAt,
            null,
            null,
            status.GetUptime(sampledAt),
            new PlayerActivitySnapshot(
                stopped ? 0 : null,
                Array.Empty<string>(),
                Array.Empty<PlayerActivityEvent>(),
                stopped,
                stopped
                    ? "The server is stopped; no players are online."
                    : "Player sampling is temporarily paused while Peldedex completes a server operation."),
            status.ProcessId,
            null,
            players.WorldNameSettingId is not null
                ? GameAdapterWorldNameSetting.Project(
                    players,
                    profile.GameSettings)
                : profile.GameSettings.GetValueOrDefault("world-name"),
            null,
            null,
            null,
            stopped ? ServerReadinessState.NotRunning : ServerReadinessState.Unconfirmed,
            stopped
                ? "The server is not running."
                : "The server operation is still in progress; player readiness is unconfirmed.",
            worldNameLabel);
    }

    /// <summary>
    /// Returns CPU percent, working set and thread count for the owned process, or three nulls when
    /// none can be sampled.
    /// </summary>
    private (double? CpuPercent, long? WorkingSetBytes, int? ThreadCount) SampleProcessMetrics(
        Guid profileId,
        ServerStatus status,
        DateTimeOffset sampledAt)
    {
        // When the server is not running or its process cannot be opened, the sampler's
        // per-profile entry is forgotten before the nulls are returned.
        if (status.State != ServerState.Running
            || !TryOpenOwnedProcess(status, out var process, out var ownsProcess))
        {
            _cpuSampler.Forget(profileId);
            return (null, null, null);
        }
        try
        {
            return _cpuSampler.Sample(profileId, process, sampledAt);
        }
        finally
        {
            // The process is disposed only when TryOpenOwnedProcess reports that this call owns
            // it.
            if (ownsProcess) process.Dispose();
        }
    }

    /// <summary>
    /// Reads the configured player cap named by the manifest and returns it only when it parses as
    /// a positive integer.
    /// </summary>
    private static int? ResolveSchemaV2MaximumPlayers(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package)
    {
        var settingId = package.Manifest.Players.MaximumPlayersSettingId;
        // NumberStyles.None rejects signs, whitespace and separators, so "32" gives 32 while "
        // 32", "-1", "0" or a missing setting give null.
        return settingId is not null
            && int.TryParse(
                profile.GameSettings.GetValueOrDefault(settingId),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var configured)
            && configured > 0
                ? configured
                : null;
    }
    /// <summary>
    /// Carries an earlier Ready result over a current Unconfirmed one; NotRunning and Ready inputs
    /// are returned unchanged.
    /// </summary>
    internal static
        (ServerReadinessState Readiness, string ReadinessMessage)
            PreserveWindRoseReadyForExactRun(
                (ServerReadinessState Readiness, string ReadinessMessage) current,
                ServerTelemetryResult priorTelemetry)
    {
        // For example, current (Unconfirmed, "x") with a prior Ready becomes Ready with the fixed
        // carry-over message, while a prior Unconfirmed keeps "x".
        if (current.Readiness != ServerReadinessState.Unconfirmed
            || priorTelemetry.Readiness != ServerReadinessState.Ready)
        {
            return current;
        }

        return (
            ServerReadinessState.Ready,
            "WindRose readiness was confirmed earlier for this exact managed process run; the original host-ready marker has moved beyond the bounded live log tail.");
    }
    /// <summary>
    /// Treats the status's GameId as a join code only for a live, fully identified run, and leaves
    /// joinCode empty when it returns false.
    /// </summary>
    internal static bool HasCurrentValheimJoinCode(
        ServerStatus status,
        out string joinCode)
    {
        ArgumentNullException.ThrowIfNull(status);
        joinCode = string.Empty;
        var candidate = status.GameId;
        // The run needs a positive process id, a start time and a fully qualified executable path,
        // and the code must be exactly six ASCII digits: "012345" passes, "12345" and "12a456"
        // fail.
        if (status.State != ServerState.Running
            || status.ProcessId is not > 0
            || status.ProcessStartedAtUtc is null
            || string.IsNullOrWhiteSpace(status.ExecutablePath)
            || !Path.IsPathFullyQualified(status.ExecutablePath)
            || candidate is null
            || candidate.Length != 6
            || candidate.Any(static character => character is < '0' or > '9'))
        {
            return false;
        }

        joinCode = candidate;
        return true;
    }

    /// <summary>
    /// Maps the Icarus registration watchdog state to readiness, but only when it belongs to this
    /// profile and to the same process run.
    /// </summary>
    internal static
        (ServerReadinessState Readiness, string ReadinessMessage)
            ResolveIcarusReadiness(
                Guid profileId,
                Peldedex.Service.Games.IcarusProcessRunIdentity currentIdentity,
                Peldedex.Service.Games.IcarusSteamRegistrationWatchdogState registration)
    {
        // An empty profile id, a null input, a different profile or a run identity mismatch all
        // return the same fixed Unconfirmed message.
        if (profileId == Guid.Empty || currentIdentity is null || registration is null
            || registration.ProfileId != profileId
            || !currentIdentity.Matches(registration.GetCurrentIdentity()))
        {
            return (
                ServerReadinessState.Unconfirmed,
                "Steam registration unconfirmed. Peldedex has not observed an exact successful Steam-registration marker correlated to this managed Icarus process run; a localhost A2S response alone is not registration proof.");
        }

        // Registered, LocalQueryResponding and GameListenerReady all count as Ready with distinct
        // messages; any other health is Unconfirmed, using Detail when it is non-blank.
        return registration.Health == Peldedex.Service.Games.IcarusSteamRegistrationHealth.Registered
            ? (
                ServerReadinessState.Ready,
                "Icarus reported an exact successful Steam server registration marker correlated to this managed process run; the server is ready for players.")
            : registration.Health == Peldedex.Service.Games.IcarusSteamRegistrationHealth.LocalQueryResponding
                ? (
                    ServerReadinessState.Ready,
                    "This exact managed Icarus run responds to Peldedex's localhost Steam query and is ready for direct player connections; public Steam server-list registration remains unconfirmed.")
            : registration.Health == Peldedex.Service.Games.IcarusSteamRegistrationHealth.GameListenerReady
                ? (
                    ServerReadinessState.Ready,
                    "Icarus initialized Steam's game-server API and its managed game listener. The server is ready for direct player connections; public Steam server-list registration remains unconfirmed.")
            : (
                ServerReadinessState.Unconfirmed,
                string.IsNullOrWhiteSpace(registration.Detail)
                    ? "Steam registration unconfirmed. Peldedex has not observed an exact successful Steam-registration marker correlated to this managed Icarus process run; a localhost A2S response alone is not registration proof."
                    : registration.Detail);
    }
    /// <summary>
    /// Stops a profile's server, holding maintenance and operator-command scopes for the whole
    /// call.
    /// </summary>
    public async Task<ServerStatus> StopAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        using var maintenance = BeginMaintenanceOperation();
        using var operatorCommand = BeginOperatorLifecycleCommand();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // The profile's existence is checked before waiting on the per-profile gate, so an unknown
        // id fails without queuing behind other commands.
        _ = await _profiles.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");

        // Keep the same per-profile ordering as start: an initial save,
        // restart, update, schedule, or manual control request must finish
        // before this stop takes ownership of that profile's process.
        var commandGate = _profileCommands.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        await commandGate.WaitAsync(cancellationToken);
        try
        {
            return await StopOperationAsync(profileId, cancellationToken);
        }
        finally
        {
            // The gate is released in finally so that a failed or cancelled stop does not block
            // later commands for this profile.
            commandGate.Release();
        }
    }

    /// <summary>
    /// Runs the stop under the shared lifecycle lock, which is taken after the per-profile gate in
    /// StopAsync.
    /// </summary>
    private async Task<ServerStatus> StopOperationAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // The profile is read again inside the lock, so the stop uses the state current when
            // the lock was acquired.
            var profile = await _profiles.GetAsync(profileId, cancellationToken)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            return await StopSchemaV2OperationAsync(profile, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Kills leftover processes from the profile's installation, optionally limited to a window of
    /// start times.
    /// </summary>
    private async Task StopWindRoseRemaindersAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        DateTimeOffset? earliestProcessStartUtc = null,
        DateTimeOffset? latestProcessStartUtc = null)
    {
        // The full working directory path is the containment root for every candidate's executable
        // path.
        var workingDirectory = Path.GetFullPath(ProfileResolution.ResolveWorkingDirectory(profile, _paths));
        var candidates = new List<Process>();
        try
        {
            foreach (
                var processName in GetTrustedProcessNames(
                    profile,
                    includeHelpers: true))
            {
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    // Processes that are not kept as candidates are disposed in the inner finally,
                    // and kept ones in the outer finally.
                    var retained = false;
                    try
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }
                        // Only processes whose main module resolves inside the working directory
                        // are considered; others are skipped and disposed.
                        var processPath = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty);
                        if (!PathSafety.IsWithin(workingDirectory, processPath))
                        {
                            continue;
                        }

                        var processStartUtc = new DateTimeOffset(
                            process.StartTime.ToUniversalTime(),
                            TimeSpan.Zero);
                        // An early start beyond the tolerance throws during enumeration, before
                        // any process is killed, so a bound violation aborts the whole cleanup.
                        if (earliestProcessStartUtc is { } earliest &&
                            processStartUtc <
                                earliest - WindRoseProvisioningProcessStartTolerance)
                        {
                            throw new InvalidOperationException(
                                $"A reviewed {profile.Package!.DisplayName} process predates the bounded provisioning operation.");
                        }
                        // The upper bound has no tolerance, so any start after
                        // latestProcessStartUtc aborts the cleanup.
                        if (latestProcessStartUtc is { } latest &&
                            processStartUtc > latest)
                        {
                            throw new InvalidOperationException(
                                $"A reviewed {profile.Package!.DisplayName} process started after the bounded provisioning operation.");
                        }
                        candidates.Add(process);
                        retained = true;
                    }
                    catch (InvalidOperationException)
                    when (process.HasExited)
                    {
                        continue;
                    }
                    catch (Win32Exception exception)
                    {
                        throw new InvalidOperationException(
                            $"Peldedex could not safely inspect every {profile.Package!.DisplayName} process from the trusted installation.",
                            exception);
                    }
                    finally
                    {
                        if (!retained)
                        {
                            process.Dispose();
                        }
                    }
                }
            }

            // Start times are checked again before each kill, because a process can change between
            // enumeration and cleanup.
            foreach (var process in candidates)
            {
                try
                {
                    if (process.HasExited)
                    {
                        continue;
                    }

                    if (earliestProcessStartUtc is { } earliest &&
                        new DateTimeOffset(
                            process.StartTime.ToUniversalTime(),
                            TimeSpan.Zero) <
                            earliest - WindRoseProvisioningProcessStartTolerance)
                    {
                        throw new InvalidOperationException(
                            $"A reviewed {profile.Package!.DisplayName} process changed outside the bounded provisioning identity before cleanup.");
                    }
                    if (latestProcessStartUtc is { } latest &&
                        new DateTimeOffset(
                            process.StartTime.ToUniversalTime(),
                            TimeSpan.Zero) > latest)
                    {
                        throw new InvalidOperationException(
                            $"A reviewed {profile.Package!.DisplayName} process changed outside the bounded provisioning identity before cleanup.");
                    }

                    // Each tree is killed and then awaited for up to ten seconds or until the
                    // caller cancels; either limit surfaces as a cancellation exception.
                    process.Kill(entireProcessTree: true);
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken,
                        timeout.Token);
                    await process.WaitForExitAsync(linked.Token);
                }
                catch (Win32Exception exception)
                {
                    throw new InvalidOperationException(
                        $"Peldedex could not safely stop every {profile.Package!.DisplayName} process from the trusted installation.",
                        exception);
                }
            }
        }
        finally
        {
            // Every kept candidate is disposed, whether cleanup finished or threw partway.
            foreach (var process in candidates)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Runs the operation while stopped, with no validated profile update and keeping the shared
    /// lock.
    /// </summary>
    internal Task<T> ExecuteWhileStoppedAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken) =>
        ExecuteWhileStoppedCoreAsync(
            profileId,
            operation,
            allowValidatedProfileUpdate: false,
            cancellationToken,
            releaseSharedLock: false);

    /// <summary>
    /// Same as the plain variant, but passes releaseSharedLock true to the core method.
    /// </summary>
    internal Task<T> ExecuteServerOnlyWhileStoppedAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken) =>
        ExecuteWhileStoppedCoreAsync(
            profileId,
            operation,
            allowValidatedProfileUpdate: false,
            cancellationToken,
            releaseSharedLock: true);

    /// <summary>
    /// Import variant that allows a validated profile update and passes releaseSharedLock true.
    /// </summary>
    internal Task<T> ExecuteServerOnlyImportWhileStoppedAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken) =>
        ExecuteWhileStoppedCoreAsync(
            profileId,
            operation,
            allowValidatedProfileUpdate: true,
            cancellationToken,
            releaseSharedLock: true);

    /// <summary>
    /// releaseSharedLock is omitted here, so the core method's default applies.
    /// </summary>
    internal Task<T> ExecuteImportWhileStoppedAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken) =>
        ExecuteWhileStoppedCoreAsync(
            profileId,
            operation,
            allowValidatedProfileUpdate: true,
            cancellationToken);
}
