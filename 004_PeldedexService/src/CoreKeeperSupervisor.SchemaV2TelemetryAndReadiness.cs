/*
 * Builds telemetry and readiness snapshots for managed game servers. For schema-v2 profiles, it
 * resolves the signed adapter runtime, samples CPU, memory and thread counts, and evaluates
 * adapter probes against a per-profile boundary captured once for each run. It then folds the
 * results into player activity, readiness, world name and player cap, and records the result so a
 * paused operation can replay it. The other members work out readiness, world name and maximum
 * players for each trusted game from its own evidence. Several per-profile caches are shared
 * across calls: CPU samples, probe boundaries, stable world names and stable telemetry.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Produces one schema-v2 telemetry sample: the resolved runtime must be obtained first because
    /// the console-owner hold check, the probe engine, the world-name probe lookup and the
    /// player-cap setting all read its compiled manifest.
    /// </summary>
    private async Task<ServerTelemetryResult> GetSchemaV2TelemetryAsync(
        ServerProfile profile,
        ServerStatus status,
        CancellationToken cancellationToken)
    {
        // Throws if the profile is not schema version 2 or no resolver is present, so a non-v2
        // profile never reaches sampling.
        var resolved = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(resolved))
        {
            // A preserved hold can retain dynamic files from an unselected profile. Keep telemetry
            // consumer-inert until the intended game package selects that owner again.
            return CreateConsoleOwnerTelemetry(profile, status, resolved.CompiledPackageV2.Manifest.Players.WorldPresentation?.Label);
        }

        var sampledAt = DateTimeOffset.UtcNow;
        // CPU is a delta against the previous sample for this profile, so the first call for a run
        // yields a null CPU percent while memory and thread counts are already filled in.
        var (cpuPercent, workingSetBytes, threadCount) = SampleProcessMetrics(profile.Id, status, sampledAt);
        GameAdapterV2ProbeEvaluation? probeEvaluation = null;
        if (status.State == ServerState.Running)
        {
            // Probes run only while the state is Running; in any other state probeEvaluation stays
            // null and the readiness below falls to AdapterAttention or Stopped.
            var probeEngine = _packageV2ProbeEngine
                ?? throw new InvalidOperationException("The signed adapter probe engine is unavailable.");
            // The boundary is captured once per profile and reused on later calls, so evidence is
            // judged against the same post-adoption starting point instead of moving forward on
            // every poll.
            if (!_packageV2ProbeBoundaries.TryGetValue(profile.Id, out var probeBoundary))
            {
                // A native file-output record is read only when the manifest declares native file
                // output; its output identity becomes the single arrival identity passed to the
                // boundary, keyed by its relative path with ordinal comparison.
                var nativeOutputRecord = resolved.CompiledPackageV2?.Manifest.Process.NativeFileOutput is null
                    ? null
                    : await new NativeFileOutputRunStore(ciu, null).TryReadAsync(resolved, status, cancellationToken).ConfigureAwait(false);
                var arrivalIdentities = nativeOutputRecord is null
                    ? null
                    : new Dictionary<string, NativeProbeFileIdentity>(StringComparer.Ordinal)
                    {
                        [nativeOutputRecord.OutputRelativePath] = nativeOutputRecord.OutputIdentity
                    };

                // The process start time is passed so the captured boundary is tied to this run.
                probeBoundary = probeEngine.CapturePostAdoptionBoundary(
                    resolved,
                    cancellationToken,
                    status.ProcessStartedAtUtc,
                    arrivalIdentities);
                _packageV2ProbeBoundaries[profile.Id] = probeBoundary;
            }

            // Binding runs on every call, including the one that just captured the boundary, so a
            // cached boundary is checked again against the process start time reported now.
            probeBoundary.BindVerifiedProcessStart(status.ProcessStartedAtUtc);

            probeEvaluation = await probeEngine
                .EvaluateAsync(resolved, probeBoundary, cancellationToken)
                .ConfigureAwait(false);
        }

        // An authoritatively stopped server reports zero players with known-current set to true;
        // otherwise package-level activity from the probe wins, and only when it is absent is
        // activity built from the raw probe fields.
        var playerActivity = IsAuthoritativelyStopped(status)
            ? new PlayerActivitySnapshot(
                0,
                Array.Empty<string>(),
                Array.Empty<PlayerActivityEvent>(),
                true,
                "The server is stopped; no players are online.")
            : probeEvaluation?.PackagePlayerActivity ?? CreateSchemaV2ProbePlayerActivity(
                probeEvaluation,
                sampledAt);

        // Only a probe result of Ready maps to Ready; Failure and every other probe state map to
        // AdapterAttention but keep the probe's own message, and a missing evaluation gets a fixed
        // message.
        var (readiness, readinessMessage) = IsAuthoritativelyStopped(status)
            ? (ServerReadinessState.Stopped, "The server is not running.")
            : probeEvaluation is null
                ? (ServerReadinessState.AdapterAttention, "The signed adapter has not yet captured current-run readiness evidence.")
                : probeEvaluation.Readiness switch
                {
                    GameAdapterV2ProbeReadinessState.Ready =>
                        (ServerReadinessState.Ready, probeEvaluation.ReadinessMessage),
                    GameAdapterV2ProbeReadinessState.Failure =>
                        (ServerReadinessState.AdapterAttention, probeEvaluation.ReadinessMessage),
                    _ => (ServerReadinessState.AdapterAttention, probeEvaluation.ReadinessMessage),
                };

        // The probe's observed world name takes priority over the operator's world-name setting; a
        // non-blank result refreshes the per-profile stable name.
        string? worldName = probeEvaluation?.WorldName ?? profile.GameSettings.GetValueOrDefault("world-name");
        if (!string.IsNullOrWhiteSpace(worldName))
        {
            _stableWorldNames[profile.Id] = worldName;
        }
        else
        {
            // Checks whether the manifest's world-name probe exists and matches on observation
            // events, meaning the name is expected to come from the running game itself.
            var worldNameDeclared = resolved.CompiledPackageV2.Manifest.Probes.Any(
                probe => probe.Id == resolved.CompiledPackageV2.Manifest.Players.WorldNameProbeId &&
                    probe.MatchKind == GameAdapterProbeMatchKind.ObservationEvent);
            // Any other blank case (not running, or no observation probe declared) falls back to
            // the last stable name, which may also be null.
            if (status.State == ServerState.Running && worldNameDeclared)
            {
                // A fresh game is a new world.  Reject stale declared world names until
                // the current run publishes its own bounded observation.
                _stableWorldNames.TryRemove(profile.Id, out _);
            }
            else
            {
                worldName = _stableWorldNames.GetValueOrDefault(profile.Id);
            }
        }

        // Null unless the manifest names a player-cap setting and the profile holds a positive
        // plain integer for it.
        var maximumPlayers = ResolveSchemaV2MaximumPlayers(profile, resolved.CompiledPackageV2);

        // The connection identifier label is filled only when join metadata is non-blank and the
        // manifest declares an identifier kind, so a label never appears without a value to label.
        var result = new ServerTelemetryResult(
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
            probeEvaluation?.JoinMetadata,
            string.IsNullOrWhiteSpace(probeEvaluation?.JoinMetadata)
                ? null
                : resolved.CompiledPackageV2.Manifest.Players.ConnectionIdentifierKind is { } kind
                    ? GameAdapterConnectionIdentifiers.Label(kind)
                    : null,
            maximumPlayers,
            readiness,
            readinessMessage,
            resolved.CompiledPackageV2.Manifest.Players.WorldPresentation?.Label);

        // Recorded after the full result is built, so a later paused sample can return this exact
        // result instead of an empty one.
        _stableTelemetry.Record(status, result);
        return result;
    }

    /// <summary>
    /// Turns raw probe fields into a snapshot; with a null evaluation, every branch reports unknown
    /// players and the "not confirmed" message.
    /// </summary>
    internal static PlayerActivitySnapshot CreateSchemaV2ProbePlayerActivity(
        GameAdapterV2ProbeEvaluation? evaluation,
        DateTimeOffset sampledAt)
    {
        // Players count as known if a current count exists or join/leave events are available,
        // even when no named roster exists.
        var knowsCurrentPlayers =
            evaluation?.CurrentPlayers is not null || evaluation?.PlayerEventsAvailable == true;
        // Join events are listed before leave events, and all carry the sample time rather than
        // when they happened; for example joins [A] and leaves [B] give Joined A then Left B, both
        // stamped sampledAt.
        var events = evaluation?.PlayerEventsAvailable == true
            ? evaluation.PlayerJoins
                .Select(name => new PlayerActivityEvent("Joined", name, name, sampledAt))
                .Concat(evaluation.PlayerLeaves.Select(
                    name => new PlayerActivityEvent("Left", name, name, sampledAt)))
                .ToArray()
            : Array.Empty<PlayerActivityEvent>();

        // The message picks, in order: events available, then a count whose roster is flagged
        // unreliable, then any other current-player evidence, then the unconfirmed default.
        return new PlayerActivitySnapshot(
            evaluation?.CurrentPlayers,
            evaluation?.CurrentPlayerNames ?? ImmutableArray<string>.Empty,
            events,
            knowsCurrentPlayers,
            knowsCurrentPlayers
                ? evaluation?.PlayerEventsAvailable == true
                    ? "Signed adapter player probes are active."
                    : evaluation?.CurrentPlayerRosterIsReliable == false
                        ? "The server reported a player count; named roster and join/leave evidence are unavailable."
                        : "Signed adapter current-player evidence is active."
                : "Current player activity has not been confirmed by this signed adapter run.")
        {
            RosterIsReliable = evaluation?.CurrentPlayerRosterIsReliable,
        };
    }

    /// <summary>
    /// Used while a server operation blocks live sampling: it returns the last recorded telemetry
    /// if the stable store still offers it for this status and time, otherwise it builds a
    /// placeholder with null metrics.
    /// </summary>
    private ServerTelemetryResult CreateSchemaV2PausedTelemetry(
        ServerProfile profile,
        ServerStatus status,
        string? worldDisplayLabel)
    {
        var now = DateTimeOffset.UtcNow;
        if (_stableTelemetry.TryGet(status, now, out var previous))
        {
            return previous;
        }

        // A stopped server gets zero players, Stopped readiness and known-current true; any other
        // state gets unknown players and AdapterAttention, because nothing was sampled.
        var authoritativelyStopped = IsAuthoritativelyStopped(status);
        return new ServerTelemetryResult(
            profile.Id,
            status.State,
            now,
            null,
            null,
            status.GetUptime(now),
            new PlayerActivitySnapshot(
                authoritativelyStopped ? 0 : null,
                Array.Empty<string>(),
                Array.Empty<PlayerActivityEvent>(),
                authoritativelyStopped,
                authoritativelyStopped
                    ? "The server is stopped; no players are online."
                    : "Player sampling is temporarily paused while Peldedex completes a server operation."),
            status.ProcessId,
            null,
            profile.GameSettings.GetValueOrDefault("world-name"),
            null,
            null,
            null,
            authoritativelyStopped ? ServerReadinessState.Stopped : ServerReadinessState.AdapterAttention,
            authoritativelyStopped
                ? "The server is not running."
                : "The server operation is still in progress; player readiness is unconfirmed.",
            worldDisplayLabel);
    }

    /// <summary>
    /// Returns nulls and forgets the CPU baseline whenever the process is not Running or cannot be
    /// opened, so the next successful sample starts a new delta instead of spanning a gap.
    /// </summary>
    private (double? CpuPercent, long? WorkingSetBytes, int? ThreadCount) SampleProcessMetrics(
        Guid profileId,
        ServerStatus status,
        DateTimeOffset sampledAt)
    {
        if (status.State != ServerState.Running || !TryOpenOwnedProcess(status, out var process, out var shouldDispose))
        {
            _cpuSamples.Remove(profileId);
            return (null, null, null);
        }

        try
        {
            // Refresh drops cached process values so processor time, working set and thread count
            // reflect this sample.
            process.Refresh();
            var totalProcessorTime = process.TotalProcessorTime;
            double? cpuPercent = null;
            // CPU percent is processor time over wall time divided by core count; for example 2000
            // ms of CPU over 1000 ms of wall time on 4 cores gives 2000 / 1000 / 4 * 100 = 50.
            if (_cpuSamples.TryGetValue(profileId, out var previous))
            {
                var wallTime = sampledAt - previous.SampledAtUtc;
                var cpuTime = totalProcessorTime - previous.TotalProcessorTime;
                // A zero or negative wall interval, or processor time going backwards, skips the
                // percentage instead of dividing by zero or reporting a negative load.
                if (wallTime > TimeSpan.Zero && cpuTime >= TimeSpan.Zero)
                {
                    // Clamped to 0–100 so timing jitter between the two readings cannot report
                    // more than full machine load.
                    cpuPercent = Math.Clamp(
                        cpuTime.TotalMilliseconds / wallTime.TotalMilliseconds / Math.Max(1, Environment.ProcessorCount) * 100d,
                        0d,
                        100d);
                }
            }

            // The baseline is replaced after every successful read, so each percentage covers only
            // the interval since the previous call.
            _cpuSamples[profileId] = new CpuSample(sampledAt, totalProcessorTime);
            return (cpuPercent, process.WorkingSet64, process.Threads.Count);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // A process that exited or denied access mid-read clears the baseline, matching the
            // not-running path.
            _cpuSamples.Remove(profileId);
            return (null, null, null);
        }
        finally
        {
            // Only handles opened here are disposed; a handle that TryOpenOwnedProcess reports as
            // not owned by this call stays open.
            if (shouldDispose)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Guards that the caller passed a schema-v2 profile and that the cjj resolver is set before
    /// delegating resolution to it.
    /// </summary>
    private async Task<ResolvedGameAdapterRuntimeProfile> ResolveSchemaV2RuntimeAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        if (profile.SchemaVersion != 2)
        {
            throw new InvalidOperationException("A schema-v2 runtime profile was required.");
        }

        var resolver = cjj
            ?? throw new InvalidOperationException("The signed adapter runtime resolver is unavailable.");
        return await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    private static int? ResolveSchemaV2MaximumPlayers(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package)
    {
        var settingId = package.Manifest.Players.MaximumPlayersSettingId;
        // NumberStyles.None accepts digits only, so "16" gives 16, while " 16", "+16", "-3" and
        // "0" all give null.
        return settingId is not null &&
            int.TryParse(
                profile.GameSettings.GetValueOrDefault(settingId),
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed) &&
            parsed > 0
                ? parsed
                : null;
    }

    /// <summary>
    /// Reads the world name from each supported game's own source; a non-blank answer refreshes the
    /// stable cache, and a blank or unsupported one falls back to the last stable name for the
    /// profile.
    /// </summary>
    private async Task<string?> ResolveWorldNameAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        var resolvedWorldName = TrustedServerProfile.IsCoreKeeper(profile)
            ? TrustedCoreKeeperProfile.ValidateAndRead(profile).WorldName
            : TrustedServerProfile.IsValheim(profile)
                ? profile.GameSettings.GetValueOrDefault("world-name")
            : TrustedServerProfile.IsIcarus(profile)
                ? await ReadIcarusCurrentProspectNameAsync(cancellationToken).ConfigureAwait(false)
                : TrustedServerProfile.IsWindRose(profile)
                    ? (await (cjf ?? new WindRoseWorldDocumentCoordinator(
                            ciu,
                            null,
                            null,
                            null))
                        .TryReadSelectedAsync(cancellationToken)
                        .ConfigureAwait(false))?.WorldName
                    : null;
        if (!string.IsNullOrWhiteSpace(resolvedWorldName))
        {
            _stableWorldNames[profile.Id] = resolvedWorldName;
            return resolvedWorldName;
        }

        return _stableWorldNames.GetValueOrDefault(profile.Id);
    }

    /// <summary>
    /// Upgrades only AdapterAttention to Ready, and only when the prior telemetry was Ready;
    /// Stopped or an already Ready current value is returned unchanged.
    /// </summary>
    internal static (ServerReadinessState Readiness, string Message) PreserveWindRoseReadyForExactRun(
        (ServerReadinessState Readiness, string Message) current,
        ServerTelemetryResult priorTelemetry)
    {
        if (current.Readiness != ServerReadinessState.AdapterAttention ||
            priorTelemetry.Readiness != ServerReadinessState.Ready)
        {
            return current;
        }

        return (
            ServerReadinessState.Ready,
            "WindRose readiness was confirmed earlier for this exact managed process run; the original host-ready marker has moved beyond the bounded live log tail.");
    }

    /// <summary>
    /// True only when a log cursor exists for the profile, the log still passes the current-run
    /// boundary check, and more than 524288 bytes have been written past the cursor offset; missing
    /// cursors and file errors give false.
    /// </summary>
    private bool HasWindRoseReadyEvidenceMovedBeyondBoundedTail(Guid profileId)
    {
        if (!_windRoseLogCursors.TryGetValue(profileId, out var cursor))
        {
            return false;
        }

        // Resolves the WindRose server log path under ciu's root.
        var path = ciu.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved/Logs/R5.log");
        try
        {
            // Shared read, write and delete access lets the file be inspected while the server
            // keeps writing or rotating it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return HasCurrentRunLogBoundary(stream, cursor) && stream.Length - cursor.Offset > 524288L;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Evaluates readiness from game-specific evidence. The order matters: stopped and
    /// not-yet-running states return before any game check, and Valheim's PID-verified join code is
    /// only a fallback after its published session check fails.
    /// </summary>
    private (ServerReadinessState Readiness, string Message) ResolveReadiness(
        ServerProfile profile,
        ServerStatus status)
    {
        if (status.State is ServerState.Stopped or ServerState.Crashed)
        {
            return (ServerReadinessState.Stopped, "The server is not running.");
        }

        // Any state other than Running, Stopped or Crashed is treated as still starting.
        if (status.State != ServerState.Running)
        {
            return (ServerReadinessState.AdapterAttention, "The managed process is starting; player readiness has not been confirmed yet.");
        }

        if (TrustedServerProfile.IsCoreKeeper(profile))
        {
            // Readiness requires strict signed PlayerPrefs identity and a listener owned by this process.
            var raiseRequestedGameId = TryReadGameId(profile, status.ProcessStartedAtUtc);
            // The status Game ID must match both the PlayerPrefs read and the ready-session read
            // for this process start; a null or mismatch on either side leaves AdapterAttention.
            if (raiseRequestedGameId is not null &&
                string.Equals(status.GameId, raiseRequestedGameId, StringComparison.Ordinal) &&
                TryReadCoreKeeperReadySessionGameId(profile, status.ProcessStartedAtUtc, out var readySessionGameId) &&
                string.Equals(status.GameId, readySessionGameId, StringComparison.Ordinal))
            {
                return (ServerReadinessState.Ready, "Core Keeper published its current-run session endpoint and matching Game ID and is ready for players.");
            }

            return (
                ServerReadinessState.AdapterAttention,
                "Core Keeper is running, but its current-run session endpoint and matching Game ID have not both been confirmed yet.");
        }

        if (TrustedServerProfile.IsWindRose(profile))
        {
            // A missing or unparsable setting counts as not selected, and then required port 0 is
            // passed instead of a direct-connection port.
            var directSelectedAndValid = bool.TryParse(
                profile.GameSettings.GetValueOrDefault("use-direct-connection"),
                out var directSelected) && directSelected;
            var required = directSelectedAndValid
                ? profile.Network.GetRequiredPort("direct-connection")
                : 0;

            // The ready-session check receives whether a direct listener is required, and the
            // message wording follows the same flag.
            return TryReadWindRoseReadySession(profile.Id, status.ProcessStartedAtUtc, directSelectedAndValid, required)
                ? (
                    ServerReadinessState.Ready,
                    directSelected
                        ? "WindRose published its current-run host-ready marker after its configured direct listener and is ready for players."
                        : "WindRose published its current-run host-ready marker and is ready for players.")
                : (
                    ServerReadinessState.AdapterAttention,
                    directSelected
                        ? "WindRose is running, but its current-run configured direct listener and host-ready marker have not both been confirmed yet."
                        : "WindRose is running, but its current-run host-ready marker has not been confirmed yet.");
        }

        if (TrustedServerProfile.IsValheim(profile) &&
            TryReadValheimReadySession(profile.Id, status.ProcessStartedAtUtc, out var readyJoinCode) &&
            string.Equals(status.GameId, readyJoinCode, StringComparison.Ordinal))
        {
            return (ServerReadinessState.Ready, "Valheim published its current-run session join code and is ready for players.");
        }

        // The pinned Linux build emits no distinct post-log readiness marker. This endures
        // only as the PID/start-verified join code, never as a running-process inference.
        if (TrustedServerProfile.IsValheim(profile) && HasCurrentValheimJoinCode(status, out _))
        {
            return (
                ServerReadinessState.Ready,
                "Valheim retained its verified current-process session join code across the Service handoff and is ready for players.");
        }

        // Icarus identity creation may fail; the null identity then flows into
        // ResolveIcarusReadiness and produces the unconfirmed message.
        if (TrustedServerProfile.IsIcarus(profile))
        {
            IcarusProcessRunIdentity.TryCreate(profile, status, ciu, out var currentIdentity);
            return ResolveIcarusReadiness(
                profile.Id,
                currentIdentity,
                _icarusRegistrationSnapshotCache.Get(profile.Id));
        }

        // Reached by Valheim when neither join-code check succeeded, and by any game without a
        // dedicated branch.
        return TrustedServerProfile.IsValheim(profile)
            ? (ServerReadinessState.AdapterAttention, "Valheim is running, but its current-run session join code has not been published yet.")
            : (
                ServerReadinessState.AdapterAttention,
                $"{profile.Package.DisplayName} is running; Peldedex has no current-run game-specific readiness evidence yet.");
    }

    /// <summary>
    /// Accepts the stored Game ID as a join code only for a Running status with a positive PID, a
    /// start time, a fully qualified executable path and exactly six ASCII digits; "123456" passes,
    /// "12345a" or "1234567" fail, and on failure joinCode is empty.
    /// </summary>
    internal static bool HasCurrentValheimJoinCode(ServerStatus status, out string joinCode)
    {
        ArgumentNullException.ThrowIfNull(status);
        joinCode = string.Empty;
        var gameId = status.GameId;
        if (status.State == ServerState.Running &&
            status.ProcessId is > 0 &&
            status.ProcessStartedAtUtc is not null &&
            !string.IsNullOrWhiteSpace(status.ExecutablePath) &&
            Path.IsPathFullyQualified(status.ExecutablePath) &&
            gameId is { Length: 6 } &&
            !gameId.Any(character => character is < '0' or > '9'))
        {
            joinCode = gameId;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Readiness needs every identity link to hold first: a non-empty profile id, a current
    /// identity, a registration snapshot for the same profile, and a matching run identity; only
    /// then is registration health consulted.
    /// </summary>
    internal static (ServerReadinessState Readiness, string Message) ResolveIcarusReadiness(
        Guid profileId,
        IcarusProcessRunIdentity? currentIdentity,
        IcarusSteamRegistrationWatchdogState? registration)
    {
        if (profileId == Guid.Empty ||
            currentIdentity is null ||
            registration is null ||
            registration.ProfileId != profileId ||
            !currentIdentity.Matches(registration.GetCurrentIdentity()))
        {
            return (
                ServerReadinessState.AdapterAttention,
                "Steam registration unconfirmed. Peldedex has not observed an exact successful Steam-registration marker correlated to this managed Icarus process run; a localhost A2S response alone is not registration proof.");
        }

        // Registered, LocalQueryResponding and GameListenerReady all count as Ready, each with a
        // message saying how strong the evidence is.
        if (registration.Health == IcarusSteamRegistrationHealth.Registered)
        {
            return (
                ServerReadinessState.Ready,
                "Icarus reported an exact successful Steam server registration marker correlated to this managed process run; the server is ready for players.");
        }

        if (registration.Health == IcarusSteamRegistrationHealth.LocalQueryResponding)
        {
            return (
                ServerReadinessState.Ready,
                "This exact managed Icarus run responds to Peldedex's localhost Steam query and is ready for direct player connections; public Steam server-list registration remains unconfirmed.");
        }

        if (registration.Health == IcarusSteamRegistrationHealth.GameListenerReady)
        {
            return (
                ServerReadinessState.Ready,
                "Icarus initialized Steam's game-server API and its managed game listener. The server is ready for direct player connections; public Steam server-list registration remains unconfirmed.");
        }

        // Any other health stays AdapterAttention, using the watchdog's detail if it has one.
        return (
            ServerReadinessState.AdapterAttention,
            string.IsNullOrWhiteSpace(registration.Detail)
                ? "Steam registration unconfirmed. Peldedex has not observed an exact successful Steam-registration marker correlated to this managed Icarus process run; a localhost A2S response alone is not registration proof."
                : registration.Detail);
    }

    /// <summary>
    /// Only Core Keeper and Icarus return a cap, read from their validated trusted profiles; every
    /// other game returns null.
    /// </summary>
    private async Task<int?> ResolveMaximumPlayersAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        if (TrustedServerProfile.IsCoreKeeper(profile))
        {
            return TrustedCoreKeeperProfile.ValidateAndRead(profile).MaximumPlayers;
        }

        if (TrustedServerProfile.IsValheim(profile))
        {
            // Valheim's -public flag is existence-only. The pinned launcher forces its
            // listener to 32 and launch-identity strict-schema capture has already
            // rejected an extra operator-supplied cap, so this runtime never bakes it.
            return null;
        }

        if (TrustedServerProfile.IsIcarus(profile))
        {
            return TrustedIcarusProfile.ValidateAndRead(profile).MaximumPlayers;
        }

        if (TrustedServerProfile.IsWindRose(profile))
        {
            // Exact pinned package, acquired commit, executable/data digests, and
            // signed capability manifest are revalidated before the adapter runs.
            // The writer's VERSION 2 permits only count 1..10; it does not publish
            // a per-value marker, and Peldedex deliberately does not infer one.
            return null;
        }

        return null;
    }

    /// <summary>
    /// Returns the Prospect's server name only when the file names exactly the trusted Icarus
    /// server name; a blank prospect id, a missing file or any read or parse error gives null, so
    /// the caller keeps its cached name.
    /// </summary>
    private async Task<string?> ReadIcarusCurrentProspectNameAsync(CancellationToken cancellationToken)
    {
        // The prospect id is trimmed before the blank check, so whitespace-only ids are treated as
        // absent.
        var prospectId = (await _icarusPackageInspector!.TryReadPreferredProspectIdAsync(cancellationToken)
            .ConfigureAwait(false))?.Trim();
        if (string.IsNullOrWhiteSpace(prospectId))
        {
            return null;
        }

        // The file path is built from the trusted server name and the prospect id with a .json
        // suffix.
        var path = ciu.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Icarus/R5/Saved/DedicatedServer/Prospects", TrustedIcarusProfile.ServerName, prospectId + ".json");
        try
        {
            // The native Icarus lifecycle wrote this Prospect under KLD-061's strict ownership contract.
            // A failed refresh preserves the last exact name for telemetry rather than recreating it.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete | FileShare.ReadWrite);
            var payload = await JsonSerializer.DeserializeAsync<Dictionary<string, JsonElement>>(
                    stream,
                    ManagedJson.ReadSerializerOptions(),
                    cancellationToken)
                .ConfigureAwait(false);
            // A missing ServerName key yields a default JsonElement, whose GetString throws
            // InvalidOperationException, which the filter below turns into null.
            var candidate = ContentPolicy.RequireSafeScalar(payload?.GetValueOrDefault("ServerName").GetString(), "Icarus current Prospect name");
            // Ordinal comparison means a name differing only in case is rejected.
            return string.Equals(candidate, TrustedIcarusProfile.ServerName, StringComparison.Ordinal)
                ? candidate
                : null;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or InvalidOperationException or JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
