/*
 * Checks pipe requests, pipe responses and save-provider presentation metadata, returning normally
 * when a value fits its contract and otherwise throwing, mostly InvalidDataException. Requests and
 * responses first pass a shared envelope check. A request is then dispatched on its operation to
 * payload-specific rules, and an ExecuteCompatible wrapper is unpacked so its inner request is
 * validated by one recursive call. Private helpers hold the rules repeated across operations:
 * versions, portable roots, migration paths, world-import setting selections and credential-like
 * setting names. No state is kept, so calls need no order, and several external validators'
 * exceptions are rewrapped with the original kept as the inner exception.
 */
using System.Collections.Generic;
using System.IO;
using Peldedex.Core.Feedback;
using Peldedex.Core.Power;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Performs typed and lifecycle-aware validation of every bounded pipe request and response.
/// </summary>
public static class PipeContractValidator
{
    /// <summary>
    /// Validates a request envelope and its operation-specific payload shape.
    /// </summary>
    public static void Validate(PipeRequest request)
    {
        // Null is refused with ArgumentNullException before any field is read. The envelope rules
        // run before the operation check, so a bad schema version is reported even when the
        // operation is also bad.
        ArgumentNullException.ThrowIfNull(request);
        ValidateEnvelope(request.SchemaVersion, request.RequestId);

        // Enum.IsDefined rejects numeric values that have no named member, such as a cast integer
        // sent over the pipe, so the dispatch below only sees declared operations. Unknown is a
        // declared member but is still refused here.
        if (request.Operation == PipeOperation.Unknown || !Enum.IsDefined(request.Operation))
        {
            throw new InvalidDataException("The pipe request operation is invalid.");
        }

        // A compatible request wraps another operation. The wrapper's own version, root and
        // revision are checked first, and its inner operation is then validated as an ordinary
        // request.
        if (request.Operation == PipeOperation.ExecuteCompatible)
        {
            var envelope = request.GetRequiredPayload<ExecuteCompatiblePayload>();
            // The client version must be non-blank, at most 64 characters and free of control
            // characters. The portable root must be a fully qualified path of at most 1024
            // characters that GetFullPath accepts.
            ValidateBoundedVersion(envelope.ClientVersion, "client version");
            ValidatePortableRoot(
                envelope.ClientPortableRootPath,
                "client portable root");
            // Zero and negative revisions are both rejected, so 1 is the smallest accepted value.
            if (envelope.ClientContractRevision <= 0)
            {
                throw new InvalidDataException(
                    "The client contract revision must be positive.");
            }

            // Inner operations that shut the service down, ask for protocol compatibility or are
            // themselves ExecuteCompatible are refused. Because ExecuteCompatible cannot nest, the
            // recursive call below goes at most one level deep.
            if (envelope.InnerOperation is PipeOperation.Unknown
                or PipeOperation.ShutdownService
                or PipeOperation.GetProtocolCompatibility
                or PipeOperation.ExecuteCompatible
                or PipeOperation.ShutdownServiceForReplacement ||
                !Enum.IsDefined(envelope.InnerOperation))
            {
                throw new InvalidDataException(
                    "The compatible request contains a prohibited inner operation.");
            }

            // The inner request reuses the outer schema version and request ID, so the envelope
            // check passes again unchanged and only the inner operation and payload rules add
            // anything. Any exception from the inner check reaches the caller directly.
            Validate(new PipeRequest
            {
                SchemaVersion = request.SchemaVersion,
                RequestId = request.RequestId,
                Operation = envelope.InnerOperation,
                Payload = envelope.InnerPayload
            });
        }
        else if (request.Operation == PipeOperation.ShutdownServiceForReplacement)
        {
            // Replacement identifies both sides: the requesting desktop's version and root, and
            // the service it expects to replace. Each side is checked with the same bounds as the
            // compatible wrapper.
            var replacement = request.GetRequiredPayload<
                ShutdownServiceForReplacementPayload>();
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
            // Guid.Empty means no instance identity was supplied. The expected instance must
            // therefore be a real GUID, alongside a revision of 1 or more.
            if (replacement.ExpectedServiceContractRevision <= 0 ||
                replacement.ExpectedServiceInstanceId == Guid.Empty)
            {
                throw new InvalidDataException(
                    "Service replacement requires a positive contract revision and non-empty instance identity.");
            }

            // This comparison must come after both ValidatePortableRoot calls, because those
            // confirm GetFullPath accepts each root and PathsEqual calls GetFullPath without
            // catching anything. For example, "C:\A\..\B" and "C:\b\" resolve to the same root and
            // are rejected.
            if (PathsEqual(
                replacement.RequestingPortableRootPath,
                replacement.ExpectedServicePortableRootPath))
            {
                throw new InvalidDataException(
                    "Service replacement is only valid between distinct portable roots.");
            }
        }
        else switch (request.Operation)
        {
            // Each of these operations carries only a server ID payload, and the one rule is that
            // its ProfileId is not Guid.Empty.
            case PipeOperation.GetServerProfile:
            case PipeOperation.GetServerStatus:
            case PipeOperation.GetServerLog:
            case PipeOperation.StopServer:
            case PipeOperation.GetServerBackups:
            case PipeOperation.CreateServerBackup:
            case PipeOperation.TestServerConnection:
            case PipeOperation.GetServerTelemetry:
            case PipeOperation.GetServerManagementDetails:
            case PipeOperation.GetServerFirewallStatus:
            case PipeOperation.RemoveServerFirewallRules:
            case PipeOperation.GetServerManagementSummary:
            case PipeOperation.UpdateServerAdapterPackage:
                if (request.GetRequiredPayload<ServerIdPayload>().ProfileId == Guid.Empty)
                {
                    throw new InvalidDataException(
                        "The request profile ID must not be empty.");
                }

                break;
            // AllowPublicFirewallProfile is nullable, so null means the caller made no choice.
            // Both true and false pass; only a missing answer is rejected.
            case PipeOperation.ApplyServerFirewallRules:
                var firewallPayload =
                    request.GetRequiredPayload<ApplyServerFirewallRulesPayload>();
                if (firewallPayload.ProfileId == Guid.Empty ||
                    !firewallPayload.AllowPublicFirewallProfile.HasValue)
                {
                    throw new InvalidDataException(
                        "Applying Windows Firewall rules requires a profile ID and explicit Public-profile consent state.");
                }

                break;
            case PipeOperation.ExportWorlds:
                // World export needs only a non-empty profile ID at this level.
                var exportPayload = request.GetRequiredPayload<ExportWorldsPayload>();
                if (exportPayload.ProfileId == Guid.Empty)
                {
                    throw new InvalidDataException(
                        "The world-export profile ID must not be empty.");
                }

                break;
            // StartServer applies inline the same two rules that ValidateTransientPassword applies
            // for RestartServer: a non-empty profile ID and a TransientPassword of null. Even an
            // empty string password is rejected.
            case PipeOperation.StartServer:
                var startPayload = request.GetRequiredPayload<StartServerPayload>();
                if (startPayload.ProfileId == Guid.Empty)
                {
                    throw new InvalidDataException(
                        "The request profile ID must not be empty.");
                }

                if (startPayload.TransientPassword is not null)
                {
                    throw new InvalidDataException(
                        "The retired transient-password field must be null. Peldedex uses the saved local package setting.");
                }

                break;
            case PipeOperation.RestartServer:
                var restartPayload = request.GetRequiredPayload<RestartServerPayload>();
                ValidateTransientPassword(restartPayload.ProfileId, restartPayload.TransientPassword);
                break;
            case PipeOperation.WebServerAction:
                // Enum.IsDefined on the action rejects integer values that have no named member,
                // in addition to the empty-profile check.
                var webActionPayload = request.GetRequiredPayload<WebServerActionPayload>();
                if (webActionPayload.ProfileId == Guid.Empty ||
                    !Enum.IsDefined(webActionPayload.Action))
                {
                    throw new InvalidDataException("The Web server action request is invalid.");
                }

                break;
            case PipeOperation.RestoreServerBackup:
                var restorePayload = request.GetRequiredPayload<RestoreServerBackupPayload>();
                if (restorePayload.ProfileId == Guid.Empty)
                {
                    throw new InvalidDataException("The request profile ID must not be empty.");
                }

                // Comparing the ID with Path.GetFileName of itself rejects anything that contains
                // a directory separator. For example, "..\other.zip" yields "other.zip", which
                // differs, so it fails. Length is capped at 128 and control characters are
                // refused.
                if (string.IsNullOrWhiteSpace(restorePayload.BackupId) ||
                    restorePayload.BackupId.Length > 128 ||
                    !string.Equals(
                        Path.GetFileName(restorePayload.BackupId),
                        restorePayload.BackupId,
                        StringComparison.Ordinal) ||
                    restorePayload.BackupId.Any(char.IsControl))
                {
                    throw new InvalidDataException(
                        "The backup ID must be a bounded direct-child file name.");
                }

                // The world ID is optional. When given, it must be exactly 32 characters, each
                // accepted by Uri.IsHexDigit, which allows both upper and lower case.
                if (restorePayload.SelectedWorldId is not null &&
                    (restorePayload.SelectedWorldId.Length != 32 ||
                     !restorePayload.SelectedWorldId.All(Uri.IsHexDigit)))
                {
                    throw new InvalidDataException(
                        "The selected WindRose world ID must be a 32-character hexadecimal identifier.");
                }

                break;
            case PipeOperation.SaveServerProfile:
                var savePayload = request.GetRequiredPayload<SaveServerProfilePayload>();
                // Only ProfileValidationException is caught and rewrapped here; any other
                // exception type from the profile validator passes through unchanged.
                try
                {
                    Configuration.ServerProfileValidator.ValidateAndThrow(savePayload.Profile);
                }
                catch (Configuration.ProfileValidationException exception)
                {
                    throw new InvalidDataException("The server profile payload is invalid.", exception);
                }

                break;
            case PipeOperation.SaveServerSettings:
                var settingsPayload = request.GetRequiredPayload<SaveServerSettingsPayload>();
                // Settings must be known to be non-null before Count is read, so this null test
                // has to stay ahead of the count check.
                if (settingsPayload.ProfileId == Guid.Empty || settingsPayload.Settings is null)
                {
                    throw new InvalidDataException(
                        "Saving server settings requires a profile ID and settings collection.");
                }

                var settingCount = settingsPayload.Settings.Count;
                // The range is inclusive: one setting and 32 settings pass, while zero and 33
                // fail.
                if (settingCount is < 1 or > 32)
                {
                    throw new InvalidDataException(
                        "One to 32 package-defined settings must be supplied.");
                }

                foreach (var setting in settingsPayload.Settings)
                {
                    // Each key is 1-64 characters drawn from lowercase a-z, digits and hyphen.
                    // Each value is non-null, at most 512 characters and free of control
                    // characters. Credential-like keys fail through IsForbiddenSettingName, except
                    // the exact password names it allows.
                    if (string.IsNullOrWhiteSpace(setting.Key) || setting.Key.Length > 64 ||
                        !setting.Key.All(static character =>
                            character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-') ||
                        setting.Value is null || setting.Value.Length > 512 ||
                        setting.Value.Any(char.IsControl) || IsForbiddenSettingName(setting.Key))
                    {
                        throw new InvalidDataException(
                            "Server settings must be bounded package-defined values; only the exact local password fields are permitted to carry credentials.");
                    }
                }

                break;
            case PipeOperation.DiscoverWorldSources:
                var discoverPayload =
                    request.GetRequiredPayload<DiscoverWorldSourcesPayload>();
                // Discovery needs only a profile and an absolute search directory;
                // ValidateMigrationPath does not check that the directory exists.
                ValidateMigrationPath(
                    discoverPayload.ProfileId,
                    discoverPayload.SearchDirectory,
                    "search directory");
                break;
            case PipeOperation.ImportWorlds:
                // Folder import and archive import share both checks: the path rule, and the
                // optional settings selection with its preview token.
                var importPayload = request.GetRequiredPayload<ImportWorldsPayload>();
                ValidateMigrationPath(
                    importPayload.ProfileId,
                    importPayload.SourceDataDirectory,
                    "source data directory");
                ValidateWorldImportSettingsSelection(
                    importPayload.SettingsSuggestionToken,
                    importPayload.ApplySettingIds);
                break;
            case PipeOperation.PreviewWorldArchive:
                var previewArchivePayload =
                    request.GetRequiredPayload<PreviewWorldArchivePayload>();
                // Preview takes only the profile and archive path, with no settings selection to
                // check.
                ValidateMigrationPath(
                    previewArchivePayload.ProfileId,
                    previewArchivePayload.ArchivePath,
                    "world archive");
                break;
            case PipeOperation.ImportWorldArchive:
                var importArchivePayload =
                    request.GetRequiredPayload<ImportWorldArchivePayload>();
                ValidateMigrationPath(
                    importArchivePayload.ProfileId,
                    importArchivePayload.ArchivePath,
                    "world archive");
                ValidateWorldImportSettingsSelection(
                    importArchivePayload.SettingsSuggestionToken,
                    importArchivePayload.ApplySettingIds);
                break;
            case PipeOperation.RemoveGame:
                var removePayload = request.GetRequiredPayload<RemoveGamePayload>();
                // The confirmation comparison is ordinal, so "remove", or "REMOVE" with a trailing
                // space, is refused. Only the exact five uppercase letters pass.
                if (removePayload.ProfileId == Guid.Empty ||
                    !string.Equals(
                        removePayload.Confirmation,
                        "REMOVE",
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "Removing a game requires a profile ID and the exact confirmation REMOVE.");
                }

                break;
            case PipeOperation.AddGameServer:
                var addPayload = request.GetRequiredPayload<AddGameServerPayload>();
                // The package ID uses the same character set as setting keys (lowercase letters,
                // digits and hyphen) and is limited to 64 characters.
                if (string.IsNullOrWhiteSpace(addPayload.PackageId) ||
                    addPayload.PackageId.Length > 64 ||
                    addPayload.PackageId.Any(static character =>
                        character is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
                {
                    throw new InvalidDataException(
                        "A bounded lowercase built-in package ID is required.");
                }

                // A null display name is allowed and means none was given. A supplied name must be
                // non-blank, at most 128 characters and free of control characters.
                if (addPayload.DisplayName is not null &&
                    (string.IsNullOrWhiteSpace(addPayload.DisplayName) ||
                     addPayload.DisplayName.Length > 128 ||
                     addPayload.DisplayName.Any(char.IsControl)))
                {
                    throw new InvalidDataException(
                        "The optional server display name is invalid.");
                }

                // Up to 16 setup values are accepted. A null dictionary is replaced by an empty
                // one in the loop below, so it passes.
                if (addPayload.Settings is not null && addPayload.Settings.Count > 16)
                {
                    throw new InvalidDataException("Too many package setup values were supplied.");
                }

                foreach (var setting in addPayload.Settings ??
                         new Dictionary<string, string>(StringComparer.Ordinal))
                {
                    // The key rules match those for saved server settings, but values are capped
                    // at 256 characters instead of 512.
                    if (string.IsNullOrWhiteSpace(setting.Key) || setting.Key.Length > 64 ||
                        setting.Key.Any(static character =>
                            character is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-')) ||
                        setting.Value is null || setting.Value.Length > 256 ||
                        setting.Value.Any(char.IsControl) || IsForbiddenSettingName(setting.Key))
                    {
                        throw new InvalidDataException(
                            "Package setup values must be bounded package-defined fields; only the exact local password fields are permitted to carry credentials.");
                    }
                }

                break;
            case PipeOperation.ReorderServers:
                var reorderPayload = request.GetRequiredPayload<ReorderServersPayload>();
                // Distinct().Count() equal to Count means no GUID appears twice; for example,
                // three IDs of which two match give a distinct count of 2 and are rejected. The
                // list must hold 1 to 64 IDs, none of them empty.
                if (reorderPayload.ProfileIds is null ||
                    reorderPayload.ProfileIds.Count is < 1 or > 64 ||
                    reorderPayload.ProfileIds.Any(id => id == Guid.Empty) ||
                    reorderPayload.ProfileIds.Distinct().Count() !=
                        reorderPayload.ProfileIds.Count)
                {
                    throw new InvalidDataException(
                        "Server order requires one to 64 distinct non-empty profile IDs.");
                }

                break;
            case PipeOperation.PrepareBackupDownload:
                var downloadPayload = request.GetRequiredPayload<PrepareBackupDownloadPayload>();
                // The BackupId follows the same direct-child name rules as restore, together with
                // a non-empty profile ID.
                if (downloadPayload.ProfileId == Guid.Empty ||
                    string.IsNullOrWhiteSpace(downloadPayload.BackupId) ||
                    downloadPayload.BackupId.Length > 128 ||
                    !string.Equals(
                        Path.GetFileName(downloadPayload.BackupId),
                        downloadPayload.BackupId,
                        StringComparison.Ordinal) ||
                    downloadPayload.BackupId.Any(char.IsControl))
                {
                    throw new InvalidDataException(
                        "A backup download requires a profile ID and bounded direct-child backup ID.");
                }

                break;
            case
                PipeOperation.InstallGamePackage or
                PipeOperation.CancelGamePackageInstallation or
                PipeOperation.PauseGamePackageInstallation:
                var profileId = request.Operation == PipeOperation.InstallGamePackage
                    ? request.GetRequiredPayload<InstallGamePackagePayload>().ProfileId
                    : request.GetRequiredPayload<ServerIdPayload>().ProfileId;
                if (profileId == Guid.Empty)
                {
                    throw new InvalidDataException(
                        "The request profile ID must not be empty.");
                }
                break;
            case PipeOperation.SetScheduleOverride:
                var overridePayload = request.GetRequiredPayload<
                    SetScheduleOverridePayload>();
                try
                {
                    // The normalizer's result is discarded. It is called so that any
                    // ArgumentException from it, from the duration policy or from the two checks
                    // below reaches the catch and is rewrapped as InvalidDataException.
                    Persistence.PortableHostScheduleStore.NormalizeOverrideReason(
                        overridePayload.Reason);
                    ScheduleOverrideDurationPolicy.Validate(overridePayload.DurationHours);
                    // These two checks accept disabled with no duration and no All Night, enabled
                    // with a duration, or enabled with All Night. Enabled with neither is not
                    // rejected by these two checks.
                    if (!overridePayload.Enabled &&
                        (overridePayload.DurationHours.HasValue || overridePayload.AllNight))
                    {
                        throw new ArgumentException(
                            "A disabled schedule override cannot have a duration or All Night mode.");
                    }

                    if (overridePayload.AllNight &&
                        overridePayload.DurationHours.HasValue)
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

                break;
            case PipeOperation.RunMissedHostSchedule:
                var missedPayload = request.GetRequiredPayload<
                    RunMissedHostSchedulePayload>();
                // A default value for either the local date or the decision time means the caller
                // did not say which previous decision it confirms. Both must be set, along with
                // Confirmed.
                if (!missedPayload.Confirmed ||
                    missedPayload.ExpectedLocalDate == default ||
                    missedPayload.ExpectedDecisionAtUtc == default)
                {
                    throw new InvalidDataException(
                        "Running a missed schedule requires explicit confirmation and the exact previous decision identity.");
                }
                break;
            case PipeOperation.SetHostSchedule:
                var schedulePayload = request.GetRequiredPayload<SetHostSchedulePayload>();
                // The wake mode is checked before the candidate configuration is built, so an
                // undefined mode never reaches it.
                if (!Enum.IsDefined(schedulePayload.WakeMode))
                {
                    throw new InvalidDataException("The selected host wake mode is invalid.");
                }
                // The candidate copies the payload's times and flags into a schedule
                // configuration. Only the time window below is checked on it, and it is not kept
                // after this case.
                var candidate = new HostSleepScheduleConfiguration
                {
                    AllDay = schedulePayload.AllDay,
                    WakeMode = schedulePayload.WakeMode,
                    ExternalWakeTargetLocalTime = schedulePayload.WakeLocalTime,
                    SleepLocalTime = schedulePayload.SleepLocalTime
                };
                try
                {
                    // When AllDay is set, the two times are not checked at all.
                    if (!candidate.AllDay)
                    {
                        // wakeMinute holds the sleep time and sleepMinute holds the wake target,
                        // each as minutes after midnight. The window is the minutes from the wake
                        // target forward to sleep, wrapping at 1440. For example, wake 07:00 (420)
                        // and sleep 23:00 (1380) give 960 and pass; wake 23:30 (1410) and sleep
                        // 00:15 (15) give 45 and fail.
                        int wakeMinute =
                            candidate.SleepLocalTime.Hour * 60 +
                            candidate.SleepLocalTime.Minute;
                        int sleepMinute =
                            candidate.ExternalWakeTargetLocalTime.Hour * 60 +
                            candidate.ExternalWakeTargetLocalTime.Minute;
                        int window = ((wakeMinute - sleepMinute) + 1440) % 1440;
                        if (window < 60)
                        {
                            throw new ArgumentException(
                                "Wake must precede sleep by at least one hour.");
                        }
                    }
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException(
                        "The host schedule request is invalid.",
                        exception);
                }

                break;
            case PipeOperation.SetWindowsSleepTimeout:
                var timeoutPayload = request.GetRequiredPayload<
                    SetWindowsSleepTimeoutPayload>();
                // Each timeout is optional on its own, but a request with neither is refused.
                if (timeoutPayload.AcTimeoutMinutes is null &&
                    timeoutPayload.DcTimeoutMinutes is null)
                {
                    throw new InvalidDataException(
                        "At least one Windows inactivity sleep timeout must be supplied.");
                }
                // 525600 is 365 × 24 × 60, the minutes in a non-leap year. A null timeout does not
                // match the pattern, so an omitted value passes this bound.
                if (timeoutPayload.AcTimeoutMinutes is > 525600 ||
                    timeoutPayload.DcTimeoutMinutes is > 525600)
                {
                    throw new InvalidDataException(
                        "Windows inactivity sleep timeouts must not exceed one year.");
                }
                break;
            case PipeOperation.SaveRemotePortalConfiguration:
                var portalPayload = request.GetRequiredPayload<SaveRemotePortalConfigurationPayload>();
                // The configuration is checked first, through the helper that rewraps its
                // InvalidDataException.
                ValidateRemotePortalConfiguration(portalPayload.Configuration);
                // A null ApiKey means no new key is sent and skips the length check. A supplied
                // key must be 16 to 512 characters with no control characters.
                if (portalPayload.ApiKey is string portalApiKey &&
                    (portalApiKey.Length is < 16 or > 512 ||
                     portalApiKey.Any(char.IsControl)))
                {
                    throw new InvalidDataException(
                        "The remote portal API key must contain 16-512 non-control characters.");
                }

                // Clearing and replacing the key are mutually exclusive: ClearApiKey together with
                // any non-null ApiKey fails, even when that key is valid.
                if (portalPayload.ClearApiKey && portalPayload.ApiKey is not null)
                {
                    throw new InvalidDataException(
                        "A remote portal API key cannot be replaced and cleared in one request.");
                }
                break;
            case PipeOperation.SaveDiscordConfiguration:
                var discordPayload = request.GetRequiredPayload<Discord.SaveDiscordConfigurationPayload>();
                try
                {
                    // Only ArgumentException from the configuration validator is caught and
                    // rewrapped. The token and list bounds below are checked separately after it.
                    Discord.DiscordConfigurationValidator.NormalizeAndValidate(
                        discordPayload.Configuration);
                }
                catch (ArgumentException exception)
                {
                    throw new InvalidDataException(
                        "The Discord configuration is invalid.",
                        exception);
                }

                // Each null-conditional comparison is false when its value is null, so an omitted
                // token or list passes. The limits are 256 token characters, 64 webhook URLs, 32
                // channels, 32 guilds and 64 mutating users. A clear flag combined with a new
                // token is refused.
                if ((discordPayload.ClearBotToken && discordPayload.BotToken is not null) ||
                    discordPayload.BotToken?.Length > 256 ||
                    discordPayload.WebhookUrls?.Count > 64 ||
                    discordPayload.AllowedChannelIds?.Count > 32 ||
                    discordPayload.AllowedGuildIds?.Count > 32 ||
                    discordPayload.AllowedMutatingUserIds?.Count > 64)
                {
                    throw new InvalidDataException(
                        "The Discord secret configuration is invalid.");
                }
                break;
            case PipeOperation.TestRemotePortalConnection:
                var portalTestPayload =
                    request.GetRequiredPayload<TestRemotePortalConnectionPayload>();
                // The with expression validates a copy whose Enabled is false, leaving the
                // caller's payload unchanged. The test configuration is therefore checked the way
                // the validator checks a disabled configuration.
                ValidateRemotePortalConfiguration(portalTestPayload.Configuration with
                {
                    Enabled = false
                });
                // The key follows the same 16-512 non-control rule as saving; there is no clear
                // flag here to conflict with.
                if (portalTestPayload.ApiKey is string portalTestApiKey &&
                    (portalTestApiKey.Length is < 16 or > 512 ||
                     portalTestApiKey.Any(char.IsControl)))
                {
                    throw new InvalidDataException(
                        "The remote portal API key must contain 16-512 non-control characters.");
                }
                break;
            case PipeOperation.GetManagedPortsStatus:
                // The payload is optional. When present, it must still read as the expected type,
                // and the value returned is discarded.
                if (request.Payload is not null)
                {
                    request.GetRequiredPayload<GetManagedPortsStatusPayload>();
                }

                break;
            case PipeOperation.SaveManagedPortsConfiguration:
                var portsPayload = request.GetRequiredPayload<SaveManagedPortsConfigurationPayload>();
                // Unlike several other outside validators used here, exceptions from this call are
                // not rewrapped and reach the caller with their own type.
                ManagedPorts.ManagedPortsConfigurationValidator.NormalizeAndValidate(
                    portsPayload.Value.Configuration);
                break;
            case PipeOperation.ApplyManagedPorts:
                // Only the presence and type of the payload are checked; its contents are not
                // inspected here.
                request.GetRequiredPayload<ApplyManagedPortsPayload>();
                break;
            case PipeOperation.MoveManagedPortsTarget:
                var targetPayload = request.GetRequiredPayload<MoveManagedPortsTargetPayload>();
                if (targetPayload.ProfileId == Guid.Empty ||
                    !System.Net.IPAddress.TryParse(targetPayload.TargetIpv4, out var target) ||
                    target.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    throw new InvalidDataException(
                        "A server ID and IPv4 DD-WRT target are required.");
                }

                break;
            case PipeOperation.TakeOverManagedPortsProfile:
                if (request.GetRequiredPayload<TakeOverManagedPortsProfilePayload>()
                    .ProfileId == Guid.Empty)
                {
                    throw new InvalidDataException(
                        "A server ID is required to take over its managed ports.");
                }

                break;
            case PipeOperation.PreferManagedPortsRouterDriver:
                var driverId = request.GetRequiredPayload<PreferManagedPortsRouterDriverPayload>().DriverId;
                // The ID allows ASCII letters in either case, digits, hyphen and underscore, up to
                // 64 characters. char.IsAsciiLetterOrDigit excludes non-ASCII letters that
                // char.IsLetterOrDigit would accept.
                if (string.IsNullOrWhiteSpace(driverId) ||
                    driverId.Length > 64 ||
                    driverId.Any(static character =>
                        !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
                {
                    throw new InvalidDataException(
                        "A compiled-in router driver ID is required.");
                }

                break;
            case PipeOperation.DeleteOldManagedPortRule:
                var oldRuleDeletion = request.GetRequiredPayload<DeleteOldManagedPortRulePayload>();
                // Exactly one of ExpectedEmptyRow and ExpectedRule must be set: both set fails
                // here, and neither set fails in the else branch. Each choice goes to its own rule
                // check, whose exceptions are not rewrapped.
                if (oldRuleDeletion.ExpectedEmptyRow is not null)
                {
                    if (oldRuleDeletion.ExpectedRule is not null)
                    {
                        throw new InvalidDataException(
                            "Select one router row, not two.");
                    }

                    ManagedPorts.ManagedPortRuleValidator.ValidateEmptyRowDeletion(
                        oldRuleDeletion.ExpectedRouterAddress,
                        oldRuleDeletion.ExpectedEmptyRow);
                }
                else
                {
                    if (oldRuleDeletion.ExpectedRule is null)
                    {
                        throw new InvalidDataException(
                            "Select one inspected router row.");
                    }

                    ManagedPorts.ManagedPortRuleValidator.ValidateDeletion(
                        oldRuleDeletion.ExpectedRouterAddress,
                        oldRuleDeletion.ExpectedRule);
                }

                break;
            case PipeOperation.RecordSatelliteActivity:
                var activity = request.GetRequiredPayload<RecordSatelliteActivityPayload>();
                // ProfileId may be null or empty only for ServerDownload; every other kind needs a
                // non-empty one. A negative byte count or an undefined kind fails for all kinds.
                if (!Enum.IsDefined(activity.Kind) || activity.ByteCount is < 0 ||
                    (activity.Kind != SatelliteActivityKind.ServerDownload &&
                     (activity.ProfileId is null || activity.ProfileId == Guid.Empty)))
                {
                    throw new InvalidDataException(
                        "The Satellite activity record is invalid.");
                }

                break;
            case PipeOperation.SetRemoteStartPassword:
                var remotePassword = request.GetRequiredPayload<SetRemoteStartPasswordPayload>();
                // The password length must be from 1 to 28 inclusive, with no control characters,
                // and the profile ID must be non-empty.
                if (remotePassword.ProfileId == Guid.Empty ||
                    remotePassword.Password.Length is < 1 or > 28 ||
                    remotePassword.Password.Any(char.IsControl))
                {
                    throw new InvalidDataException(
                        "A remote start password requires a profile ID and 1-28 non-control characters.");
                }

                break;
            case PipeOperation.ClearRemoteStartPassword:
                if (request.GetRequiredPayload<ClearRemoteStartPasswordPayload>().ProfileId == Guid.Empty)
                {
                    throw new InvalidDataException(
                        "The request profile ID must not be empty.");
                }

                break;
            case PipeOperation.TestExternalAccess:
                if (request.GetRequiredPayload<TestServerExternalPortPayload>().ProfileId == Guid.Empty)
                {
                    throw new InvalidDataException(
                        "The external-port test profile ID must not be empty.");
                }

                break;
            case PipeOperation.CheckRemotePortalUpdate:
            case PipeOperation.CheckGamePackageCatalogUpdates:
                // Both operations must arrive with a null Payload, and any payload object at all
                // is refused.
                if (request.Payload is not null)
                {
                    throw new InvalidDataException(
                        "Remote Portal update operations do not accept a URL, path, package, or other caller payload.");
                }

                break;
            case PipeOperation.ApplyGamePackageCatalogUpdate:
                var catalogApply = request.GetRequiredPayload<ApplyGamePackageCatalogUpdatePayload>();
                // The token must be exactly 64 lowercase hex characters, so an uppercase 'A'
                // fails. The world-import preview token, by contrast, must be uppercase.
                if (catalogApply.ExpectedUpdateToken is not
                        { Length: 64 } exactCatalogToken ||
                    exactCatalogToken.Any(static character =>
                        character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
                {
                    throw new InvalidDataException(
                        "A package-catalog update requires the exact bounded candidate token returned by the repository check.");
                }

                break;
            case PipeOperation.PreparePeldedexUpdate:
                var updatePreparation = request.GetRequiredPayload<Updates.PreparePeldedexUpdatePayload>();
                // This token follows the same 64-character lowercase hex rule as the catalog
                // update token.
                if (updatePreparation.ExpectedApplyToken is not
                        { Length: 64 } exactApplyToken ||
                    exactApplyToken.Any(static character =>
                        character is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
                {
                    throw new InvalidDataException(
                        "A Peldedex update requires the exact checked signed-update token.");
                }

                break;
            case PipeOperation.SetFeedbackUsage:
                // Only the payload's presence and type are checked.
                request.GetRequiredPayload<Feedback.SetFeedbackUsagePayload>();
                break;
            case PipeOperation.ForgetFeedbackLink:
                // The acknowledgement flag must be true; false refuses the request.
                if (!request.GetRequiredPayload<Feedback.ForgetFeedbackPayload>()
                    .ConfirmRemoteRevocationRequired)
                {
                    throw new InvalidDataException(
                        "Local forget requires acknowledgement that remote revocation remains necessary.");
                }
                break;
            case PipeOperation.CreateFeedbackDiagnosticPreview:
                var reportId = request.GetRequiredPayload<Feedback.CreateFeedbackDiagnosticPreviewPayload>().ReportId;
                // Report IDs must be positive and no larger than
                // FeedbackWebClient.JavaScriptMaximumSafeInteger, so zero and negative values
                // fail.
                if (reportId is <= 0 or > Feedback.FeedbackWebClient.JavaScriptMaximumSafeInteger)
                {
                    throw new InvalidDataException("Select a valid bug report for the diagnostic preview.");
                }
                break;
            case PipeOperation.ReadFeedbackDiagnosticPreview:
                var pagePayload = request.GetRequiredPayload<Feedback.
                    ReadFeedbackDiagnosticPreviewPayload>();
                // 2097152 is 2 × 1024 × 1024. Offsets from 0 up to and including that value pass,
                // and the preview ID must be non-empty.
                if (pagePayload.PreviewId == Guid.Empty ||
                    pagePayload.Offset is < 0 or > 2097152)
                {
                    throw new InvalidDataException(
                        "The diagnostic preview page request is invalid.");
                }
                break;
            case PipeOperation.UploadFeedbackDiagnostic:
                var upload = request.GetRequiredPayload<Feedback.
                    UploadFeedbackDiagnosticPayload>();
                // The upload must restate what it approves: the preview ID, a report ID in the
                // same range as the preview request, a 64-character lowercase hex SHA-256, a byte
                // count from 1 to 2097152, and Consent set to true. The preview offset allows 0,
                // but the upload byte count does not.
                if (upload.PreviewId == Guid.Empty ||
                    upload.ReportId is <= 0 or > Feedback.FeedbackWebClient.
                        JavaScriptMaximumSafeInteger ||
                    upload.ExpectedSha256 is not { Length: 64 } ||
                    upload.ExpectedSha256.Any(c =>
                        !((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) ||
                    upload.ExpectedBytes is < 1 or > 2097152 ||
                    !upload.Consent)
                {
                    throw new InvalidDataException(
                        "Upload requires the exact reviewed preview and explicit approval.");
                }
                break;
            case PipeOperation.CheckFeedbackDiagnosticSubmission:
                // The submission ID check is delegated to FeedbackProtocol.IsUuid, and a false
                // result becomes InvalidDataException.
                if (!Feedback.FeedbackProtocol.IsUuid(
                     request.GetRequiredPayload<Feedback.
                        CheckFeedbackDiagnosticSubmissionPayload>().SubmissionId))
                {
                    throw new InvalidDataException("The diagnostic submission identity is invalid.");
                }
                break;
            case PipeOperation.AcknowledgeFeedbackDiagnosticUncertainty:
                // The website-check flag must be true before the request is accepted.
                if (!request.GetRequiredPayload<Feedback.
                    AcknowledgeFeedbackDiagnosticUncertaintyPayload>().ConfirmWebsiteChecked)
                {
                    throw new InvalidDataException(
                        "An unknown upload requires an explicit website check before preparing another.");
                }
                break;
            // Any declared operation without its own case above must arrive with no payload. A
            // payload sent to such an operation is reported with the operation's name.
            default:
                if (request.Payload is not null)
                {
                    throw new InvalidDataException(
                        $"Operation '{request.Operation}' does not accept a payload.");
                }

                break;
        }
    }

    /// <summary>
    /// Used only by RestartServer; StartServer repeats the same two checks inline with the same
    /// messages.
    /// </summary>
    private static void ValidateTransientPassword(Guid profileId, string? password)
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
    /// Validates a successful response or failure response and its operation-specific result shape.
    /// </summary>
    public static void Validate(PipeResponse response)
    {
        // Responses share the envelope rules with requests: schema version 1 and a non-empty
        // request ID.
        ArgumentNullException.ThrowIfNull(response);
        ValidateEnvelope(response.SchemaVersion, response.RequestId);

        // Success and Error must agree: success with an error fails, and failure without one
        // fails. After both checks, an error is present exactly when the response failed.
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

        // Blank messages, such as "" or spaces only, are refused for any error that is present.
        if (response.Error is not null && string.IsNullOrWhiteSpace(response.Error.Message))
        {
            throw new InvalidDataException(
                "A pipe error message must not be empty.");
        }
    }

    /// <summary>
    /// Rejects a service catalog whose presentation metadata is outside the fixed
    /// package-defined shape.
    /// </summary>
    public static void Validate(SaveProviderPresentation presentation)
    {
        ArgumentNullException.ThrowIfNull(presentation);
        // ArchiveKind is compared ordinally with "Zip", so "zip" or "ZIP" fails, as does any enum
        // value that has no named member.
        if (!Enum.IsDefined(presentation.Provider) ||
            !Enum.IsDefined(presentation.RestoreKind) ||
            !Enum.IsDefined(presentation.PresentationKind) ||
            !string.Equals(presentation.ArchiveKind, "Zip", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The save-provider presentation contains an unsupported value.");
        }

        // Three rules apply here. Signed-plan data must use provider None, with no world counts
        // and no directory import. Session-slot world sets must use the world-set provider, with
        // known counts, no directory import and atomic directory swap restore. That world-set
        // provider may appear only with session-slot presentation. Any other combination passes
        // once the enum checks succeed.
        if ((presentation.PresentationKind ==
                SaveProviderPresentationKind.SignedPlanSaveData &&
                (presentation.Provider != Peldedex.Core.Packages.GameAdapterSaveProviderKind.None ||
                 presentation.WorldCountsKnown || presentation.SupportsDirectoryImport)) ||
            (presentation.PresentationKind ==
                SaveProviderPresentationKind.SessionSlotWorldSet &&
                (presentation.Provider !=
                    Peldedex.Core.Packages.GameAdapterSaveProviderKind.StarRuptureWorldSet ||
                 !presentation.WorldCountsKnown ||
                 presentation.SupportsDirectoryImport ||
                 presentation.RestoreKind !=
                     Peldedex.Core.Packages.GameAdapterSaveRestoreKind.AtomicDirectorySwap)) ||
            (presentation.Provider ==
                    Peldedex.Core.Packages.GameAdapterSaveProviderKind.StarRuptureWorldSet &&
                presentation.PresentationKind !=
                    SaveProviderPresentationKind.SessionSlotWorldSet))
        {
            throw new InvalidDataException(
                "The save-provider presentation does not match its reviewed provider shape.");
        }
    }

    private static void ValidateEnvelope(int schemaVersion, Guid requestId)
    {
        // Request and response validation both call this. Only schema version 1 is accepted, and
        // any other number is refused with that number in the message.
        if (schemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported pipe protocol schema version {schemaVersion}.");
        }

        if (requestId == Guid.Empty)
        {
            throw new InvalidDataException(
                "The pipe request ID must not be empty.");
        }
    }

    private static void ValidateMigrationPath(
        Guid profileId,
        string path,
        string description)
    {
        if (profileId == Guid.Empty)
        {
            throw new InvalidDataException(
                "The request profile ID must not be empty.");
        }

        // IsPathFullyQualified rejects relative forms that would resolve against the current
        // directory or drive: "C:\Saves" passes, while "Saves" and "C:Saves" fail. Whether the
        // path exists is not checked.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            throw new InvalidDataException(
                $"The migration {description} must be a fully qualified path.");
        }
    }

    private static void ValidateWorldImportSettingsSelection(
        string? token,
        IReadOnlyList<string>? selectedSettingIds)
    {
        // A null selection counts as empty. A token with no selected IDs fails, and with neither
        // token nor IDs the method returns with nothing further checked.
        var selected = selectedSettingIds ?? [];
        if (selected.Count == 0)
        {
            if (token is not null)
            {
                throw new InvalidDataException(
                    "A world-import settings token is valid only with an explicit setting selection.");
            }

            return;
        }

        // Distinct with ordinal comparison catches repeated IDs. The token must be 64 uppercase
        // hex characters, so a lowercase 'a' fails. With six allowed IDs and no repeats, the limit
        // of six matches the list below.
        if (selected.Count > 6 ||
            selected.Distinct(StringComparer.Ordinal).Count() != selected.Count ||
            token is not { Length: 64 } ||
            token.Any(character => character is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))))
        {
            throw new InvalidDataException(
                "World-import settings require a bounded explicit selection and the exact canonical preview token.");
        }

        string[] allowed =
        [
            "server-name",
            "world-name",
            "password",
            "max-players",
            "use-direct-connection",
            "direct-connection-port"
        ];
        // Selected IDs are matched ordinally against the six allowed names, so "Server-Name" fails
        // even though "server-name" is allowed.
        if (selected.Any(settingId =>
                !allowed.Contains(settingId, StringComparer.Ordinal)))
        {
            throw new InvalidDataException(
                "The world-import settings selection contains an unsupported field.");
        }
    }

    private static void ValidateBoundedVersion(string version, string description)
    {
        // Accepted versions are 1 to 64 characters, not all whitespace, with no control
        // characters. The text is not parsed as a version number.
        if (string.IsNullOrWhiteSpace(version) || version.Length > 64 ||
            version.Any(char.IsControl))
        {
            throw new InvalidDataException(
                $"The {description} is invalid.");
        }
    }

    private static void ValidatePortableRoot(string root, string description)
    {
        // The simple checks run first: non-blank, at most 1024 characters, no control characters,
        // and fully qualified.
        if (string.IsNullOrWhiteSpace(root) || root.Length > 1024 ||
            root.Any(char.IsControl) || !Path.IsPathFullyQualified(root))
        {
            throw new InvalidDataException(
                $"The {description} must be a bounded fully qualified path.");
        }

        try
        {
            // GetFullPath is called only to see whether it throws, and its result is discarded.
            // Its listed failures become InvalidDataException, and passing this step is what lets
            // PathsEqual call GetFullPath on the same roots.
            _ = Path.GetFullPath(root);
        }
        catch (Exception exception) when (
            exception is ArgumentException or NotSupportedException or
                PathTooLongException)
        {
            throw new InvalidDataException(
                $"The {description} is invalid.", exception);
        }
    }

    /// <summary>
    /// Trailing separators are trimmed and the comparison ignores case, so "C:\Peldedex\" and
    /// "c:\peldedex" count as the same root.
    /// </summary>
    private static bool PathsEqual(string left, string right)
    {
        // GetFullPath also resolves "." and ".." segments, so "C:\A\..\B" and "C:\B" compare
        // equal. The ignore-case comparison applies whatever the underlying file system's case
        // rules are.
        var normalizedLeft = Path.TrimEndingDirectorySeparator(Path.GetFullPath(left));
        var normalizedRight = Path.TrimEndingDirectorySeparator(Path.GetFullPath(right));
        return string.Equals(
            normalizedLeft, normalizedRight,
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsForbiddenSettingName(string key)
    {
        // The exact names "password" and "admin-password" are allowed. Any other key containing
        // password, secret, token, key or invite is forbidden, ignoring case. For example,
        // "rcon-password" and "join-token" fail, and so does "monkey" because it contains "key".
        return !key.Equals("password", StringComparison.OrdinalIgnoreCase) &&
               !key.Equals("admin-password", StringComparison.OrdinalIgnoreCase) &&
               (key.Contains("password", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("secret", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("token", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("key", StringComparison.OrdinalIgnoreCase) ||
                key.Contains("invite", StringComparison.OrdinalIgnoreCase));
    }

    private static void ValidateRemotePortalConfiguration(Peldedex.Core.RemotePortal.RemotePortalConfiguration configuration)
    {
        // Only InvalidDataException from the portal validator is caught. It is rewrapped with a
        // generic message, and the original is kept as the inner exception.
        try { Peldedex.Core.RemotePortal.RemotePortalConfigurationValidator.NormalizeAndValidate(configuration); }
        catch (InvalidDataException exception) { throw new InvalidDataException("The remote portal configuration is invalid.", exception); }
    }
}
