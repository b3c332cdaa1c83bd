/*
 * Runs one Discord polling pass over all server profiles. It drops remembered state for profiles
 * that no longer exist, then reads each profile's telemetry and compares it with the previous
 * observation kept in _observedServers. From that comparison it builds the messages for the
 * profile, stores the new observation, and sends the messages through NotifyWebhookAsync. The
 * telemetry gathered along the way feeds an optional live status update at the end. A failure on
 * one profile is logged and the loop moves on; cancellation always propagates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator
{
    /// <summary>
    /// Observes every managed server and posts state, player, connection and heartbeat messages.
    /// </summary>
    private async Task ObserveManagedServersAsync(
        DiscordConfiguration configuration,
        DiscordSecrets secrets,
        CancellationToken token)
    {
        var profiles = await this._profileStore.ListAsync(token).ConfigureAwait(false);
        var activeIds = profiles.Select(static profile => profile.Id).ToHashSet();
        var observations = new List<(ServerProfile Profile, ServerTelemetryResult Telemetry)>(profiles.Count);
        // The keys are copied with ToArray first, because removing entries while enumerating Keys
        // directly would throw.
        foreach (var removedId in this._observedServers.Keys.Where(id => !activeIds.Contains(id)).ToArray())
        {
            _ = this._observedServers.Remove(removedId);
        }

        foreach (var profile in profiles)
        {
            // Checked before each profile so a cancelled pass stops between servers instead of
            // fetching further telemetry.
            token.ThrowIfCancellationRequested();
            try
            {
                var telemetry = await this._supervisor
                    .GetTelemetrySnapshotAsync(profile.Id, token)
                    .ConfigureAwait(false);
                // The observation is recorded as soon as telemetry arrives, so the live status
                // still includes this server if a later step for it fails.
                observations.Add((profile, telemetry));
                var connectionIdentifier = GetConnectionIdentifier(profile, telemetry);
                // Names only count when the roster is reliable and the server is running;
                // otherwise the set is empty. Comparison ignores case, so "Alice" and "alice" are
                // one player.
                var currentOnlinePlayerNames = telemetry.PlayerActivity.HasReliableRoster
                    && telemetry.State == ServerState.Running
                    ? telemetry.PlayerActivity.OnlinePlayerNames
                        .ToHashSet(StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // By default the announced names equal the current names and no disconnects are
                // pending; only the Icarus branch below carries these forward.
                var currentObservation = new ObservedDiscordServer(
                    telemetry.State,
                    currentOnlinePlayerNames,
                    telemetry.PlayerActivity.HasReliableRoster,
                    LastHeartbeatAtUtc: null,
                    AnnouncedOnlinePlayerNames: currentOnlinePlayerNames,
                    PendingDisconnects: new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase),
                    LastAnnouncedConnectionIdentifier: connectionIdentifier?.Value);

                // On the first sighting, the observation is stored as a baseline and nothing is
                // posted. A running server starts its heartbeat clock now.
                if (!this._observedServers.TryGetValue(profile.Id, out var previousObservation))
                {
                    this._observedServers[profile.Id] = currentObservation with
                    {
                        LastHeartbeatAtUtc = telemetry.State == ServerState.Running
                            ? this.Time.GetUtcNow()
                            : null,
                    };
                    continue;
                }

                // Builds state and player messages from the previous and current state, roster
                // reliability and names.
                IReadOnlyList<string> messages = CreateObservedMessages(
                    profile.DisplayName,
                    previousObservation.State,
                    telemetry.State,
                    previousObservation.PlayerEvidenceReliable,
                    currentObservation.PlayerEvidenceReliable,
                    previousObservation.OnlinePlayerNames,
                    currentOnlinePlayerNames,
                    telemetry.PlayerActivity.OnlineCount);

                var currentConnectionIdentifier = connectionIdentifier;
                var now = this.Time.GetUtcNow();
                IReadOnlySet<string> announcedOnlinePlayerNames = currentOnlinePlayerNames;
                IReadOnlyDictionary<string, DateTimeOffset> pendingDisconnects =
                    new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
                // For the "icarus" package, when both polls are running with reliable rosters, the
                // player messages are replaced by a coalesced result. That result keeps its own
                // announced names and pending disconnect times between polls. In every other case
                // the pending disconnects reset to empty.
                if (string.Equals(profile.Package.PackageId, "icarus", StringComparison.Ordinal)
                    && telemetry.State == ServerState.Running
                    && previousObservation.State == ServerState.Running
                    && telemetry.PlayerActivity.HasReliableRoster
                    && previousObservation.PlayerEvidenceReliable)
                {
                    var coalescedPlayers = CoalesceIcarusPlayerMessages(
                        previousObservation.AnnouncedOnlinePlayerNames,
                        previousObservation.PendingDisconnects,
                        currentOnlinePlayerNames,
                        telemetry.PlayerActivity.OnlineCount,
                        now);
                    messages = coalescedPlayers.Messages;
                    (announcedOnlinePlayerNames, pendingDisconnects) = (
                        coalescedPlayers.AnnouncedOnlinePlayerNames,
                        coalescedPlayers.PendingDisconnects);
                }

                var heartbeatAtUtc = previousObservation.LastHeartbeatAtUtc;
                var announcedConnectionIdentifier = previousObservation.LastAnnouncedConnectionIdentifier;
                // These branches are exclusive and checked in order. A server that just became
                // running gets only the startup text, which replaces any player messages built
                // above. A changed connection identifier in the same poll suppresses a due
                // heartbeat until the next pass.
                if (telemetry.State == ServerState.Running && previousObservation.State != ServerState.Running)
                {
                    var packageReadiness = await this._management
                        .GetAsync(profile.Id, token)
                        .ConfigureAwait(false);
                    var hardware = await this._hostPower.GetStatusAsync(token).ConfigureAwait(false);
                    messages = [
                        CreateServerStartedText(
                            profile,
                            telemetry,
                            packageReadiness.Package.GameVersion,
                            hardware),
                    ];
                    // Starting the server also restarts the heartbeat interval and marks the
                    // current connection identifier as already announced.
                    heartbeatAtUtc = now;
                    announcedConnectionIdentifier = currentConnectionIdentifier?.Value;
                }
                else if (telemetry.State == ServerState.Running
                    && currentConnectionIdentifier is not null
                    && !string.Equals(
                        announcedConnectionIdentifier,
                        currentConnectionIdentifier.Value,
                        StringComparison.Ordinal))
                {
                    // Appended after the player messages, and recorded as announced so it is
                    // posted once per change.
                    messages = [
                        .. messages,
                        CreateConnectionIdentifierText(
                            profile.DisplayName,
                            currentConnectionIdentifier),
                    ];
                    announcedConnectionIdentifier = currentConnectionIdentifier.Value;
                }
                else if (ShouldPostHeartbeatLine(
                    configuration,
                    secrets.Webhooks.Count > 0,
                    telemetry.State,
                    heartbeatAtUtc,
                    now))
                {
                    // Readiness and hardware are only queried once a heartbeat is due, so ordinary
                    // polls avoid these calls.
                    var packageReadiness = await this._management
                        .GetAsync(profile.Id, token)
                        .ConfigureAwait(false);
                    var hardware = await this._hostPower.GetStatusAsync(token).ConfigureAwait(false);
                    messages = [
                        .. messages,
                        CreateHeartbeatText(
                            profile,
                            telemetry,
                            packageReadiness.Package.GameVersion,
                            hardware),
                    ];
                    heartbeatAtUtc = now;
                }

                // A server that is not running keeps no heartbeat time or announced identifier.
                // For a running server, "?? now" guarantees a timestamp, so the next heartbeat is
                // measured from a real time.
                this._observedServers[profile.Id] = currentObservation with
                {
                    LastHeartbeatAtUtc = telemetry.State == ServerState.Running
                        ? heartbeatAtUtc ?? now
                        : null,
                    AnnouncedOnlinePlayerNames = announcedOnlinePlayerNames,
                    PendingDisconnects = pendingDisconnects,
                    LastAnnouncedConnectionIdentifier = telemetry.State == ServerState.Running
                        ? announcedConnectionIdentifier
                        : null,
                };

                // State is stored before sending. If a send fails, the pass does not retry these
                // messages, because the stored observation already reflects them.
                foreach (var message in messages)
                {
                    await this.NotifyWebhookAsync(
                        profile.Id,
                        message,
                        secrets,
                        token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Cancellation of the pass is rethrown rather than treated as one server's
                // failure.
                throw;
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or InvalidOperationException)
            {
                // Only these exception types are swallowed. If the failure happened before the
                // store above, the previous observation stays in place and is compared again on
                // the next pass.
                this._logger.LogDebug(
                    "Discord could not observe managed server {ProfileId} ({FailureType}).",
                    profile.Id,
                    exception.GetType().Name);
            }
        }

        // Live status runs after every profile has been tried, using whatever telemetry was
        // collected, even if some profiles failed.
        if (configuration.LiveStatusEnabled)
        {
            try
            {
                await this.PublishLiveStatusAsync(secrets, observations, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or InvalidOperationException
                    or UnauthorizedAccessException)
            {
                // This catch also accepts UnauthorizedAccessException, and it logs at warning
                // level, unlike the per-server debug log.
                this._logger.LogWarning(
                    "The Discord live status message was not updated ({FailureType}).",
                    exception.GetType().Name);
            }
        }
    }
}
