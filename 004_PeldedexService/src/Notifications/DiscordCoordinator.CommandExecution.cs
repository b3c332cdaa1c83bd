/*
 * Turns a parsed Discord command into a reply, paired with the id of the server profile the reply
 * concerns or null when it concerns no single server. Commands that need no server (unknown, wake,
 * help, manager and sleep status, schedule override, update and server reports) are answered
 * first. A bare mods command picks its server from the tile-ordered list. Every other command
 * resolves one profile for its package, checks that the package's registration supports the
 * feature, then dispatches to supervisor, backup or maintenance helpers. Schedule override changes
 * are recorded as Discord-origin activity items, and only selected exception types become replies.
 */
using System.Globalization;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Updates;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;
using Peldedex.Discord;
using Peldedex.Service.Hosting;
using Peldedex.Service.Mods;
using Peldedex.Service.Backups;
using Peldedex.Service.Packages;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Updates;
using Peldedex.Core.Activity;
using Peldedex.Service.Activity;
using Peldedex.Core.Power;
namespace Peldedex.Service.Notifications;

internal sealed partial class DiscordCoordinator
{
    private async Task<(Guid? ProfileId, string Reply)> ExecuteDiscordCommandAsync (CancellationToken token, DiscordCommand command, string managerPrefix, IReadOnlyList<DiscordGameCommandRegistration> registrations)
    {
        if (command.Kind == DiscordCommandKind.Unknown)
            return (null, DiscordCommandParser.UnknownCommandReply (command, managerPrefix));

        if (command.Kind == DiscordCommandKind.Wake)
            return (null, "This PC is already awake. While it sleeps, typing !wake here wakes it when wake through Peldedex Waker is set up.");

        if (command.Kind == DiscordCommandKind.Help)
            return (null, DiscordGameCommandRegistry.Help (command, managerPrefix, registrations));

        // An override command with no on/off value counts as a status query, so the bare override
        // command reports the current state instead of changing it.
        if (command.Kind == DiscordCommandKind.ManagerStatus || (command.Kind == DiscordCommandKind.ScheduleOverride && !command.OverrideEnabled.HasValue))
        {
            var status = await _hostPower.GetStatusAsync (token).ConfigureAwait (false);
            // Gives three outcomes: disabled, enabled with an expiry shown in UTC as
            // year-month-day and hour:minute, or enabled with no expiry.
            var overrideText = !status.Override.Enabled
                ? "disabled"
                : status.Override.ExpiresAtUtc is { } expiresAt
                    ? $"enabled until {expiresAt:yyyy-MM-dd HH:mm} UTC"
                    : "enabled with no expiry";
            return (null, "Manager status: Schedule Override is " + overrideText + ".");
        }

        if (command.Kind == DiscordCommandKind.ScheduleOverride)
        {
            // The null-forgiving access holds because the branch above already answered every
            // override command whose OverrideEnabled had no value.
            var enable = command.OverrideEnabled!.Value;
            // The activity item is opened before the change is attempted, so the success path and
            // both catch blocks below each complete it.
            var item = await _activityRecorder.BeginSystemAsync (
                PeldedexActivityOperation.ScheduleOverride,
                "Schedule Override",
                enable ? "Enabling the Peldedex host-sleep schedule override from Discord." : "Disabling the Peldedex host-sleep schedule override from Discord.",
                token,
                PeldedexActivityOrigin.Discord).ConfigureAwait (false);
            // The reply is built before the call because it doubles as the activity summary; a
            // duration of 1 gives "for 1 hour", 3 gives "for 3 hours", and no duration means no
            // automatic expiry.
            var reply = !enable
                ? "Schedule Override disabled."
                : command.OverrideDurationHours is { } hours
                    ? $"Schedule Override enabled for {hours} hour{(hours == 1 ? string.Empty : "s")}."
                    : "Schedule Override enabled with no automatic expiry.";
            try
            {
                await _hostPower.SetOverrideAsync (enable, "Authorized Discord command", command.OverrideDurationHours, token).ConfigureAwait (false);
                var meaning = !enable
                    ? "What it means: the normal sleep schedule in Availability applies again from now on."
                    : "What it means: the PC stays awake and its servers keep running through the scheduled sleep"
                        + (command.OverrideDurationHours is { } duration
                            ? " for the next " + ActivityDetailText.Count (duration, "hour", "hours") + ", then the normal schedule returns."
                            : " until the override is turned off.");
                await _activityRecorder.CompleteOperationAsync (
                    item,
                    reply,
                    PeldedexActivityStatus.Succeeded,
                    ActivityDetailText.Lines (new[]
                    {
                        "Asked by: " + ActivityDetailText.RequestedBy (PeldedexActivityOrigin.Discord),
                        meaning,
                        "Change it any time from Availability in Peldedex Desktop or Local Web, or with the Discord override command.",
                    })).ConfigureAwait (false);
                return (null, reply);
            }
            catch (InvalidOperationException exception)
            {
                // An InvalidOperationException is treated as a refusal to show the user: the item
                // is completed with the exception, and its message goes through
                // DiscordSafety.Present with a fallback text.
                await _activityRecorder.CompleteExceptionAsync (item, exception, null).ConfigureAwait (false);
                return (null, "Schedule Override was not changed: " + DiscordSafety.Present (exception.Message, "The request could not be completed."));
            }
            catch (Exception exception)
            {
                // Any other failure still completes the activity item so it is not left open, then
                // is rethrown unchanged to the caller.
                await _activityRecorder.CompleteExceptionAsync (item, exception, null).ConfigureAwait (false);
                throw;
            }
        }

        if (command.Kind == DiscordCommandKind.SleepStatus)
        {
            var status = await _hostPower.GetStatusAsync (token).ConfigureAwait (false);
            // The sleep time is formatted with the invariant culture in 12-hour form, for example
            // "11:30 PM", and the last decision detail falls back to a fixed sentence.
            return (null, $"Sleep status: {(status.Schedule.Enabled ? "enabled" : "disabled")}; scheduled for {status.Schedule.SleepLocalTime.ToString ("h:mm tt", CultureInfo.InvariantCulture)}; last decision: {status.Schedule.LastDecision}. {DiscordSafety.Present (status.Schedule.LastDecisionDetail, "No sleep decision has been recorded.")}");
        }

        if (command.Kind == DiscordCommandKind.UpdateStatus)
        {
            var profiles = await _profileStore.ListAsync (token).ConfigureAwait (false);
            // Lines are built concurrently, one per profile, and Task.WhenAll returns them in the
            // same order as the profile list.
            var lines = await Task.WhenAll (profiles.Select (profile => GamePackageLineAsync (profile, token))).ConfigureAwait (false);
            return (null, lines.Length == 0 ? "No installed game packages are configured." : string.Join ("\n", lines));
        }

        if (command.Kind == DiscordCommandKind.ServerReport)
        {
            var profiles = await _profileStore.ListAsync (token).ConfigureAwait (false);
            var lines = new List<string> (profiles.Count);
            // Unlike the update report, statuses are read one profile at a time, each giving the
            // persisted state and the desired state.
            foreach (var serverProfile in profiles)
            {
                var status = await _supervisor.GetPersistedStatusAsync (serverProfile.Id, token).ConfigureAwait (false);
                lines.Add ($"{serverProfile.DisplayName}: {Describe (status.State)}; desired {status.DesiredState}.");
            }
            return (null, lines.Count == 0 ? "No managed servers are configured." : string.Join ("\n", lines));
        }

        // A mods command without a package id names no game namespace, so the server comes from
        // the tile-ordered profiles; PickModsServer may supply its own reply, otherwise
        // NoModdedServerReply is used.
        if (command.Kind == DiscordCommandKind.Mods && command.PackageId == null)
        {
            var ordered = await _supervisor.ListProfilesInTileOrderAsync (token).ConfigureAwait (false);
            var modsServer = PickModsServer (ordered, registrations, out var pickReply);
            if (modsServer is null)
                return (null, pickReply ?? NoModdedServerReply);

            // When _serverMods is null the chosen server's id is still returned, with a reply
            // saying mods are unsupported.
            var modsReply = _serverMods is not null
                ? await ModsReplyAsync (command, modsServer, _serverMods, token).ConfigureAwait (false)
                : "The installed game package does not support mods.";
            return (modsServer.Id, modsReply);
        }

        // Every remaining command needs exactly one profile; a null profile means no unique match,
        // and the resolver's reply is preferred over the generic text.
        var (profile, resolveReply) = await ResolvePackageProfileAsync (command, registrations, token).ConfigureAwait (false);
        if (profile is null)
            return (null, resolveReply ?? "No uniquely configured server matches this game namespace.");

        // The registration is matched by package id ignoring case; without one nothing is run,
        // because the package's capabilities cannot be checked.
        var registration = registrations.FirstOrDefault (candidate => string.Equals (candidate.PackageId, profile.Package.PackageId, StringComparison.OrdinalIgnoreCase));
        if (registration is null)
            return (null, "The installed game package could not be verified for Discord commands.");

        // Capability refusals still return the profile id, so the reply is tied to that server
        // even though nothing ran.
        if (command.Kind == DiscordCommandKind.Backup && !registration.SupportsBackup)
            return (profile.Id, "The installed game package does not support backups.");

        if (command.Kind == DiscordCommandKind.Update && !registration.SupportsUpdate)
            return (profile.Id, "The installed game package does not support game updates.");

        // Unlike the bare mods path above, this one also requires the registration to report
        // SupportsMods.
        if (command.Kind == DiscordCommandKind.Mods)
        {
            var modsReply = registration.SupportsMods && _serverMods is not null
                ? await ModsReplyAsync (command, profile, _serverMods, token).ConfigureAwait (false)
                : "The installed game package does not support mods.";
            return (profile.Id, modsReply);
        }

        try
        {
            switch (command.Kind)
            {
                case DiscordCommandKind.Status:
                    return (profile.Id, await StatusTextAsync (profile.Id, token).ConfigureAwait (false));
                case DiscordCommandKind.Players:
                    return (profile.Id, await PlayerTextAsync (profile.Id, token).ConfigureAwait (false));
                case DiscordCommandKind.Start:
                    // Start, stop and restart hand ExecuteDiscordProfileActivityAsync a deferred
                    // call, so the helper decides when the supervisor action runs around its
                    // activity recording.
                    return await ExecuteDiscordProfileActivityAsync (profile, PeldedexActivityOperation.ServerStart, () => _supervisor.StartAsync (profile.Id, null, token), token).ConfigureAwait (false);
                case DiscordCommandKind.Stop:
                    return await ExecuteDiscordProfileActivityAsync (profile, PeldedexActivityOperation.ServerStop, () => _supervisor.StopAsync (profile.Id, token), token).ConfigureAwait (false);
                case DiscordCommandKind.Restart:
                    return await ExecuteDiscordProfileActivityAsync (profile, PeldedexActivityOperation.ServerRestart, () => _supervisor.RestartAsync (profile.Id, null, token), token).ConfigureAwait (false);
                case DiscordCommandKind.Backup:
                    return await ExecuteDiscordBackupAsync (profile, token).ConfigureAwait (false);
                case DiscordCommandKind.Update:
                    // The maintenance service is told the request came from Discord, and its
                    // result is turned into text by DescribeMaintenanceResult.
                    var result = await _gameMaintenance.UpdateAsync (profile.Id, token, PeldedexActivityOrigin.Discord).ConfigureAwait (false);
                    return (profile.Id, DescribeMaintenanceResult (result));
                default:
                    // Any other kind that reaches the switch gets the help text instead of an
                    // error.
                    return (profile.Id, DiscordGameCommandRegistry.Help (command, managerPrefix, registrations));
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or ArgumentException)
        {
            // Only these three exception types are caught here; the log keeps the command kind,
            // package and profile, while Discord receives a generic message without exception
            // details. Other exceptions propagate to the caller.
            _logger.LogWarning (exception, "Discord command {CommandKind} failed for package {PackageId}, profile {ProfileId}", command.Kind, profile.Package.PackageId, profile.Id);
            return (profile.Id, profile.DisplayName + ": the requested operation could not be completed. Check Peldedex locally for details.");
        }
    }
}
