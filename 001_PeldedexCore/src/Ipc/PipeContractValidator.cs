/*
 * Checks messages of a versioned request/response protocol, plus two result shapes, throwing
 * InvalidDataException when a rule is broken and returning normally otherwise. A request passes a
 * shared envelope check and must name a defined, non-Unknown operation. An if/else chain then
 * applies that operation's payload rules, and operations the chain never names must carry no
 * payload. The ExecuteCompatible wrapper re-enters request validation for the request it carries.
 * Many branches delegate to validators elsewhere, turning their ArgumentException into
 * InvalidDataException where a try surrounds them. The snapshot overload fans out to the overloads
 * for its parts. Nothing is stored between calls.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Discord;
using Peldedex.Core.Edition;
using Peldedex.Core.Feedback;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Mods;
using Peldedex.Core.Notifications;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Updates;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Has no fields; every method reads only its arguments and the static helpers it calls, and a
/// rejection always surfaces as an exception rather than a return value.
/// </summary>
public static class PipeContractValidator
{
    /// <summary>
    /// Accepts a request by returning and rejects it by throwing, and the first failing rule
    /// decides the exception. The exceptions are InvalidDataException from this class,
    /// ArgumentNullException for a null request, and whatever the delegated validators throw
    /// outside the try blocks here.
    /// </summary>
    public static void Validate(PipeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The envelope is checked before the operation, so a request with an unsupported schema
        // version is refused without its operation value being interpreted.
        ValidateEnvelope(request.SchemaVersion, request.RequestId);
        // Enum.IsDefined catches numeric values that name no member, such as an out-of-range
        // integer deserialized into the enum; Unknown is a named member, so it needs its own test.
        if (request.Operation == PipeOperation.Unknown ||
            !Enum.IsDefined(request.Operation))
        {
            throw new InvalidDataException("The pipe request operation is invalid.");
        }

        // ExecuteCompatible wraps another operation together with details about the client; only
        // those details are checked in this branch, and the wrapped operation is checked by the
        // recursive call below.
        if (request.Operation == PipeOperation.ExecuteCompatible)
        {
            ExecuteCompatiblePayload compatible =
                request.GetRequiredPayload<ExecuteCompatiblePayload>();
            ValidateBoundedVersion(compatible.ClientVersion, "client version");
            // The client's portable root must be an absolute path of at most 1024 characters that
            // Path.GetFullPath can normalize; see ValidatePortableRoot.
            ValidatePortableRoot(compatible.ClientPortableRootPath, "client portable root");
            // Zero and negative revisions are both refused; any positive value passes, since no
            // upper bound is applied.
            if (compatible.ClientContractRevision <= 0)
            {
                throw new InvalidDataException(
                    "The client contract revision must be positive.");
            }
            // Because ExecuteCompatible is itself prohibited as an inner operation, wrapping is at
            // most one level deep and the recursion below runs at most once. The shutdown and
            // protocol-compatibility operations pass validation only when sent directly.
            if (compatible.InnerOperation is PipeOperation.Unknown or
                    PipeOperation.ShutdownService or
                    PipeOperation.GetProtocolCompatibility or
                    PipeOperation.ExecuteCompatible or
                    PipeOperation.ShutdownServiceForReplacement ||
                !Enum.IsDefined(compatible.InnerOperation))
            {
                throw new InvalidDataException(
                    "The compatible request contains a prohibited inner operation.");
            }
            // The built request reuses the outer schema version and request ID, so the inner
            // operation passes the same envelope check and then goes through the same
            // per-operation chain as if it had been sent directly.
            Validate(new PipeRequest
            {
                SchemaVersion = request.SchemaVersion,
                RequestId = request.RequestId,
                Operation = compatible.InnerOperation,
                Payload = compatible.InnerPayload
            });
            // Returning here matters: ExecuteCompatible is not named in the chain below, so
            // falling through would reach the final branch and reject the wrapper's non-null
            // payload.
            return;
        }
        // Replacement shutdown carries the requesting side's identity and the identity it expects
        // the running service to have; each field is checked for shape only and is not compared
        // with anything outside the payload.
        if (request.Operation == PipeOperation.ShutdownServiceForReplacement)
        {
            ShutdownServiceForReplacementPayload replacement =
                request.GetRequiredPayload<ShutdownServiceForReplacementPayload>();
            ValidateBoundedVersion(
                replacement.RequestingDesktopVersion,
                "requesting Desktop version");
            ValidateBoundedVersion(
                replacement.ExpectedServiceVersion,
                "expected Service version");
            ValidatePortableRoot(
                replacement.RequestingPortableRootPath,
                "requesting portable root");
            ValidatePortableRoot(
                replacement.ExpectedServicePortableRootPath,
                "expected Service portable root");
            // Guid.Empty stands for a missing instance identity, and the revision must be at least
            // 1, as with the client revision above.
            if (replacement.ExpectedServiceContractRevision <= 0 ||
                replacement.ExpectedServiceInstanceId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "Service replacement requires a positive contract revision and non-empty instance identity.");
            }
            // Equality is decided by PathSafety.PathsEqual rather than by plain string comparison,
            // and a request whose two roots that helper treats as equal is refused.
            if (Peldedex.Core.IO.PathSafety.PathsEqual(
                    replacement.RequestingPortableRootPath,
                    replacement.ExpectedServicePortableRootPath))
            {
                throw new InvalidDataException(
                    "Service replacement is only valid between distinct portable roots.");
            }
            // Like the wrapper branch, this one returns early because
            // ShutdownServiceForReplacement is absent from the chain below, whose final branch
            // would refuse its payload.
            return;
        }

        // Every operation in this group takes a ServerIdPayload whose only rule is a non-empty
        // profile ID; another operation with the same payload and rule needs only its name added
        // to this pattern.
        if (request.Operation is PipeOperation.GetServerProfile or
                PipeOperation.GetServerStatus or
                PipeOperation.GetServerLog or
                PipeOperation.StopServer or
                PipeOperation.GetServerBackups or
                PipeOperation.CreateServerBackup or
                PipeOperation.TestServerConnection or
                PipeOperation.GetServerTelemetry or
                PipeOperation.GetServerManagementDetails or
                PipeOperation.GetServerFirewallStatus or
                PipeOperation.RemoveServerFirewallRules or
                PipeOperation.GetServerManagementSummary or
                PipeOperation.UpdateServerAdapterPackage or
                PipeOperation.GetWorldRollback or
                PipeOperation.BackupBlockedServer)
        {
            ServerIdPayload profile =
                request.GetRequiredPayload<ServerIdPayload>();
            if (profile.ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The request profile ID must not be empty.");
            }
        }
        else if (request.Operation == PipeOperation.ApplyServerFirewallRules)
        {
            // AllowPublicFirewallProfile is tested only for null, so the caller must state consent
            // either way; both false and true pass.
            ApplyServerFirewallRulesPayload applyRules =
                request.GetRequiredPayload<ApplyServerFirewallRulesPayload>();
            if (applyRules.ProfileId == Guid.Empty ||
                applyRules.AllowPublicFirewallProfile is null)
            {
                throw new InvalidDataException(
                    "Applying Windows Firewall rules requires a profile ID and explicit Public-profile consent state.");
            }
        }
        else if (request.Operation == PipeOperation.ExportWorlds)
        {
            ExportWorldsPayload exportWorlds =
                request.GetRequiredPayload<ExportWorldsPayload>();
            if (exportWorlds.ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The world-export profile ID must not be empty.");
            }
        }
        else if (request.Operation == PipeOperation.StartServer)
        {
            StartServerPayload start =
                request.GetRequiredPayload<StartServerPayload>();
            if (start.ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The request profile ID must not be empty.");
            }
            // The field still exists on StartServerPayload, but any non-null value, even an empty
            // string, is refused.
            if (start.TransientPassword is not null)
            {
                throw new InvalidDataException(
                    "The retired transient-password field must be null. Peldedex uses the saved local package setting.");
            }
        }
        else if (request.Operation == PipeOperation.RestartServer)
        {
            RestartServerPayload restart =
                request.GetRequiredPayload<RestartServerPayload>();
            // RestartServer gets the same two rules as StartServer above, through the shared
            // helper instead of inline checks.
            ValidateTransientPassword(
                restart.ProfileId,
                restart.TransientPassword);
        }
        else if (request.Operation == PipeOperation.WebServerAction)
        {
            WebServerActionPayload action =
                request.GetRequiredPayload<WebServerActionPayload>();
            // Enum.IsDefined refuses numeric Action values that name no member.
            if (action.ProfileId == Guid.Empty ||
                !Enum.IsDefined(action.Action))
            {
                throw new InvalidDataException(
                    "The Web server action request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.SaveWorldRollbackSettings)
        {
            WorldRollbackSettingsPayload settings =
                request.GetRequiredPayload<WorldRollbackSettingsPayload>();
            if (settings.ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The request profile ID must not be empty.");
            }
        }
        else if (request.Operation == PipeOperation.GetGamePackageArtwork)
        {
            IReadOnlyList<string>? requestedPackages =
                request.GetRequiredPayload<GamePackageArtworkPayload>().PackageIds;
            // Each ID must be 1 to 64 characters of lowercase ASCII letters, digits and hyphens,
            // and the list must hold 1 to 256 IDs with no ordinal duplicates. For example
            // ["alpha", "beta-2"] passes, ["alpha", "alpha"] fails the Distinct count (1 against
            // 2), and ["Alpha"] fails on the uppercase letter.
            if (requestedPackages is null ||
                requestedPackages.Count is < 1 or > 256 ||
                requestedPackages.Any(id => string.IsNullOrEmpty(id) ||
                    id.Length > 64 ||
                    id.Any(character => character is not ((>= 'a' and <= 'z') or
                        (>= '0' and <= '9') or '-'))) ||
                requestedPackages.Distinct(StringComparer.Ordinal).Count() !=
                    requestedPackages.Count)
            {
                throw new InvalidDataException(
                    "The game-picture request needs 1 to 256 distinct package IDs.");
            }
        }
        else if (request.Operation == PipeOperation.SetFullDebugLogs)
        {
            // This branch, like the others that only call GetRequiredPayload, adds no rule beyond
            // what that call enforces, and the payload it returns is discarded.
            request.GetRequiredPayload<SetFullDebugLogsPayload>();
        }
        else if (request.Operation == PipeOperation.SetDesktopGadgets)
        {
            SetDesktopGadgetsPayload gadgets =
                request.GetRequiredPayload<SetDesktopGadgetsPayload>();
            // A null path means no gadget is being trusted, and it passes whether or not gadgets
            // are enabled.
            string? path = gadgets.TrustDeskGadgetsPath;
            // A non-null path must be 1 to 1024 characters with no control characters. It is also
            // refused when Enabled is false, so a path can be trusted only in a request that keeps
            // the feature on.
            if (path is not null && (path.Length > 1024 ||
                path.Length == 0 || path.Any(char.IsControl) || !gadgets.Enabled))
            {
                throw new InvalidDataException(
                    "Trusting a DeskGadgets needs its full path while Desktop Gadgets is on.");
            }
        }
        else if (request.Operation == PipeOperation.SetUsageStatistics)
        {
            request.GetRequiredPayload<SetUsageStatisticsPayload>();
        }
        else if (request.Operation == PipeOperation.SendLogToDevelopers)
        {
            string? description = request.GetRequiredPayload<SendLogToDevelopersPayload>().Description;
            // An empty description passes; only null and lengths above 16384 characters are
            // refused.
            if (description is null || description.Length > 16384)
            {
                throw new InvalidDataException(
                    "The description of what went wrong is missing or too long.");
            }
        }
        else if (request.Operation == PipeOperation.SetUiLanguage)
        {
            string lang = request.GetRequiredPayload<SetUiLanguagePayload>().Language;
            // String inequality is ordinal, so only these exact lowercase codes pass; "EN",
            // "en-US" and null are all refused.
            if (lang != "en" && lang != "es")
            {
                throw new InvalidDataException("Unsupported language.");
            }
        }
        else if (request.Operation == PipeOperation.SetWebAccessPassword)
        {
            // WebAccessPassword.Validate returns null to accept and a message to reject, and that
            // message becomes the exception text unchanged.
            string? reason = Peldedex.Core.Networking.WebAccessPassword.Validate(
                request.GetRequiredPayload<SetWebAccessPasswordPayload>().Password);
            if (reason is not null)
            {
                throw new InvalidDataException(reason);
            }
        }
        else if (request.Operation == PipeOperation.RollBackWorld)
        {
            RollBackWorldPayload rollBack =
                request.GetRequiredPayload<RollBackWorldPayload>();
            // The accepted point ID format is whatever WorldRollbackPointStore.IsPointId
            // recognizes; nothing else about the ID is checked here.
            if (rollBack.ProfileId == Guid.Empty ||
                !WorldRollbackPointStore.IsPointId(rollBack.PointId))
            {
                throw new InvalidDataException(
                    "The world rollback request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.RestoreServerBackup)
        {
            RestoreServerBackupPayload restore =
                request.GetRequiredPayload<RestoreServerBackupPayload>();
            if (restore.ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The request profile ID must not be empty.");
            }
            // Path.GetFileName strips any directory part, so comparing its result with the input
            // rejects IDs that contain a separator. For example "sub/a.zip" yields "a.zip", which
            // differs, so it is refused, while "a.zip" passes. The ID must also be non-blank, at
            // most 128 characters and free of control characters.
            if (string.IsNullOrWhiteSpace(restore.BackupId) ||
                restore.BackupId.Length > 128 ||
                !string.Equals(Path.GetFileName(restore.BackupId),
                    restore.BackupId, StringComparison.Ordinal) ||
                restore.BackupId.Any(char.IsControl))
            {
                throw new InvalidDataException(
                    "The backup ID must be a bounded direct-child file name.");
            }
            // The world the player chose to recover may be absent, but if
            // present it must be a 32-character hexadecimal identifier.
            if (restore.SelectedWorldId is { } selectedWorldId &&
                (selectedWorldId.Length != 32 ||
                 !selectedWorldId.All(Uri.IsHexDigit)))
            {
                throw new InvalidDataException(
                    "The selected WindRose world ID must be a 32-character " +
                    "hexadecimal identifier.");
            }
        }
        else if (request.Operation == PipeOperation.SaveServerSettings)
        {
            SaveServerSettingsPayload save =
                request.GetRequiredPayload<SaveServerSettingsPayload>();
            // Settings is checked for null before its Count is read below, so a missing collection
            // gets this message rather than a NullReferenceException.
            if (save.ProfileId == Guid.Empty || save.Settings is null)
            {
                throw new InvalidDataException(
                    "Saving server settings requires a profile ID and settings collection.");
            }
            if (save.Settings.Count is < 1 or > 32)
            {
                throw new InvalidDataException(
                    "One to 32 package-defined settings must be supplied.");
            }
            // Each key must be 1 to 64 characters of lowercase letters, digits or hyphens, and
            // each value may be empty but holds at most 512 characters with no control characters.
            // IsForbiddenSettingName runs last, so it only sees keys that passed the character
            // rule.
            foreach (KeyValuePair<string, string> setting in save.Settings)
            {
                if (string.IsNullOrWhiteSpace(setting.Key) ||
                    setting.Key.Length > 64 ||
                    setting.Key.Any(character => character is not
                        ((>= 'a' and <= 'z') or
                         (>= '0' and <= '9') or '-')) ||
                    setting.Value is null || setting.Value.Length > 512 ||
                    setting.Value.Any(char.IsControl) ||
                    IsForbiddenSettingName(setting.Key))
                {
                    throw new InvalidDataException(
                        "Server settings must be bounded package-defined values; only the exact local password fields are permitted to carry credentials.");
                }
            }
        }
        else if (request.Operation == PipeOperation.DiscoverWorldSources)
        {
            DiscoverWorldSourcesPayload discover =
                request.GetRequiredPayload<DiscoverWorldSourcesPayload>();
            // The migration branches share ValidateMigrationPath, which needs a non-empty profile
            // ID and a fully qualified path; the description only shapes the error message.
            ValidateMigrationPath(
                discover.ProfileId, discover.SearchDirectory,
                "search directory");
        }
        else if (request.Operation == PipeOperation.ImportWorlds)
        {
            ImportWorldsPayload import =
                request.GetRequiredPayload<ImportWorldsPayload>();
            ValidateMigrationPath(
                import.ProfileId, import.SourceDataDirectory,
                "source data directory");
            // The settings token and the list of setting IDs travel together: no IDs means no
            // token, and any IDs require a 64-character uppercase-hex token; see
            // ValidateWorldImportSettingsSelection.
            ValidateWorldImportSettingsSelection(
                import.SettingsSuggestionToken,
                import.ApplySettingIds);
        }
        else if (request.Operation == PipeOperation.PreviewWorldArchive)
        {
            PreviewWorldArchivePayload preview =
                request.GetRequiredPayload<PreviewWorldArchivePayload>();
            // Previewing an archive applies only the path rules; the settings selection is checked
            // in the import branch below.
            ValidateMigrationPath(
                preview.ProfileId, preview.ArchivePath, "world archive");
        }
        else if (request.Operation == PipeOperation.ImportWorldArchive)
        {
            ImportWorldArchivePayload import =
                request.GetRequiredPayload<ImportWorldArchivePayload>();
            ValidateMigrationPath(
                import.ProfileId, import.ArchivePath, "world archive");
            ValidateWorldImportSettingsSelection(
                import.SettingsSuggestionToken,
                import.ApplySettingIds);
        }
        else if (request.Operation == PipeOperation.RemoveGame)
        {
            RemoveGamePayload removal =
                request.GetRequiredPayload<RemoveGamePayload>();
            // The confirmation must equal "REMOVE" under ordinal comparison, so "remove" or
            // "REMOVE " with a trailing space is refused.
            if (removal.ProfileId == Guid.Empty ||
                !string.Equals(removal.Confirmation, "REMOVE",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Removing a game requires a profile ID and the exact confirmation REMOVE.");
            }
        }
        else if (request.Operation == PipeOperation.AddGameServer)
        {
            AddGameServerPayload add =
                request.GetRequiredPayload<AddGameServerPayload>();
            // Package IDs here may start or end with a hyphen, unlike in the PrepareGamePackage
            // branch further down, which refuses both.
            if (string.IsNullOrWhiteSpace(add.PackageId) ||
                add.PackageId.Length > 64 ||
                add.PackageId.Any(character => character is not
                    ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')))
            {
                throw new InvalidDataException(
                    "A bounded lowercase built-in package ID is required.");
            }
            // Null means no custom name; a supplied name must contain a non-whitespace character,
            // hold at most 128 characters and contain no control characters.
            if (add.DisplayName is not null &&
                (string.IsNullOrWhiteSpace(add.DisplayName) ||
                 add.DisplayName.Length > 128 ||
                 add.DisplayName.Any(char.IsControl)))
            {
                throw new InvalidDataException(
                    "The optional server display name is invalid.");
            }
            // The cap of 16 entries is applied here because ValidateSetupValues checks entries one
            // at a time and sets no limit on how many there are.
            if (add.Settings is not null && add.Settings.Count > 16)
            {
                throw new InvalidDataException(
                    "Too many package setup values were supplied.");
            }
            // A null Settings is allowed and gives no entries to check.
            ValidateSetupValues(add.Settings);
        }
        else if (request.Operation == PipeOperation.DuplicateGameServer)
        {
            DuplicateGameServerPayload duplicate =
                request.GetRequiredPayload<DuplicateGameServerPayload>();
            if (duplicate.SourceProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "Duplicating a server requires the source server's profile ID.");
            }
            // Unlike the optional display name in AddGameServer, the duplicate's name is required.
            if (string.IsNullOrWhiteSpace(duplicate.ServerName) ||
                duplicate.ServerName.Length > 128 ||
                duplicate.ServerName.Any(char.IsControl))
            {
                throw new InvalidDataException(
                    "The new server's name is invalid.");
            }
            if (!Enum.IsDefined(duplicate.World))
            {
                throw new InvalidDataException(
                    "Choose where the duplicated server's world comes from.");
            }
            if (duplicate.Settings is not null && duplicate.Settings.Count > 16)
            {
                throw new InvalidDataException(
                    "Too many package setup values were supplied.");
            }
            ValidateSetupValues(duplicate.Settings);
        }
        else if (request.Operation == PipeOperation.ReorderServers)
        {
            ReorderServersPayload order =
                request.GetRequiredPayload<ReorderServersPayload>();
            // Distinct uses Guid equality, so any repeated ID shrinks the distinct count below
            // Count; three IDs with one repeated give 2 against 3 and are refused.
            if (order.ProfileIds is null ||
                order.ProfileIds.Count is < 1 or > 64 ||
                order.ProfileIds.Any(id => id == Guid.Empty) ||
                order.ProfileIds.Distinct().Count() !=
                    order.ProfileIds.Count)
            {
                throw new InvalidDataException(
                    "Server order requires one to 64 distinct non-empty profile IDs.");
            }
        }
        else if (request.Operation == PipeOperation.PrepareBackupDownload)
        {
            PrepareBackupDownloadPayload prepare =
                request.GetRequiredPayload<PrepareBackupDownloadPayload>();
            // The backup ID follows the same direct-child file-name rule as in RestoreServerBackup
            // above.
            if (prepare.ProfileId == Guid.Empty ||
                string.IsNullOrWhiteSpace(prepare.BackupId) ||
                prepare.BackupId.Length > 128 ||
                !string.Equals(Path.GetFileName(prepare.BackupId),
                    prepare.BackupId, StringComparison.Ordinal) ||
                prepare.BackupId.Any(char.IsControl))
            {
                throw new InvalidDataException(
                    "A backup download requires a profile ID and bounded direct-child backup ID.");
            }
        }
        else if (request.Operation is PipeOperation.InstallGamePackage or
            PipeOperation.GetGamePackageInstallation or
            PipeOperation.PauseGamePackageInstallation)
        {
            // InstallGamePackage has its own payload type while the status and pause operations
            // reuse ServerIdPayload, so the payload type is picked by operation before the shared
            // empty-ID check.
            Guid packageProfileId = request.Operation ==
                PipeOperation.InstallGamePackage
                    ? request.GetRequiredPayload<InstallGamePackagePayload>().ProfileId
                    : request.GetRequiredPayload<ServerIdPayload>().ProfileId;
            if (packageProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The request profile ID must not be empty.");
            }
        }
        else if (request.Operation == PipeOperation.SetScheduleOverride)
        {
            SetScheduleOverridePayload update =
                request.GetRequiredPayload<SetScheduleOverridePayload>();
            // The local checks throw ArgumentException, so the catch below handles them together
            // with any ArgumentException from the two calls before them, and the specific cause is
            // kept as the inner exception.
            try
            {
                // The normalized reason returned here is discarded, so the call serves only as a
                // check.
                PortableHostScheduleStore.NormalizeOverrideReason(update.Reason);
                ScheduleOverrideDurationPolicy.Validate(update.DurationHours);
                // A disabled override carries neither a duration nor All Night. An enabled
                // override with neither of them passes these two checks.
                if (!update.Enabled &&
                    (update.DurationHours is not null || update.AllNight))
                {
                    throw new ArgumentException(
                        "A disabled schedule override cannot have a duration or All Night mode.");
                }
                // All Night and a timed duration are mutually exclusive, so an enabled override
                // has at most one of them.
                if (update.AllNight && update.DurationHours is not null)
                {
                    throw new ArgumentException(
                        "All Night schedule override cannot also have a timed duration.");
                }
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(
                    "The schedule override request is invalid.",
                    exception);
            }
        }
        else if (request.Operation == PipeOperation.RunMissedHostSchedule)
        {
            RunMissedHostSchedulePayload missed =
                request.GetRequiredPayload<RunMissedHostSchedulePayload>();
            // A default value counts as unset, so the local date and the UTC decision time must
            // both be supplied, and Confirmed must be true.
            if (!missed.Confirmed ||
                missed.ExpectedLocalDate == default ||
                missed.ExpectedDecisionAtUtc == default)
            {
                throw new InvalidDataException(
                    "Running a missed schedule requires explicit confirmation and the exact previous decision identity.");
            }
        }
        else if (request.Operation == PipeOperation.SetHostSchedule)
        {
            SetHostSchedulePayload schedule =
                request.GetRequiredPayload<SetHostSchedulePayload>();
            // The wake mode is checked before the candidate is built, so an undefined mode is
            // refused with its own message.
            if (!Enum.IsDefined(schedule.WakeMode))
            {
                throw new InvalidDataException(
                    "The selected host wake mode is invalid.");
            }
            // The candidate copies only the four fields the time check reads; it is neither stored
            // nor returned.
            HostSleepScheduleConfiguration candidate =
                new()
                {
                    AllDay = schedule.AllDay,
                    WakeMode = schedule.WakeMode,
                    ExternalWakeTargetLocalTime = schedule.WakeLocalTime,
                    SleepLocalTime = schedule.SleepLocalTime
                };
            try
            {
                // In AllDay mode the wake and sleep times are ignored, so no spacing rule applies.
                if (!candidate.AllDay)
                {
                    // Times are reduced to minutes since midnight, and seconds are dropped.
                    int wake = candidate.ExternalWakeTargetLocalTime.Hour * 60 +
                        candidate.ExternalWakeTargetLocalTime.Minute;
                    int sleep = candidate.SleepLocalTime.Hour * 60 +
                        candidate.SleepLocalTime.Minute;
                    // Adding 1440 before the modulo keeps the result non-negative and lets sleep
                    // fall after midnight. For wake 22:00 (1320) and sleep 06:00 (360) the gap is
                    // (360 - 1320 + 1440) % 1440 = 480, which passes. For wake 07:00 and sleep
                    // 07:30 the gap is 30, which is refused, and equal times give 0, which is also
                    // refused.
                    if ((sleep - wake + 1440) % 1440 < 60)
                    {
                        throw new ArgumentException(
                            "Wake must precede sleep by at least one hour.");
                    }
                }
            }
            catch (ArgumentException exception)
            {
                // Only ArgumentException is converted, with the original kept as the inner
                // exception.
                throw new InvalidDataException(
                    "The host schedule request is invalid.", exception);
            }
        }
        else if (request.Operation == PipeOperation.SetHostEmptySleep)
        {
            SetEmptySleepPayload emptySleep =
                request.GetRequiredPayload<SetEmptySleepPayload>();
            // The allowed delays are defined by EmptySleepPolicy.IsAllowedDelay, and the message
            // only describes them to the user.
            if (!EmptySleepPolicy.IsAllowedDelay(emptySleep.DelayMinutes))
            {
                throw new InvalidDataException(
                    "Choose between 5 and 60 minutes.");
            }
        }
        else if (request.Operation == PipeOperation.SetHostWindowsSleepTimeout)
        {
            SetWindowsSleepTimeoutPayload windows =
                request.GetRequiredPayload<SetWindowsSleepTimeoutPayload>();
            // Either timeout may be null, but not both.
            if (windows.AcTimeoutMinutes is null &&
                windows.DcTimeoutMinutes is null)
            {
                throw new InvalidDataException(
                    "At least one Windows inactivity sleep timeout must be supplied.");
            }
            const uint maximumMinutes = 525600;
            // A lifted comparison with a null operand is false, so a missing timeout passes. The
            // bound of 525600 equals 365 × 24 × 60 minutes.
            if (windows.AcTimeoutMinutes > maximumMinutes ||
                windows.DcTimeoutMinutes > maximumMinutes)
            {
                throw new InvalidDataException(
                    "Windows inactivity sleep timeouts must not exceed one year.");
            }
        }
        else if (request.Operation == PipeOperation.SaveRemotePortalConfiguration)
        {
            SaveRemotePortalConfigurationPayload save =
                request.GetRequiredPayload<SaveRemotePortalConfigurationPayload>();
            // The configuration is checked first and the API key afterwards; a null key passes
            // both key checks.
            ValidateRemotePortalConfiguration(save.Configuration);
            string? key = save.ApiKey;
            if (key is not null &&
                (key.Length is < 16 or > 512 || key.Any(char.IsControl)))
            {
                throw new InvalidDataException(
                    "The remote portal API key must contain 16-512 non-control characters.");
            }
            // ClearApiKey and a non-null ApiKey contradict each other, so the request is refused
            // when both are set.
            if (save.ClearApiKey && save.ApiKey is not null)
            {
                throw new InvalidDataException(
                    "A remote portal API key cannot be replaced and cleared in one request.");
            }
        }
        else if (request.Operation == PipeOperation.SaveDiscordConfiguration)
        {
            SaveDiscordConfigurationPayload save =
                request.GetRequiredPayload<SaveDiscordConfigurationPayload>();
            try
            {
                // Only ArgumentException from this validator is rewrapped; any other exception
                // type propagates unchanged.
                DiscordConfigurationValidator.NormalizeAndValidate(
                    save.Configuration);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(
                    "The Discord configuration is invalid.",
                    exception);
            }
            // && binds tighter than ||, so each clause reads as "present and over its cap". A bot
            // token may hold at most 256 characters, and the lists allow at most 64 webhook URLs,
            // 32 channel IDs, 32 guild IDs and 64 user IDs. Null collections pass, and a bot token
            // cannot be supplied while ClearBotToken is set.
            if ((save.ClearBotToken && save.BotToken is not null) ||
                save.BotToken is not null && save.BotToken.Length > 256 ||
                save.WebhookUrls is not null && save.WebhookUrls.Count > 64 ||
                save.AllowedChannelIds is not null &&
                    save.AllowedChannelIds.Count > 32 ||
                save.AllowedGuildIds is not null &&
                    save.AllowedGuildIds.Count > 32 ||
                save.AllowedMutatingUserIds is not null &&
                    save.AllowedMutatingUserIds.Count > 64)
            {
                throw new InvalidDataException(
                    "The Discord secret configuration is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.TestRemotePortalConnection)
        {
            TestRemotePortalConnectionPayload test =
                request.GetRequiredPayload<TestRemotePortalConnectionPayload>();
            // The with expression makes a copy whose Enabled is false and validates that, so any
            // rule the validator applies only to enabled configurations does not affect a
            // connection test, and the payload itself is not changed.
            ValidateRemotePortalConfiguration(
                test.Configuration with { Enabled = false });
            // The key rules match SaveRemotePortalConfiguration, but there is no clear flag to
            // reconcile here.
            string? key = test.ApiKey;
            if (key is not null &&
                (key.Length is < 16 or > 512 || key.Any(char.IsControl)))
            {
                throw new InvalidDataException(
                    "The remote portal API key must contain 16-512 non-control characters.");
            }
        }
        else if (request.Operation == PipeOperation.GetManagedPortsStatus)
        {
            // The payload is optional: without one the branch passes, and with one it goes through
            // GetRequiredPayload like the other branches.
            if (request.Payload is not null)
            {
                request.GetRequiredPayload<GetManagedPortsStatusPayload>();
            }
        }
        else if (request.Operation == PipeOperation.SaveManagedPortsConfiguration)
        {
            // All rules for the managed-ports configuration are applied by
            // ManagedPortsConfigurationValidator, and nothing here rewraps what it throws.
            ManagedPortsConfigurationValidator.NormalizeAndValidate(
                request.GetRequiredPayload<SaveManagedPortsConfigurationPayload>().
                    Value.Configuration);
        }
        else if (request.Operation == PipeOperation.ApplyManagedPorts)
        {
            request.GetRequiredPayload<ApplyManagedPortsPayload>();
        }
        else if (request.Operation == PipeOperation.TakeOverManagedPortsProfile)
        {
            // Only the profile ID is checked; the message calls it a server ID.
            if (request.GetRequiredPayload<TakeOverManagedPortsProfilePayload>().
                    ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "A server ID is required to take over its managed ports.");
            }
        }
        else if (request.Operation is PipeOperation.GetServerMods or
            PipeOperation.CheckServerModUpdates or
            PipeOperation.CancelPendingServerMods or
            PipeOperation.BuildServerModClientPack)
        {
            // These mod operations take only a profile ID, under the same rule as the
            // ServerIdPayload group at the top.
            if (request.GetRequiredPayload<ServerIdPayload>().ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The request profile ID must not be empty.");
            }
        }
        else if (request.Operation == PipeOperation.FindWorkshopMaps)
        {
            FindWorkshopMapsPayload find =
                request.GetRequiredPayload<FindWorkshopMapsPayload>();
            // Query may be empty but not null, with at most 100 characters. Tag is optional and
            // judged by GameAdapterPackageV2Codec.IsWorkshopTag, and Reference is optional, with
            // at most 300 characters and no control characters. Because && binds tighter than ||,
            // the Tag and Reference checks run only when those fields are present.
            if (find.ProfileId == Guid.Empty ||
                find.Query is null || find.Query.Length > 100 ||
                find.Query.Any(char.IsControl) ||
                !Enum.IsDefined(find.Sort) ||
                find.Tag is not null &&
                    !GameAdapterPackageV2Codec.IsWorkshopTag(find.Tag) ||
                find.Reference is not null &&
                    (find.Reference.Length > 300 ||
                     find.Reference.Any(char.IsControl)))
            {
                throw new InvalidDataException(
                    "A Workshop map search needs a server and at most 100 characters of text.");
            }
        }
        else if (request.Operation == PipeOperation.SearchServerMods)
        {
            SearchServerModsPayload search =
                request.GetRequiredPayload<SearchServerModsPayload>();
            // Same pattern as the Workshop search, but with a 300-character query and two enums,
            // Kind and Sort, that must both be defined.
            if (search.ProfileId == Guid.Empty ||
                search.Query is null || search.Query.Length > 300 ||
                search.Query.Any(char.IsControl) ||
                !Enum.IsDefined(search.Kind) || !Enum.IsDefined(search.Sort))
            {
                throw new InvalidDataException(
                    "A mod search needs a server and at most 300 characters of text.");
            }
        }
        else if (request.Operation == PipeOperation.StageServerModChange)
        {
            StageServerModChangePayload change =
                request.GetRequiredPayload<StageServerModChangePayload>();
            // addsMod marks the actions that must name a project through ProjectId.
            bool addsMod = change.Action is ServerModStageAction.Add or
                ServerModStageAction.Remove or
                ServerModStageAction.Enable or
                ServerModStageAction.Disable or
                ServerModStageAction.Update or
                ServerModStageAction.Move or
                ServerModStageAction.InstallPack;
            bool requiresIndex = change.Action is ServerModStageAction.Move;
            // A null ProjectId counts as a valid identity here; whether an ID is required is
            // decided separately by comparing its presence with addsMod.
            bool validIdentity = change.ProjectId is null ||
                ModSetRules.IsSourceId(change.ProjectId) ||
                ModSetRules.IsNumericId(change.ProjectId) ||
                ModSetRules.IsSlug(change.ProjectId);
            // owned is true only for ChooseConfig, the action that needs a non-blank Reference.
            // For example, Move with a slug ProjectId and Index 3 passes. Move without Index fails
            // the requiresIndex != Index.HasValue test, and so does Add with Index 3.
            bool owned = change.Action is ServerModStageAction.ChooseConfig;
            // The rules, in order, are as follows. ProjectId is required exactly for the actions
            // in addsMod and must be absent for the rest; when present it must be a source ID,
            // numeric ID or slug. ChooseConfig needs a Reference, and any
            // Reference is at most 300 characters with no control characters. Index is required
            // exactly for Move and must lie in 0..200. Choice is required exactly for ChooseConfig
            // and must be a defined member. A null Index fails both range patterns and a null
            // Reference makes the ?. tests false, so absent values pass the bounds.
            if (change.ProfileId == Guid.Empty ||
                !Enum.IsDefined(change.Action) ||
                addsMod != (change.ProjectId is not null) ||
                !validIdentity || owned && string.IsNullOrWhiteSpace(change.Reference) ||
                change.Reference?.Length > 300 ||
                change.Reference?.Any(char.IsControl) == true ||
                requiresIndex != change.Index.HasValue ||
                change.Index is < 0 or > 200 ||
                (change.Action == ServerModStageAction.ChooseConfig) !=
                    change.Choice.HasValue ||
                change.Choice.HasValue && !Enum.IsDefined(change.Choice.Value))
            {
                throw new InvalidDataException(
                    "The mod change request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.SaveServerModPlayerShare)
        {
            SaveServerModPlayerSharePayload share =
                request.GetRequiredPayload<SaveServerModPlayerSharePayload>();
            // A new share link can be requested only in a request that also enables sharing.
            if (share.ProfileId == Guid.Empty ||
                (share.NewLink && !share.Enabled))
            {
                throw new InvalidDataException(
                    "The players' page request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.ImportServerModPack)
        {
            ImportServerModPackPayload import =
                request.GetRequiredPayload<ImportServerModPackPayload>();
            // ArchivePath must be absolute and at most 1024 characters long, with no further
            // character rule here. FileName is optional and holds at most 200 characters with no
            // control characters.
            if (import.ProfileId == Guid.Empty ||
                string.IsNullOrWhiteSpace(import.ArchivePath) ||
                import.ArchivePath.Length > 1024 ||
                !Path.IsPathFullyQualified(import.ArchivePath) ||
                import.FileName is not null &&
                    (import.FileName.Length > 200 ||
                     import.FileName.Any(char.IsControl)))
            {
                throw new InvalidDataException(
                    "The server pack request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.ApplyServerMods)
        {
            ApplyServerModsPayload apply =
                request.GetRequiredPayload<ApplyServerModsPayload>();
            // ExpectedGeneration may be zero; only negative values are refused.
            if (apply.ProfileId == Guid.Empty ||
                !Enum.IsDefined(apply.Timing) || apply.ExpectedGeneration < 0)
            {
                throw new InvalidDataException(
                    "The apply request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.RollbackServerMods)
        {
            RollbackServerModsPayload rollback =
                request.GetRequiredPayload<RollbackServerModsPayload>();
            // Restore point IDs are 1 to 64 characters of ASCII letters of either case, digits and
            // hyphens, a wider alphabet than the lowercase-only package IDs.
            if (rollback.ProfileId == Guid.Empty ||
                !Enum.IsDefined(rollback.Timing) ||
                string.IsNullOrEmpty(rollback.RestorePointId) ||
                rollback.RestorePointId.Length > 64 ||
                !rollback.RestorePointId.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            {
                throw new InvalidDataException(
                    "The rollback request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.ResolveServerModFiles)
        {
            ResolveServerModFilesPayload resolve =
                request.GetRequiredPayload<ResolveServerModFilesPayload>();
            if (resolve.ProfileId == Guid.Empty ||
                !Enum.IsDefined(resolve.Action))
            {
                throw new InvalidDataException(
                    "The mod file request is invalid.");
            }
        }
        else if (request.Operation is PipeOperation.ReserveManagedPortsHostAddress
            or PipeOperation.RemoveManagedPortsHostReservation)
        {
            // Both reservation operations share one payload type, and every check on it is left to
            // ManagedPortsHardwareAddress.ValidatePayload.
            ManagedPortsHardwareAddress.ValidatePayload(
                request.GetRequiredPayload<ManagedPortsHostReservationPayload>());
        }
        else if (request.Operation == PipeOperation.ReportManagedPortsRouter)
        {
            request.GetRequiredPayload<ReportManagedPortsRouterPayload>();
        }
        else if (request.Operation == PipeOperation.UpdateAll)
        {
            UpdateAllPayload update =
                request.GetRequiredPayload<UpdateAllPayload>();
            // Both lists must be present even when empty, hold at most 64 IDs each and contain no
            // Guid.Empty, and the request must name at least one thing to update. With
            // RemotePortal false and both lists empty it is refused; with RemotePortal true and
            // both lists empty it passes.
            if (update.GamePackages is null || update.GameServers is null ||
                update.GamePackages.Count > 64 ||
                update.GameServers.Count > 64 ||
                update.GamePackages.Concat(update.GameServers).Any(id =>
                    id == Guid.Empty) ||
                !update.RemotePortal &&
                update.GamePackages.Count == 0 &&
                update.GameServers.Count == 0)
            {
                throw new InvalidDataException(
                    "Update all names the waiting updates it runs.");
            }
        }
        else if (request.Operation == PipeOperation.GetDashboardSnapshot)
        {
            DashboardSnapshotPayload dashboard =
                request.GetRequiredPayload<DashboardSnapshotPayload>();
            // Only the selected server ID of the request is checked here; a
            // DashboardSnapshotResult is checked by its own overload below.
            if (dashboard.SelectedProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The dashboard snapshot's selected server ID must not be empty.");
            }
        }
        else if (request.Operation == PipeOperation.AllowUntestedManagedPortsRouterPackage)
        {
            string? packageId =
                request.GetRequiredPayload<AllowUntestedManagedPortsRouterPackagePayload>()
                    .PackageId;
            // Router package IDs may contain uppercase ASCII letters and underscores, a wider
            // alphabet than game package IDs.
            if (string.IsNullOrWhiteSpace(packageId) || packageId.Length > 64 ||
                packageId.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                    character is not ('-' or '_')))
            {
                throw new InvalidDataException("A router package ID is required.");
            }
        }
        else if (request.Operation == PipeOperation.DeleteOldManagedPortRule)
        {
            DeleteOldManagedPortRulePayload deletion =
                request.GetRequiredPayload<DeleteOldManagedPortRulePayload>();
            // Exactly one of ExpectedEmptyRow and ExpectedRule must be set, and each path passes
            // the chosen row to ManagedPortRuleValidator together with ExpectedRouterAddress.
            if (deletion.ExpectedEmptyRow is not null)
            {
                // An empty router row is deleted on its own and can never be
                // combined with a bound rule.
                if (deletion.ExpectedRule is not null)
                {
                    throw new InvalidDataException(
                        "Select one router row, not two.");
                }
                ManagedPortRuleValidator.ValidateEmptyRowDeletion(
                    deletion.ExpectedRouterAddress,
                    deletion.ExpectedEmptyRow);
            }
            else
            {
                if (deletion.ExpectedRule is null)
                {
                    throw new InvalidDataException(
                        "Select one inspected router row.");
                }
                ManagedPortRuleValidator.ValidateDeletion(
                    deletion.ExpectedRouterAddress,
                    deletion.ExpectedRule);
            }
        }
        else if (request.Operation == PipeOperation.TestExternalAccess)
        {
            if (request.GetRequiredPayload<TestServerExternalPortPayload>().
                ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The external-port test profile ID must not be empty.");
            }
        }
        else if (request.Operation is PipeOperation.CheckForRemotePortalUpdate or
            PipeOperation.InstallRemotePortalUpdate)
        {
            // These operations accept no path, URL, package, command, or
            // caller-selected Remote Portal field.
            if (request.Payload is not null)
            {
                throw new InvalidDataException(
                    "Remote Portal update operations do not accept a URL, path, package, or other caller payload.");
            }
        }
        else if (request.Operation == PipeOperation.ApplyGamePackageCatalogUpdate)
        {
            string? token =
                request.GetRequiredPayload<ApplyGamePackageCatalogUpdatePayload>().
                    ExpectedUpdateToken;
            // The token must be exactly 64 lowercase hexadecimal characters, so "A" through "F"
            // are refused, unlike in the uppercase-only world-import token.
            if (token is null || token.Length != 64 ||
                token.Any(character => character is not
                    ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            {
                throw new InvalidDataException(
                    "A package-catalog update requires the exact bounded candidate token returned by the repository check.");
            }
        }
        else if (request.Operation == PipeOperation.PreparePeldedexUpdate)
        {
            string? token =
                request.GetRequiredPayload<PreparePeldedexUpdatePayload>().
                    ExpectedApplyToken;
            // Same 64-character lowercase-hex shape as the catalog token above.
            if (token is null || token.Length != 64 ||
                token.Any(character => character is not
                    ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            {
                throw new InvalidDataException(
                    "A Peldedex update requires the exact checked signed-update token.");
            }
        }
        else if (request.Operation == PipeOperation.SetFeedbackUsage)
        {
            request.GetRequiredPayload<SetFeedbackUsagePayload>();
        }
        else if (request.Operation == PipeOperation.ForgetFeedbackLink)
        {
            // The acknowledgement flag must be true; false is refused.
            if (!request.GetRequiredPayload<ForgetFeedbackPayload>().
                    ConfirmRemoteRevocationRequired)
            {
                throw new InvalidDataException(
                    "Local forget requires acknowledgement that remote revocation remains necessary.");
            }
        }
        else if (request.Operation == PipeOperation.CreateFeedbackDiagnosticPreview)
        {
            var preview =
                request.GetRequiredPayload<
                    CreateFeedbackDiagnosticPreviewPayload>();
            // Report IDs run from 1 to 9007199254740991 inclusive.
            if (preview.ReportId <= 0 ||
                preview.ReportId > 9007199254740991L)
            {
                throw new InvalidDataException(
                    "Select a valid bug report for the diagnostic preview.");
            }
        }
        else if (request.Operation == PipeOperation.ReadFeedbackDiagnosticPreview)
        {
            var read =
                request.GetRequiredPayload<
                    ReadFeedbackDiagnosticPreviewPayload>();
            // Offset may run from 0 up to 2097152 inclusive, the same ceiling
            // UploadFeedbackDiagnostic applies to its byte count.
            if (read.PreviewId == Guid.Empty || read.Offset is < 0 or >
                2097152)
            {
                throw new InvalidDataException(
                    "The diagnostic preview page request is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.UploadFeedbackDiagnostic)
        {
            var upload =
                request.GetRequiredPayload<
                    UploadFeedbackDiagnosticPayload>();
            // ExpectedSha256 must be 64 lowercase hex characters, the length of a SHA-256 digest
            // written in hex. ExpectedBytes must be 1 to 2097152, the report ID bound matches the
            // preview request, and Consent must be true.
            if (upload.PreviewId == Guid.Empty || upload.ReportId <= 0 ||
                upload.ReportId > 9007199254740991L ||
                upload.ExpectedSha256 is null ||
                upload.ExpectedSha256.Length != 64 ||
                upload.ExpectedSha256.Any(character => character is not
                    ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) ||
                upload.ExpectedBytes is < 1 or >
                    2097152 ||
                !upload.Consent)
            {
                throw new InvalidDataException(
                    "Upload requires the exact reviewed preview and explicit approval.");
            }
        }
        else if (request.Operation == PipeOperation.CheckFeedbackDiagnosticSubmission)
        {
            // The submission ID must satisfy FeedbackProtocol.IsUuid, and no other rule applies.
            if (!FeedbackProtocol.IsUuid(
                    request.GetRequiredPayload<
                        CheckFeedbackDiagnosticSubmissionPayload>().SubmissionId))
            {
                throw new InvalidDataException(
                    "The diagnostic submission identity is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.AcknowledgeFeedbackDiagnosticUncertainty)
        {
            if (!request.GetRequiredPayload<
                    AcknowledgeFeedbackDiagnosticUncertaintyPayload>().
                        ConfirmWebsiteChecked)
            {
                throw new InvalidDataException(
                    "An unknown upload requires an explicit website check before preparing another.");
            }
        }
        else if (request.Operation == PipeOperation.SaveOffsiteBackupSettings)
        {
            // The offsite settings rules belong to OffsiteBackupRules.ValidateSettings, and its
            // exceptions pass through unchanged.
            OffsiteBackupRules.ValidateSettings(
                request.GetRequiredPayload<OffsiteBackupSettingsPayload>());
        }
        else if (request.Operation == PipeOperation.RunOffsiteBackupsNow)
        {
            // The payload is optional; with none, or with a null Target, the request passes.
            if (request.Payload is not null)
            {
                OffsiteTargetKind? target =
                    request.GetRequiredPayload<
                        RunOffsiteBackupsNowPayload>().Target;
                if (target is { } targetValue &&
                    !Enum.IsDefined(targetValue))
                {
                    throw new InvalidDataException(
                        "Choose the backup folder, Backblaze B2 or S3.");
                }
            }
        }
        else if (request.Operation == PipeOperation.StopActivity)
        {
            if (request.GetRequiredPayload<StopActivityPayload>().ActivityId ==
                Guid.Empty)
            {
                throw new InvalidDataException(
                    "Choose a running operation to stop.");
            }
        }
        else if (request.Operation == PipeOperation.GetOperationProgress)
        {
            OperationProgressPayload progress =
                request.GetRequiredPayload<OperationProgressPayload>();
            // wantsOperation is true only for a present, non-empty OperationId, and wantsTopic
            // only for a topic that OperationProgressTopics knows.
            bool wantsOperation = progress.OperationId is { } operationId &&
                operationId != Guid.Empty;
            bool wantsTopic = OperationProgressTopics.IsKnown(progress.Topic);
            // Exactly one of the two must hold. The extra tests also refuse an OperationId
            // explicitly set to Guid.Empty and any unknown non-null Topic, even when the other
            // field is valid. For example, an empty OperationId with a known topic gives false !=
            // true and would otherwise pass.
            if (wantsOperation == wantsTopic ||
                progress.OperationId == Guid.Empty ||
                progress.Topic is not null && !wantsTopic)
            {
                throw new InvalidDataException(
                    "A progress request names the change it follows.");
            }
        }
        else if (request.Operation == PipeOperation.GetPeldedexActivityHistoryPage)
        {
            // The page index is bounded to 0 through 9999, which allows 10,000 pages.
            int page = request
                .GetRequiredPayload<PeldedexActivityHistoryPagePayload>().PageIndex;
            // Operations Center history is paged by page number, starting at
            // the first page, bounded so a caller cannot ask for an
            // unbounded scan.
            if (page is < 0 or > 9999)
            {
                throw new InvalidDataException(
                    "An Operations Center history page is a page number from the first page on.");
            }
        }
        else if (request.Operation == PipeOperation.GetSteamConsole)
        {
            SteamConsolePayload console =
                request.GetRequiredPayload<SteamConsolePayload>();
            // byServer and byOperation follow the same pattern as the progress request, so that
            // one of ProfileId and ActivityId names the target.
            bool byServer = console.ProfileId is { } profileId &&
                profileId != Guid.Empty;
            bool byOperation = console.ActivityId is { } activityId &&
                activityId != Guid.Empty;
            // Exactly one target is required, an explicit Guid.Empty in either ID or in SessionId
            // is refused, and AfterSequence must be zero or more.
            if (byServer == byOperation ||
                console.ProfileId == Guid.Empty ||
                console.ActivityId == Guid.Empty ||
                console.SessionId == Guid.Empty ||
                console.AfterSequence < 0)
            {
                throw new InvalidDataException(
                    "A Steam console request names one server or one operation.");
            }
        }
        else if (request.Operation == PipeOperation.RenameServer)
        {
            RenameServerPayload rename =
                request.GetRequiredPayload<RenameServerPayload>();
            // The length limit applies after trimming, so "  Alpha  " counts as 5 characters,
            // while a whitespace-only label is refused by IsNullOrWhiteSpace.
            if (rename.ProfileId == Guid.Empty ||
                string.IsNullOrWhiteSpace(rename.Label) ||
                rename.Label.Trim().Length > 24)
            {
                throw new InvalidDataException(
                    $"Renaming a server needs its profile ID and a label of 1 to {24} characters.");
            }
        }
        else if (request.Operation == PipeOperation.RemoveBlockedServer)
        {
            RemoveBlockedServerPayload removal =
                request.GetRequiredPayload<RemoveBlockedServerPayload>();
            // Uses the same exact "REMOVE" confirmation as RemoveGame.
            if (removal.ProfileId == Guid.Empty ||
                !string.Equals(removal.Confirmation, "REMOVE",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Removing a server requires a profile ID and the exact confirmation REMOVE.");
            }
        }
        else if (request.Operation == PipeOperation.DeleteOffsiteServerCopies)
        {
            DeleteOffsiteServerCopiesPayload deletion =
                request.GetRequiredPayload<DeleteOffsiteServerCopiesPayload>();
            // The confirmation word here is "DELETE", compared ordinally, so its case must match.
            if (deletion.SourceProfileId == Guid.Empty ||
                !string.Equals(deletion.Confirmation, "DELETE",
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "Deleting offsite copies requires a server ID and the exact confirmation DELETE.");
            }
        }
        else if (request.Operation == PipeOperation.CreateServerFromOffsite)
        {
            CreateServerFromOffsitePayload create =
                request.GetRequiredPayload<CreateServerFromOffsitePayload>();
            // Backup IDs in the offsite branches are judged by OffsiteBackupRules.IsBackupId, not
            // by the direct-child file-name rule used for local backups.
            if (create.SourceProfileId == Guid.Empty ||
                !OffsiteBackupRules.IsBackupId(create.BackupId))
            {
                throw new InvalidDataException(
                    "Choose a server and backup found offsite.");
            }
        }
        else if (request.Operation == PipeOperation.RestoreOffsiteKeys)
        {
            // The key file text is passed to OffsiteKeysFile.Read as the check; its result is
            // discarded, and any exception it throws propagates unchanged.
            OffsiteKeysFile.Read(
                request.GetRequiredPayload<RestoreOffsiteKeysPayload>().
                    FileText);
        }
        else if (request.Operation == PipeOperation.ListOffsiteBackups)
        {
            // ListOffsiteBackups uses ServerIdPayload but is handled apart from the group at the
            // top, with its own shorter message.
            if (request.GetRequiredPayload<ServerIdPayload>().ProfileId ==
                Guid.Empty)
            {
                throw new InvalidDataException("A server ID is required.");
            }
        }
        else if (request.Operation == PipeOperation.RestoreOffsiteBackup)
        {
            RestoreOffsiteBackupPayload restore =
                request.GetRequiredPayload<RestoreOffsiteBackupPayload>();
            // SelectedWorldId may be null, because a null Length makes the pattern false; when
            // present, its length must be 1 to 256.
            if (restore.ProfileId == Guid.Empty ||
                !Enum.IsDefined(restore.Target) ||
                !OffsiteBackupRules.IsBackupId(restore.BackupId) ||
                restore.SelectedWorldId?.Length is 0 or > 256)
            {
                throw new InvalidDataException("Choose a listed offsite backup.");
            }
        }
        else if (request.Operation == PipeOperation.PrepareOffsiteBackupDownload)
        {
            PrepareOffsiteBackupDownloadPayload download =
                request.GetRequiredPayload<PrepareOffsiteBackupDownloadPayload>();
            // Same rules as restoring an offsite backup, but without a world selection.
            if (download.ProfileId == Guid.Empty ||
                !Enum.IsDefined(download.Target) ||
                !OffsiteBackupRules.IsBackupId(download.BackupId))
            {
                throw new InvalidDataException("Choose a listed offsite backup.");
            }
        }
        else if (request.Operation == PipeOperation.SendPlayerMessage)
        {
            // In this branch and the next two, GetRequiredPayload also runs inside the try. Any
            // ArgumentException is rethrown as InvalidDataException with its message kept, so the
            // validator's own wording reaches the caller.
            try
            {
                PlayerMessageRules.Validate(
                    request.GetRequiredPayload<SendPlayerMessagePayload>());
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(
                    exception.Message, exception);
            }
        }
        else if (request.Operation == PipeOperation.SavePlayerWarningSettings)
        {
            try
            {
                PlayerWarningSettingsValidator.NormalizeAndValidate(
                    request.GetRequiredPayload<PlayerWarningSettings>());
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(
                    exception.Message, exception);
            }
        }
        else if (request.Operation == PipeOperation.SaveWeeklyDigestSettings)
        {
            try
            {
                WeeklyDigestSettingsValidator.NormalizeAndValidate(
                    request.GetRequiredPayload<WeeklyDigestSettings>());
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(
                    exception.Message, exception);
            }
        }
        else if (request.Operation == PipeOperation.SaveEmailSettings)
        {
            SaveEmailSettingsPayload save =
                request.GetRequiredPayload<SaveEmailSettingsPayload>();
            if (save.ClearPassword && save.Password is not null)
            {
                // Changing and clearing the credential are alternative
                // intentions.
                throw new InvalidDataException(
                    "A mail server password cannot be replaced and cleared in one request.");
            }
            // Settings are checked before the password, and the first ArgumentException from
            // either becomes an InvalidDataException with the same message.
            try
            {
                EmailSettingsValidator.NormalizeAndValidate(save.Settings);
                EmailSettingsValidator.ValidatePassword(save.Password);
            }
            catch (ArgumentException exception)
            {
                throw new InvalidDataException(
                    exception.Message, exception);
            }
        }
        else if (request.Operation == PipeOperation.ActivateLicenceCode)
        {
            ActivateLicenceCodePayload activation =
                request.GetRequiredPayload<ActivateLicenceCodePayload>();
            // An empty code passes this check; an empty code is also what declining a transfer
            // offer requires, as checked next.
            if (activation.Code is null || activation.Code.Length > 80 ||
                activation.Code.Any(char.IsControl))
            {
                throw new InvalidDataException(
                    "The licence code is too long or has characters a code cannot have.");
            }
            // A decline needs an empty Code and a 16-character lowercase-hex offer, so a request
            // either activates a code or declines an offer, never both.
            if (activation.DeclineTransferOffer is { } declineTransferOffer &&
                (activation.Code.Length > 0 || declineTransferOffer.Length != 16
                 || declineTransferOffer.Any(character => character is not
                     ((>= '0' and <= '9') or (>= 'a' and <= 'f')))))
            {
                throw new InvalidDataException(
                    "The licence transfer offer is not valid.");
            }
        }
        else if (request.Operation == PipeOperation.PrepareGamePackage)
        {
            string? packageId =
                request.GetRequiredPayload<PrepareGamePackagePayload>().PackageId;
            // IDs must be 1 to 64 characters of lowercase letters, digits and hyphens, with no
            // hyphen at either end. The length test runs first, so packageId[0] and packageId[^1]
            // never index an empty string. For example "my-game" passes, while "-game" and "game-"
            // are refused.
            if (packageId is null || packageId.Length is < 1 or > 64 ||
                packageId[0] == '-' || packageId[^1] == '-' ||
                packageId.Any(character => character is not
                    ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')))
            {
                throw new InvalidDataException("The game package ID is invalid.");
            }
        }
        else if (request.Operation == PipeOperation.ConfirmPeldedexSettingsBackupPhrase)
        {
            ConfirmRestorePhrasePayload confirm =
                request.GetRequiredPayload<ConfirmRestorePhrasePayload>();
            // The null test gives a user-facing message before
            // PeldedexSettingsBackupRules.ValidatePhrase runs; that method's exceptions pass
            // through unchanged.
            if (confirm.Phrase is null)
            {
                throw new InvalidDataException(
                    "Enter the four words of the restore phrase.");
            }
            PeldedexSettingsBackupRules.ValidatePhrase(confirm.Phrase);
        }
        else if (request.Operation == PipeOperation.SetPeldedexSettingsBackupEnabled)
        {
            request.GetRequiredPayload<SetPeldedexSettingsBackupPayload>();
        }
        else if (request.Operation == PipeOperation.InspectPeldedexSettingsBackup)
        {
            InspectPeldedexSettingsBackupPayload inspect =
                request.GetRequiredPayload<InspectPeldedexSettingsBackupPayload>();
            // Source and phrase are checked in that order by PeldedexSettingsBackupRules, with no
            // null pre-check or rewrapping here.
            PeldedexSettingsBackupRules.ValidateSource(inspect.Source);
            PeldedexSettingsBackupRules.ValidatePhrase(inspect.Phrase);
        }
        else if (request.Operation == PipeOperation.RestorePeldedexSettingsBackup)
        {
            RestorePeldedexSettingsPayload restore =
                request.GetRequiredPayload<RestorePeldedexSettingsPayload>();
            // Restoring applies the same source and phrase rules as inspecting, plus the group
            // selection below.
            PeldedexSettingsBackupRules.ValidateSource(restore.Source);
            PeldedexSettingsBackupRules.ValidatePhrase(restore.Phrase);
            // At least one group is required, and each must be known to PeldedexSettingsGroups.
            if (restore.Groups is null ||
                restore.Groups.Count == 0 ||
                restore.Groups.Any(id =>
                    !PeldedexSettingsGroups.IsKnown(id)))
            {
                throw new InvalidDataException(
                    "Choose at least one group of settings to restore.");
            }
        }
        else if (request.Operation == PipeOperation.SetGameUpdateSwitch)
        {
            SetGameUpdateSwitchPayload update =
                request.GetRequiredPayload<SetGameUpdateSwitchPayload>();
            if (update.ProfileId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "The request profile ID must not be empty.");
            }
        }
        else if (request.Operation == PipeOperation.CreateWakePairing)
        {
            request.GetRequiredPayload<CreateWakePairingPayload>();
        }
        else if (request.Payload is not null)
        {
            // Any operation not matched above must arrive without a payload; a payload sent with
            // such an operation is refused rather than ignored.
            throw new InvalidDataException(
                $"Operation '{request.Operation}' does not accept a payload.");
        }
    }

    /// <summary>
    /// Used for RestartServer; it applies the same two rules as the inline StartServer checks, with
    /// the profile ID checked first.
    /// </summary>
    private static void ValidateTransientPassword(
        Guid profileId,
        string? password)
    {
        if (profileId == Guid.Empty)
        {
            throw new InvalidDataException(
                "The request profile ID must not be empty.");
        }
        if (password is not null)
        {
            throw new InvalidDataException(
                "The retired transient-password field must be null. Peldedex uses the saved local package setting.");
        }
    }

    /// <summary>
    /// Responses share the envelope check with requests, so a response needs schema version 1 and a
    /// non-empty request ID.
    /// </summary>
    public static void Validate(PipeResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);
        ValidateEnvelope(response.SchemaVersion, response.RequestId);
        // Success and Error must agree: a success carries no error, and a failure carries one.
        if (response.Success && response.Error is not null)
        {
            throw new InvalidDataException(
                "A successful pipe response must not contain an error.");
        }
        if (!response.Success && response.Error is null)
        {
            throw new InvalidDataException(
                "A failed pipe response must contain an error.");
        }
        // Applies to any error present; a success carrying an error was already refused, so in
        // practice this check applies to failures.
        if (response.Error is { } error &&
            string.IsNullOrWhiteSpace(error.Message))
        {
            throw new InvalidDataException(
                "A pipe error message must not be empty.");
        }
    }

    /// <summary>
    /// Checks a whole dashboard snapshot: required parts first, then consistency between the
    /// selected server and its parts, then each part through the Validate overload for its type.
    /// </summary>
    public static void Validate(DashboardSnapshotResult snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // ActivityHistory is not required and is validated below only when present.
        if (snapshot.Servers is null || snapshot.ServerParts is null ||
            snapshot.Activity is null || snapshot.Edition is null)
        {
            throw new InvalidDataException(
                "A dashboard snapshot must contain every part.");
        }
        // Three cases are refused: an explicit Guid.Empty selection, no selection while a status
        // or telemetry is present, and a selection without a status. Selected telemetry may be
        // missing even when a server is selected.
        if (snapshot.SelectedProfileId == Guid.Empty ||
            snapshot.SelectedProfileId is null &&
                (snapshot.SelectedStatus is not null ||
                 snapshot.SelectedTelemetry is not null) ||
            snapshot.SelectedProfileId is not null &&
                snapshot.SelectedStatus is null)
        {
            throw new InvalidDataException(
                "A dashboard snapshot's selected server parts must match its selected server.");
        }
        // The null and field checks come first, and the Distinct projection runs only when every
        // entry passed them, so parts.ProfileId is never read from a null entry.
        if (snapshot.ServerParts.Any(parts => parts is null ||
            parts.ProfileId == Guid.Empty || parts.Installation is null ||
            parts.Telemetry is null) ||
            snapshot.ServerParts.Select(parts => parts.ProfileId)
                .Distinct().Count() != snapshot.ServerParts.Count)
        {
            throw new InvalidDataException(
                "A dashboard snapshot's server parts must name distinct servers.");
        }
        // These calls resolve to the overloads for each part's type, so they are separate checks
        // rather than recursion into this method.
        Validate(snapshot.Servers);
        Validate(snapshot.Activity);
        Validate(snapshot.Edition);
        if (snapshot.SelectedStatus is { } status)
        {
            Validate(status);
        }
        if (snapshot.SelectedTelemetry is { } telemetry)
        {
            Validate(telemetry);
        }
        if (snapshot.ActivityHistory is { } history)
        {
            Validate(history);
        }
        // Installation and Telemetry were checked for null above, so they can be passed straight
        // to their overloads.
        foreach (DashboardServerParts parts in snapshot.ServerParts)
        {
            Validate(parts.Installation);
            Validate(parts.Telemetry);
        }
    }

    /// <summary>
    /// Checks that a save-provider presentation uses defined enum values, an archive kind of
    /// exactly "Zip", and one of the allowed pairings of provider and presentation.
    /// </summary>
    public static void Validate(SaveProviderPresentation presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        if (!Enum.IsDefined(presentation.Provider) ||
            !Enum.IsDefined(presentation.RestoreKind) ||
            !Enum.IsDefined(presentation.PresentationKind) ||
            !string.Equals(presentation.ArchiveKind,
                "Zip", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The save-provider presentation contains an unsupported value.");
        }
        // Three rules apply. A SignedPlanSaveData presentation needs the SignedPlanSaveData
        // provider and unknown world counts. A SessionSlotWorldSet presentation needs the
        // StarRuptureWorldSet provider, known world counts, no directory import and
        // AtomicDirectorySwap restores, and a StarRuptureWorldSet provider must use that
        // presentation. So that pairing holds both ways, while the first rule binds only one way.
        if ((presentation.PresentationKind ==
                SaveProviderPresentationKind.SignedPlanSaveData &&
             (presentation.Provider !=
                GameAdapterSaveProviderKind.SignedPlanSaveData ||
              presentation.WorldCountsKnown)) ||
            (presentation.PresentationKind ==
                SaveProviderPresentationKind.SessionSlotWorldSet &&
             (presentation.Provider !=
                GameAdapterSaveProviderKind.StarRuptureWorldSet ||
              !presentation.WorldCountsKnown ||
              presentation.SupportsDirectoryImport ||
              presentation.RestoreKind !=
                GameAdapterSaveRestoreKind.AtomicDirectorySwap)) ||
            (presentation.Provider ==
                GameAdapterSaveProviderKind.StarRuptureWorldSet &&
             presentation.PresentationKind !=
                SaveProviderPresentationKind.SessionSlotWorldSet))
        {
            throw new InvalidDataException(
                "The save-provider presentation does not match its reviewed provider shape.");
        }
    }

    /// <summary>
    /// Shared by requests and responses; only schema version 1 is accepted.
    /// </summary>
    private static void ValidateEnvelope(
        int schemaVersion,
        Guid requestId)
    {
        if (schemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported pipe protocol schema version {schemaVersion}.");
        }
        // Guid.Empty marks a missing request ID and is refused for requests and responses alike.
        if (requestId == Guid.Empty)
        {
            throw new InvalidDataException(
                "The pipe request ID must not be empty.");
        }
    }

    /// <summary>
    /// Checks the profile ID and path of the world-migration operations; the path is not opened or
    /// checked for existence.
    /// </summary>
    private static void ValidateMigrationPath(
        Guid profileId,
        string? path,
        string description)
    {
        if (profileId == Guid.Empty)
        {
            throw new InvalidDataException(
                "The request profile ID must not be empty.");
        }
        // Path.IsPathFullyQualified refuses relative paths and, on Windows, drive-relative ones
        // such as "C:data", while "C:\data" passes.
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException(
                $"The migration {description} must be a fully qualified path.");
        }
    }

    /// <summary>
    /// Ties a world-import settings token to the list of setting IDs it applies to.
    /// </summary>
    private static void ValidateWorldImportSettingsSelection(
        string? token,
        IReadOnlyList<string>? selectedSettingIds)
    {
        // A null list is treated like an empty one.
        IReadOnlyList<string> selections =
            selectedSettingIds ?? Array.Empty<string>();
        // With no selection the token must be absent too, so a token on its own is refused.
        if (selections.Count == 0)
        {
            if (token is not null)
            {
                throw new InvalidDataException(
                    "A world-import settings token is valid only with an explicit setting selection.");
            }
            return;
        }
        // A selection needs at most six distinct IDs and a 64-character token of digits and
        // uppercase A to F; lowercase hex is refused here, unlike in the catalog and update
        // tokens.
        if (selections.Count > 6 ||
            selections.Distinct(StringComparer.Ordinal).Count() !=
                selections.Count ||
            token is null || token.Length != 64 ||
            token.Any(character => character is not
                ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
        {
            throw new InvalidDataException(
                "World-import settings require a bounded explicit selection and the exact canonical preview token.");
        }

        // Only these six setting IDs may be selected, compared ordinally, so their case must
        // match.
        string[] allowed =
        [
            "server-name", "world-name", "password", "max-players",
            "use-direct-connection", "direct-connection-port"
        ];
        if (selections.Any(settingId =>
                !allowed.Contains(settingId, StringComparer.Ordinal)))
        {
            throw new InvalidDataException(
                "The world-import settings selection contains an unsupported field.");
        }
    }

    /// <summary>
    /// Bounds the text only: 1 to 64 characters, not all whitespace and with no control characters;
    /// the version format itself is not parsed.
    /// </summary>
    private static void ValidateBoundedVersion(string version,
        string description)
    {
        if (string.IsNullOrWhiteSpace(version) || version.Length > 64 ||
            version.Any(char.IsControl))
        {
            throw new InvalidDataException($"The {description} is invalid.");
        }
    }

    /// <summary>
    /// Checks that a root is a non-blank absolute path of at most 1024 characters without control
    /// characters, and then that Path.GetFullPath accepts it.
    /// </summary>
    private static void ValidatePortableRoot(string root, string description)
    {
        if (string.IsNullOrWhiteSpace(root) || root.Length > 1024 ||
            root.Any(char.IsControl) || !Path.IsPathFullyQualified(root))
        {
            throw new InvalidDataException(
                $"The {description} must be a bounded fully qualified path.");
        }
        try
        {
            // The normalized path is discarded, so the call serves only as a check.
            _ = Path.GetFullPath(root);
        }
        catch (Exception exception) when (exception is ArgumentException or
            NotSupportedException or PathTooLongException)
        {
            // Only the three exception types listed in the filter are converted; any other
            // exception propagates.
            throw new InvalidDataException(
                $"The {description} is invalid.", exception);
        }
    }

    /// <summary>
    /// Checks each package setup entry the way SaveServerSettings does, but with a 256-character
    /// value limit and no count limit; both callers apply a cap of 16 entries before calling.
    /// </summary>
    private static void ValidateSetupValues(
        IReadOnlyDictionary<string, string>? settings)
    {
        // A null dictionary is replaced by an empty one, so the loop simply runs zero times.
        foreach (KeyValuePair<string, string> setting in
            settings ?? new Dictionary<string, string>(StringComparer.Ordinal))
        {
            // IsForbiddenSettingName runs last, on a key already known to hold only lowercase
            // letters, digits and hyphens.
            if (string.IsNullOrWhiteSpace(setting.Key) ||
                setting.Key.Length > 64 ||
                setting.Key.Any(character => character is not
                    ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')) ||
                setting.Value is null || setting.Value.Length > 256 ||
                setting.Value.Any(char.IsControl) ||
                IsForbiddenSettingName(setting.Key))
            {
                throw new InvalidDataException(
                    "Package setup values must be bounded package-defined fields; only the exact local password fields are permitted to carry credentials.");
            }
        }
    }

    /// <summary>
    /// A key is forbidden when it contains password, secret, token, key or invite, unless it is
    /// exactly password or admin-password or a package credential field name. For example
    /// "max-players" is allowed, "server-password" is allowed as a credential field, and
    /// "smtp-password" and "invite-code" are forbidden.
    /// </summary>
    private static bool IsForbiddenSettingName(string key) =>
        !key.Equals("password", StringComparison.OrdinalIgnoreCase) &&
        !key.Equals("admin-password", StringComparison.OrdinalIgnoreCase) &&
        !IsPackageCredentialFieldName(key) &&
        (key.Contains("password", StringComparison.OrdinalIgnoreCase) ||
         key.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
         key.Contains("token", StringComparison.OrdinalIgnoreCase) ||
         key.Contains("key", StringComparison.OrdinalIgnoreCase) ||
         key.Contains("invite", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A credential field name ends in -password, -token or -key after its last hyphen, and the
    /// part before that hyphen names none of the listed owners and contains none of secret, invite,
    /// password, token or key.
    /// </summary>
    private static bool IsPackageCredentialFieldName(string key)
    {
        int separator = key.LastIndexOf('-');
        // A key with no hyphen, or whose last hyphen is its first character, has no prefix and so
        // is not a credential field name.
        if (separator <= 0)
        {
            return false;
        }
        // Splitting at the last hyphen means "game-admin-token" gives the prefix "game-admin" and
        // the suffix "token", and that key is accepted.
        string prefix = key[..separator];
        string suffix = key[(separator + 1)..];
        // Owner names are matched as substrings, so a prefix such as "webhook" counts as
        // containing "web"; "webhook-token" is then not a credential field and is forbidden.
        string[] owners =
        [
            "portal", "web", "discord", "smtp", "mail", "offsite",
            "licence", "license", "signing", "peldedex"
        ];
        bool credentialSuffix = suffix is "password" or "token" or "key";
        // The prefix tests use ordinal, case-sensitive matching; both callers pass only keys
        // already limited to lowercase characters, so the result matches the case-insensitive
        // tests in IsForbiddenSettingName.
        return credentialSuffix && !owners.Any(owned =>
            prefix.Contains(owned, StringComparison.Ordinal)) &&
            !prefix.Contains("secret", StringComparison.Ordinal) &&
            !prefix.Contains("invite", StringComparison.Ordinal) &&
            !prefix.Contains("password", StringComparison.Ordinal) &&
            !prefix.Contains("token", StringComparison.Ordinal) &&
            !prefix.Contains("key", StringComparison.Ordinal);
    }

    /// <summary>
    /// Shared by the save and test branches; the test branch passes a copy with Enabled set to
    /// false.
    /// </summary>
    private static void ValidateRemotePortalConfiguration(
        RemotePortalConfiguration configuration)
    {
        try
        {
            // Only ArgumentException is caught and rewrapped with a general message; other
            // exception types pass through.
            RemotePortalConfigurationValidator.NormalizeAndValidate(
                configuration);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "The remote portal configuration is invalid.",
                exception);
        }
    }
}
