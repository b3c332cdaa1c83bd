/*
 * Converts service-side results into the web response records for the dashboard, activity history,
 * performance, server tiles, lifecycle actions and world import. Free text is passed through small
 * sanitizers that collapse whitespace, cap length and reject values with slashes or control
 * characters, either by returning a fixed fallback or by dropping the value. Raw error strings are
 * never copied: they are reduced to fixed messages that point to local diagnostics. Server
 * settings reach a tile only through TryCreateVisibleSetting, which shows known or safely named
 * settings in a normalized form and hides the rest. The methods hold no state between calls; where
 * a time is needed they read the current UTC clock.
 */
using System.Linq;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Web;

internal static partial class WebApiPresentation
{
    /// <summary>
    /// Shown in place of a server's raw LastError text by CreateStatus, so only the fact that an
    /// error exists reaches the web client, never its wording.
    /// </summary>
    private const string ServerErrorMessage =
        "The dedicated server reported an error. Open the Operations Center or download diagnostics for local details.";

    /// <summary>
    /// Builds the dashboard payload from results gathered elsewhere. Success and ServiceReady are
    /// always true here. Each availability flag only swaps the fixed state message; the activity
    /// lists are still projected from whatever report is passed. Every Peldedex activity goes
    /// through CreatePeldedexActivity, so dashboard entries and history-page entries get the same
    /// sanitizing and progress rules.
    /// </summary>
    internal static WebDashboardResponse CreateDashboard(
        string version,
        int webPort,
        string computerName,
        IReadOnlyList<WebServerTile> servers,
        PlayerActivityReportResult playerActivity,
        PeldedexActivityReportResult peldedexActivity,
        bool peldedexActivityAvailable = true,
        bool playerActivityAvailable = true) =>
        new(
            Success: true,
            Version: version,
            ComputerName: computerName,
            WebPort: webPort,
            ServiceReady: true,
            Servers: servers,
            PlayerActivity: CreatePlayerActivity(playerActivity),
            PeldedexActivity: peldedexActivity.Activities
                .Select(CreatePeldedexActivity)
                .ToArray(),
            PeldedexActivityState: new(
                peldedexActivityAvailable,
                peldedexActivityAvailable
                    ? "Recent Peldedex activity is available."
                    : "Recent Peldedex activity is temporarily unavailable. Server controls and status remain available."),
            PlayerActivityState: new(
                playerActivityAvailable,
                playerActivityAvailable
                    ? "Player activity is available."
                    : "Player activity is temporarily unavailable. Server controls and status remain available."));

    /// <summary>
    /// Copies the paging figures from the service result unchanged and maps each activity with the
    /// same projection the dashboard uses. No page bounds are checked or recomputed here.
    /// </summary>
    internal static WebPeldedexActivityHistoryPage CreatePeldedexActivityHistoryPage(
        PeldedexActivityHistoryPageResult page) =>
        new(
            true,
            page.PageIndex,
            page.PageSize,
            page.PageCount,
            page.TotalCount,
            page.RetentionDays,
            page.GeneratedAtUtc,
            page.Activities.Select(CreatePeldedexActivity).ToArray());

    /// <summary>
    /// Projects one activity record. The title, message and stop detail go through
    /// SafeActivityText, each with its own length cap and fallback, and the details go through
    /// SafeActivityDetails. Progress is clamped to 0–99 while the status is Running and forced to
    /// 100 for every other status, so a running item never shows as complete: a running 150 becomes
    /// 99, and a stopped 40 becomes 100. The stop fields are null when there is no stop record, and
    /// the empty fallback makes a rejected stop detail appear as an empty string.
    /// </summary>
    private static WebPeldedexActivity CreatePeldedexActivity(PeldedexActivityItem activity) =>
        new(
            activity.ActivityId,
            activity.ProfileId,
            activity.PackageId,
            activity.Operation,
            activity.Origin,
            activity.Status,
            SafeActivityText(activity.Title, 160, "Managed save-data operation"),
            SafeActivityText(
                activity.Message,
                512,
                "Peldedex recorded a managed save-data operation. Review local logs for details."),
            SafeActivityDetails(activity.Details, 4096),
            activity.Status is PeldedexActivityStatus.Running
                ? int.Clamp(activity.ProgressPercent, 0, 99)
                : 100,
            activity.StartedAtUtc,
            activity.UpdatedAtUtc,
            activity.CompletedAtUtc,
            activity.WorldCount,
            activity.FileCount,
            activity.ByteCount,
            activity.SafetyBackupCreated,
            activity.Stop?.CanStop,
            activity.Stop?.Stopping,
            activity.Stop is { } stop
                ? SafeActivityText(stop.Detail, 300, string.Empty)
                : null,
            activity.HasSteamConsole);

    /// <summary>
    /// Sanitizes multi-line detail text and returns null rather than an empty string when nothing
    /// survives, so the client can omit the section.
    /// </summary>
    internal static string? SafeActivityDetails(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Line endings are unified to LF before splitting, so CRLF, a lone CR and LF each count as
        // one break. Within each line, every run of whitespace, tabs included, collapses to one
        // space, and leading and trailing whitespace disappears. A line that still holds a control
        // character, a backslash or a forward slash is dropped whole rather than truncated, which
        // keeps anything path-like out of the output. Blank lines survive as empty strings.
        string[] lines = value
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select(line => string.Join(' ', line.Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)))
            .Where(line => !line.Any(char.IsControl)
                && !line.Contains('\\')
                && !line.Contains('/'))
            .ToArray();
        // Joining restores the line breaks. Trimming newlines only at the ends removes blank lines
        // left before the first kept line or after the last one.
        var result = string.Join("\n", lines).Trim('\n');
        // Repeated replacement caps any run of blank lines at one. For example, a, four newlines,
        // then b becomes a, three newlines, b on the first pass and a, two newlines, b on the
        // second, after which the loop stops.
        while (result.Contains("\n\n\n", StringComparison.Ordinal))
        {
            result = result.Replace("\n\n\n", "\n\n", StringComparison.Ordinal);
        }

        // Reached when every line was dropped, for example when a detail consisted only of file
        // paths.
        if (result.Length == 0)
        {
            return null;
        }

        // Overlong text keeps maximumLength - 1 characters, drops trailing whitespace and adds a
        // single ellipsis character, so the result never exceeds maximumLength. With a cap of
        // 4096, a 5000-character detail becomes at most 4095 characters plus the ellipsis.
        return result.Length <= maximumLength
            ? result
            : result[..(maximumLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Single-line counterpart of SafeActivityDetails. It never returns null; instead it swaps the
    /// whole value for the fallback when the value can't be shown.
    /// </summary>
    private static string SafeActivityText(string? value, int maximumLength, string fallback)
    {
        // Null becomes empty. Splitting on whitespace with empty entries removed collapses
        // newlines, tabs and repeated spaces into single spaces, so "  Backup\t world " becomes
        // "Backup world".
        var sanitized = string.Join(' ', (value ?? string.Empty).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));
        // Any slash, backslash or control character rejects the entire value instead of stripping
        // those characters, so partial paths are never shown. An all-whitespace value also yields
        // the fallback.
        if (sanitized.Length == 0 ||
            sanitized.Any(char.IsControl) ||
            sanitized.Contains('\\') ||
            sanitized.Contains('/') ||
            sanitized.Contains("://", StringComparison.OrdinalIgnoreCase))
        {
            return fallback;
        }

        // Uses the same truncation rule as the details: with a cap of 160, the result is at most
        // 159 kept characters plus the ellipsis.
        return sanitized.Length <= maximumLength
            ? sanitized
            : sanitized[..(maximumLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Maps the service performance dashboard into the web shape. Host and per-server samples are
    /// re-projected so that uptimes become formatted strings, while top processes and storage
    /// volumes are passed through as they are. A null result throws, but a null current sample for
    /// the host or for a server is allowed and maps to null.
    /// </summary>
    internal static WebPerformanceResponse CreatePerformance(
        string version,
        PerformanceDashboardResult performance)
    {
        ArgumentNullException.ThrowIfNull(performance);

        return new(
            Success: true,
            Version: version,
            Performance: new(
                performance.GeneratedAtUtc,
                performance.RefreshSeconds,
                performance.HistoryMinutes,
                new(
                    performance.Host.ComputerName,
                    performance.Host.OperatingSystem,
                    performance.Host.LogicalProcessorCount,
                    CreatePerformanceSources(performance.Host.Sources),
                    performance.Host.Current is not null
                        ? CreateHostPerformanceSample(performance.Host.Current)
                        : null,
                    performance.Host.History
                        .Select(CreateHostPerformanceSample)
                        .ToArray()),
                performance.Servers.Select(
                    server =>
                    {
                        // Each server's display name, package id and accent colour are normalized
                        // here. An invalid name becomes "Managed server", an invalid id becomes
                        // "managed-server", and an unrecognized colour becomes the neutral one
                        // from GetProjectedOrNeutral.
                        return new WebServerPerformance(
                            server.ProfileId,
                            PackageDisplayName(server.PackageDisplayName),
                            PackageIdOrManaged(server.PackageId),
                            TrustedPackageColors.GetProjectedOrNeutral(server.AccentColor).CssHex,
                            server.Current is not null
                                ? CreateServerPerformanceSample(server.Current)
                                : null,
                            server.History.Select(CreateServerPerformanceSample).ToArray());
                    })
                    .ToArray(),
                performance.TopProcesses,
                performance.StorageVolumes,
                performance.NetworkInterfaces.Select(
                        item => new WebNetworkInterface(
                            item.Name,
                            item.Description,
                            item.InterfaceType,
                            item.OperationalStatus,
                            item.SpeedBitsPerSecond,
                            item.ReceiveBytesPerSecond,
                            item.SendBytesPerSecond))
                    .ToArray(),
                performance.Notices.Select(CreatePerformanceNotice).ToArray()));
    }

    /// <summary>
    /// Formats an uptime with the invariant culture, so digits and separators don't vary with the
    /// host's locale.
    /// </summary>
    internal static string FormatPerformanceUptime(TimeSpan value)
    {
        // Negative spans clamp to zero and show as 00:00:00.
        TimeSpan runtime = value < TimeSpan.Zero ? TimeSpan.Zero : value;
        // From one day up, the whole days are prefixed: 1 day 2 h 3 min 4 s gives "1d 02:03:04".
        // Below a day, total hours are shown with at least two digits: 5 h 6 min 7 s gives
        // "05:06:07". Casting truncates rather than rounds, so 23 h 59 min 59.9 s still shows
        // "23:59:59".
        return runtime.TotalDays >= 1d
            ? string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{(int)runtime.TotalDays}d {runtime.Hours:00}:{runtime.Minutes:00}:{runtime.Seconds:00}")
            : string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"{(int)runtime.TotalHours:00}:{runtime.Minutes:00}:{runtime.Seconds:00}");
    }

    /// <summary>
    /// Builds a placeholder tile for a server listed as retired. Package identity, ports, telemetry
    /// and management are filled with neutral empty values, and only the retired settings carry
    /// real data.
    /// </summary>
    internal static WebServerTile CreateRetiredServerTile(ServerListItem server)
    {
        ArgumentNullException.ThrowIfNull(server);
        // The status timestamp is the moment the tile is built, not a time reported by the server.
        var now = DateTimeOffset.UtcNow;
        // The "managed-server" package id and neutral colour match the fallbacks that
        // PackageIdOrManaged and GetProjectedOrNeutral use elsewhere. The network record gets an
        // empty port map.
        var profile = new WebServerProfile(
            server.ProfileId,
            server.DisplayName,
            new("managed-server", server.DisplayName, string.Empty,
                TrustedPackageColors.Neutral.CssHex, new(string.Empty, null)),
            new(new Dictionary<string, int>()));
        // RetiredMessage fills the status error slot directly, unlike CreateStatus, which replaces
        // LastError with the fixed server error text.
        var status = new WebServerStatus(
            server.ProfileId,
            server.State,
            server.DesiredState,
            now,
            server.RetiredMessage,
            null);
        // Shows no players and NotRunning readiness. Calling CreateCurrentPlayerActivity with
        // isReliable false yields a null count, no names and the "not been confirmed" detail.
        var telemetry = new WebServerTelemetry(
            null, null, null, CreateCurrentPlayerActivity(null, Array.Empty<string>(), false),
            null, ServerReadinessState.NotRunning, null, null);
        var installation = new WebServerInstallation(
            GamePackageInstallationState.Installed, string.Empty, null, null, null, null);
        // The settings list is empty, so no editable controls are offered for the retired setup.
        var management = new WebServerManagement(
            Array.Empty<WebServerSetting>(),
            new WebServerManagementPackage(
                "managed-server",
                string.Empty,
                string.Empty,
                string.Empty,
                null,
                GamePackageInstallationState.Installed,
                null,
                null,
                null,
                null,
                string.Empty,
                string.Empty,
                null,
                null));

        // Retired settings are listed as blocked reference data, and a null list becomes empty.
        // Every setting flagged IsSecret has its value replaced with null in a record copy, so
        // secret values are not sent while their names still are.
        return new(
            profile,
            status,
            telemetry,
            installation,
            management,
            null,
            false,
            null,
            new WebPackageUpdate(null, null, "Unavailable", null, false),
            new GamePackageCapabilities(),
            null)
        {
            Blocked = new(
                (server.RetiredSettings ?? Array.Empty<RetiredServerSetting>())
                    .Select(setting => setting with
                    {
                        Value = setting.IsSecret ? null : setting.Value
                    })
                    .ToArray(),
                "Settings of the older setup, kept for reference. Back up saves copies them too.")
        };
    }

    /// <summary>
    /// Assembles the full tile for a managed server from its management summary, adding firewall
    /// status when it was fetched.
    /// </summary>
    internal static WebServerTile CreateServerTile(
        ServerManagementSummaryResult management,
        ServerFirewallStatusResult? firewall,
        bool firewallStatusRequested,
        string? firewallError)
    {
        ArgumentNullException.ThrowIfNull(management);

        // Collects the distinct non-empty values of all password settings. These are handed to
        // each visible-setting check, so the choice helpers for package-declared settings receive
        // them.
        var settingSecrets = management.Settings
            .Where(setting => setting.IsPassword)
            .Select(setting => setting.Value)
            .Where(value => !string.IsNullOrEmpty(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Every setting goes through TryCreateVisibleSetting. Settings that return null are left
        // out of the tile entirely rather than shown with a blank value.
        var settings = management.Settings
            .Select(setting => TryCreateVisibleSetting(setting, settingSecrets))
            .Where(setting => setting is not null)
            .Cast<WebServerSetting>()
            .ToArray();
        var maintenanceDetail = CreateMaintenanceDetail(management.Package);
        var profile = new WebServerProfile(
            management.ProfileId,
            management.DisplayName,
            new WebServerPackageIdentity(
                management.PackageId,
                management.PackageDisplayName,
                management.Package.PackageVersion,
                TrustedPackageColors.GetProjectedOrNeutral(management.Package.AccentColor).CssHex,
                new(
                    management.Package.UpdateProvider,
                    management.Package.SteamAppId)),
            new WebServerNetwork(management.NetworkPorts));
        // CreateStatus hides the raw LastError text behind the fixed server error message.
        var status = CreateStatus(management.Status);
        // The world display goes through BoundedWorldDisplay, which turns the helper's
        // "Unavailable" result into null. The World property is computed separately, from the
        // label and the raw value.
        var telemetry = new WebServerTelemetry(
            management.Telemetry.WorkingSetBytes,
            management.Telemetry.Uptime,
            management.Telemetry.MaximumPlayers,
            CreateCurrentPlayerActivity(
                management.Telemetry.PlayerActivity.OnlineCount,
                management.Telemetry.PlayerActivity.OnlinePlayerNames,
                management.Telemetry.PlayerActivity.IsReliable,
                management.Telemetry.PlayerActivity.RosterIsReliable,
                management.Telemetry.PlayerActivity.OnlineSinceUtc),
            CreateJoinIdentifier(management.Telemetry),
            management.Telemetry.Readiness,
            management.Telemetry.ReadinessDetail,
            BoundedWorldDisplay(management.Telemetry.WorldDisplay),
            management.Telemetry.WorldDisplayLabel,
            management.Telemetry.StallSummary)
        {
            World = Core.Presentation.ServerTilePresentation.World(
                management.Telemetry.WorldDisplayLabel,
                management.Telemetry.WorldDisplay),
        };
        // The installation message is screened by CreateInstallationActivityMessage; progress and
        // timing fields are copied unchanged.
        var installation = new WebServerInstallation(
            management.Package.InstallationState,
            CreateInstallationActivityMessage(management.Package),
            management.Package.InstallationProgressPercent,
            management.Package.InstallationStartedAtUtc,
            management.Package.InstallationUpdatedAtUtc,
            management.Package.InstallationCompletedAtUtc,
            management.Package.InstallationPhase,
            management.Package.InstallationPhaseStartedAtUtc,
            management.Package.SteamCmdStartedAtUtc,
            management.Package.DownloadStartedAtUtc,
            management.Package.EthernetReceiveMegabitsPerSecond,
            management.Package.PeakEthernetReceiveMegabitsPerSecond);
        // Steam update availability and its notice are computed from the installed and latest
        // build ids by the shared presentation helper, not decided here.
        var managementPresentation = new WebServerManagement(
            settings,
            new WebServerManagementPackage(
                management.Package.PackageId,
                management.Package.AdapterVersion,
                management.Package.PackageVersion,
                management.Package.UpdateProvider,
                management.Package.SteamAppId,
                management.Package.InstallationState,
                management.Package.InstalledSteamBuildId,
                management.Package.GameVersion,
                management.Package.LastUpdateCheckUtc,
                management.Package.InstalledSizeBytes,
                management.Package.MaintenanceState,
                maintenanceDetail,
                management.Package.LatestSteamBuildId,
                management.Package.SteamUpdateCheckedAtUtc)
            {
                SteamUpdateAvailable = Core.Presentation.ServerTilePresentation.SteamUpdateAvailable(
                    management.Package.InstalledSteamBuildId,
                    management.Package.LatestSteamBuildId),
                SteamUpdateNotice = Core.Presentation.ServerTilePresentation.SteamUpdateNotice(
                    management.DisplayName,
                    management.Package.InstalledSteamBuildId,
                    management.Package.LatestSteamBuildId,
                    management.Package.SteamUpdateCheckedAtUtc)
            })
        {
            // Only missing prerequisites are listed, and at most the first eight in their original
            // order.
            Prerequisites = management.Prerequisites
                .Where(item => !item.IsAvailable)
                .Take(8)
                .ToArray()
        };
        // A firewall error only switches on a fixed message; its text is never sent. The package
        // update state string comes from CreatePackageUpdateState, and the save presentation is
        // dropped to null when validation fails.
        return new(
            profile,
            status,
            telemetry,
            installation,
            managementPresentation,
            firewall,
            firewallStatusRequested,
            string.IsNullOrWhiteSpace(firewallError)
                ? null
                : "Windows Firewall status is temporarily unavailable.",
            new WebPackageUpdate(
                management.Package.InstalledPackageVersion,
                management.Package.AvailablePackageVersion,
                CreatePackageUpdateState(management.Package),
                management.Package.PackageUpdateProvider,
                management.Package.PackageRemoteUpdatesEnabled),
            management.Capabilities,
            CreateSavePresentation(management.SavePresentation))
        {
            ArtworkPngBase64 = management.ArtworkPngBase64,
            SupportsMods = management.SupportsMods,
            SupportsWorldRollback = management.SupportsWorldRollback
        };
    }

    /// <summary>
    /// Returns null when the telemetry reports no connection identifier kind.
    /// </summary>
    private static WebJoinIdentifier? CreateJoinIdentifier(ServerTelemetrySummary telemetry)
    {
        if (telemetry.ConnectionIdentifierKind is not { } kind)
        {
            return null;
        }

        // The helper is told whether the stored identifier was recorded for the same kind, so a
        // mismatched or missing identifier is passed in but flagged.
        var presentation = Core.Presentation.ServerTilePresentation.JoinIdentifier(
            kind,
            telemetry.JoinIdentifier?.Value,
            telemetry.JoinIdentifier?.Kind == kind);
        // The copyable value is set only when the helper allows copying, while DisplayValue always
        // carries the helper's text. This lets the client show a value without offering it for
        // copying.
        return new(kind.ToString(), presentation.Label, presentation.CanCopy ? presentation.Value : null)
        {
            DisplayValue = presentation.Value
        };
    }

    /// <summary>
    /// Normalizes a world name for display and returns null where the shared helper reports it as
    /// unavailable.
    /// </summary>
    private static string? BoundedWorldDisplay(string? value)
    {
        var sanitized = Core.Presentation.ServerTilePresentation.WorldValue(value);
        // The comparison is by reference, not by text, so only the interned "Unavailable" literal
        // instance is turned into null; any other returned string passes through unchanged.
        return ReferenceEquals(sanitized, "Unavailable") ? null : sanitized;
    }

    /// <summary>
    /// Pairs a success message with the status mapped by CreateStatus, the same status shape the
    /// tiles use.
    /// </summary>
    internal static WebLifecycleResponse CreateLifecycleSuccess(
        string message,
        ServerManagementStatusSummary status) =>
        new(true, message, CreateStatus(status));

    /// <summary>
    /// Failure responses carry a fixed message, and CreateStatus also hides LastError, so the
    /// specific error stays in local diagnostics.
    /// </summary>
    internal static WebLifecycleResponse CreateLifecycleFailure(
        ServerManagementStatusSummary status) =>
        new(
            false,
            "The dedicated server failed during the requested operation. Open the Operations Center or download diagnostics for local details.",
            CreateStatus(status));

    /// <summary>
    /// Always reports the preview as successful. The settings preview and the save presentation are
    /// each dropped to null on their own when they fail validation, without failing the response.
    /// </summary>
    internal static WebWorldPreviewResponse CreateWorldPreview(
        WorldArchivePreviewResult result) =>
        new(
            true,
            "World ZIP validation and preview succeeded. Review the summary before importing.",
            new(
                result.ActiveWorldCount,
                result.FileCount,
                result.TotalBytes,
                result.WillCreateSafetyBackup,
                result.ExistingDestinationFileCount,
                CreateWorldImportSettingsPreview(result.SettingsPreview),
                BoundedWorldDisplay(result.SelectedWorldName),
                CreateSavePresentation(result.SavePresentation)));

    /// <summary>
    /// A safety backup counts as created when the backup id is non-blank. A missing settings update
    /// gives a null status and a selected count of zero.
    /// </summary>
    internal static WebWorldImportResponse CreateWorldImport(
        WorldArchiveImportResult result) =>
        new(
            true,
            CreateWorldImportMessage(result),
            new(
                result.ActiveWorldCount,
                result.FilesCopied,
                result.BytesCopied,
                !string.IsNullOrWhiteSpace(result.SafetyBackupId),
                result.SafetyBackupId,
                result.SettingsUpdate?.Status.ToString(),
                result.SettingsUpdate?.SelectedSettingCount ?? 0,
                BoundedWorldDisplay(result.SelectedWorldName),
                CreateSavePresentation(result.SavePresentation)));

    /// <summary>
    /// Passes a save presentation through only when it satisfies the pipe contract validator; the
    /// same object is returned, not a copy.
    /// </summary>
    private static SaveProviderPresentation? CreateSavePresentation(
        SaveProviderPresentation? presentation)
    {
        if (presentation is null)
        {
            return null;
        }

        // Only InvalidDataException is treated as a failed validation and turned into null; any
        // other exception propagates to the caller.
        try
        {
            PipeContractValidator.Validate(presentation);
            return presentation;
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>
    /// Validates the settings suggested by an imported world and returns null unless the whole
    /// preview is acceptable, so a partial preview is never shown.
    /// </summary>
    private static WebWorldImportSettingsPreview? CreateWorldImportSettingsPreview(
        WorldImportSettingsPreview? preview)
    {
        // The token must be exactly 64 uppercase hexadecimal characters, so lowercase letters
        // fail. There must be one to six suggestions, and their setting ids must be unique under
        // ordinal comparison: two suggestions both named "password" reject the preview.
        if (preview is null ||
            preview.Token is not { Length: 64 } ||
            preview.Token.Any(character =>
                character is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) ||
            preview.Suggestions?.Count is not (>= 1 and <= 6) ||
            preview.Suggestions.Select(suggestion => suggestion.SettingId)
                .Distinct(StringComparer.Ordinal)
                .Count() != preview.Suggestions.Count)
        {
            return null;
        }

        // Each suggestion must use one of six known setting ids, have a 1–64 character display
        // name, and have a value of at most 128 characters with no control characters. It must
        // also be marked sensitive exactly when it is the password. An empty value may carry a
        // 1–128 character description or none, while a non-empty value's description is sent as
        // null. Sensitive values are never copied into the response.
        var suggestions = preview.Suggestions
            .Where(suggestion => suggestion.SettingId is "server-name" or "world-name" or
                "password" or "max-players" or "use-direct-connection" or
                "direct-connection-port")
            .Where(suggestion => suggestion.DisplayName is { Length: >= 1 and <= 64 } &&
                !suggestion.DisplayName.Any(char.IsControl) &&
                suggestion.Value is { Length: <= 128 } &&
                !suggestion.Value.Any(char.IsControl) &&
                (suggestion.Value.Length > 0 || suggestion.EmptyValueDescription is null ||
                    (suggestion.EmptyValueDescription is { Length: >= 1 and <= 128 } &&
                        !suggestion.EmptyValueDescription.Any(char.IsControl))) &&
                suggestion.IsSensitive == (suggestion.SettingId == "password"))
            .Select(suggestion => new WebWorldImportSettingSuggestion(
                suggestion.SettingId,
                suggestion.DisplayName,
                suggestion.IsSensitive ? null : suggestion.Value,
                suggestion.IsSensitive,
                suggestion.Value.Length == 0,
                suggestion.Value.Length == 0 ? suggestion.EmptyValueDescription : null))
            .ToArray();
        // Rejected suggestions are detected by count. If three suggestions arrive and one uses
        // "game-port", two remain, so the whole preview becomes null instead of a shortened list.
        return suggestions.Length == preview.Suggestions.Count
            ? new(preview.Token, suggestions)
            : null;
    }

    /// <summary>
    /// Builds the import summary line, choosing its wording from the validated save presentation
    /// and appending the outcomes in a fixed order.
    /// </summary>
    private static string CreateWorldImportMessage(WorldArchiveImportResult result)
    {
        var savePresentation = CreateSavePresentation(result.SavePresentation);
        // Only an explicit WorldCountsKnown of false switches to the file-and-byte wording. A null
        // or rejected presentation compares as not false and keeps the world-count wording.
        var message = savePresentation?.WorldCountsKnown == false
            ? $"Imported {result.FilesCopied} save-data file(s) ({result.BytesCopied} bytes). Individual worlds are not enumerated by this provider."
            : $"Imported {result.ActiveWorldCount} active world(s) and {result.FilesCopied} file(s).";
        // The selected slot is mentioned only for session-slot providers, and only when the world
        // name survives BoundedWorldDisplay.
        if (savePresentation is { PresentationKind: SaveProviderPresentationKind.SessionSlotWorldSet } &&
            BoundedWorldDisplay(result.SelectedWorldName) is { } selected)
        {
            message += $" Selected session / save slot: {selected}.";
        }
        // The settings outcome is appended last. With no settings update, or a status not listed
        // here, the message is returned unchanged.
        return result.SettingsUpdate?.Status switch
        {
            WorldImportSettingsApplyStatus.Applied =>
                $"{message} Applied {result.SettingsUpdate.SelectedSettingCount} selected saved setting(s).",
            WorldImportSettingsApplyStatus.Failed =>
                $"{message} The selected settings were unchanged because Peldedex could not apply them.",
            WorldImportSettingsApplyStatus.RecoveryRequired =>
                $"{message} Peldedex could not confirm the selected settings outcome; local recovery is required before WindRose is started.",
            _ => message
        };
    }

    /// <summary>
    /// Maps status for tiles and lifecycle responses. Any non-blank LastError is reduced to the
    /// fixed ServerErrorMessage, and the crash restart note is built from the detection time
    /// converted to local time.
    /// </summary>
    private static WebServerStatus CreateStatus(
        ServerManagementStatusSummary status) =>
        new(
            status.ProfileId,
            status.State,
            status.DesiredState,
            status.UpdatedAtUtc,
            string.IsNullOrWhiteSpace(status.LastError)
                ? null
                : ServerErrorMessage,
            status.ProcessId,
            status.CrashRecoveryDetectedAtUtc)
        {
            CrashRestartNote = status.CrashRecoveryDetectedAtUtc is { } crash
                ? Core.Presentation.ServerTilePresentation.CrashRestartNote(crash.ToLocalTime())
                : null
        };

    /// <summary>
    /// Decides whether a setting is shown on the tile and in what normalized form; null means
    /// hidden. Branches are checked in order, so a password setting never reaches the port or
    /// package-declared rules.
    /// </summary>
    internal static WebServerSetting? TryCreateVisibleSetting(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        if (setting.IsPassword)
        {
            // Only the ids "password" and "admin-password" are allowed as passwords, with at most
            // 512 characters and no control characters; all other password settings are hidden.
            // The value itself is included, and the setting is flagged as a password.
            return setting.Id is "password" or "admin-password"
                && setting.Value.Length <= 512
                && !setting.Value.Any(char.IsControl)
                ? new WebServerSetting(
                    setting.Id,
                    BoundedSettingDisplayName(setting.DisplayName, setting.Id),
                    setting.Value,
                    true,
                    false,
                    false,
                    IsMapList: false)
                : null;
        }

        if (setting.IsNetworkPort)
        {
            // Port values must parse with NumberStyles.None, so signs, spaces and thousands
            // separators fail, and they must lie in 1–65535. The value sent is the reparsed
            // number, so "0080" becomes "80" and "0" is hidden.
            return IsSafeSettingId(setting.Id)
                && int.TryParse(
                    setting.Value,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var port)
                && port is >= 1 and <= 65535
                ? CreateWebServerSetting(setting, port.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : null;
        }

        if (setting.IsPackageDeclared)
        {
            // A map list that passes GameAdapterMapList.IsValid may exceed 512 characters; every
            // other package-declared value is capped at 512.
            var mapList = setting.IsMapList && GameAdapterMapList.IsValid(setting.Value);
            // Map lists get no display value or choices, and ChoicesOnly is cleared. Other
            // declared settings get their display value and directory choices from
            // ServerSettingChoicePresentation, which receives the collected password values. The
            // with expression overrides the IsMapList false that CreateWebServerSetting sets.
            return IsSafeSettingId(setting.Id)
                && (setting.Value.Length <= 512 || mapList)
                && !setting.Value.Any(char.IsControl)
                ? CreateWebServerSetting(setting) with
                {
                    DisplayValue = mapList
                        ? null
                        : ServerSettingChoicePresentation.SelectDisplayValue(setting, secrets),
                    ChoicesOnly = !mapList && setting.ChoicesOnly,
                    Choices = mapList
                        ? null
                        : ServerSettingChoicePresentation.SelectDirectoryChoices(setting, secrets),
                    IsMapList = mapList
                }
                : null;
        }

        // Settings that are not passwords, ports or package-declared are shown only for the listed
        // ids; any other id is hidden. Names must be 1–128 characters without control characters.
        // Numbers and booleans are reparsed and written back in invariant form, so "True" becomes
        // "true". max-players is parsed without a range check.
        return setting.Id switch
        {
            "server-name" or "world-name" => setting.Value is { Length: >= 1 and <= 128 }
                && !setting.Value.Any(char.IsControl)
                ? CreateWebServerSetting(setting)
                : null,
            "max-players" => int.TryParse(setting.Value, out var players)
                ? CreateWebServerSetting(setting, players.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : null,
            "query-port" or "game-port" or "direct-connection-port" =>
                int.TryParse(setting.Value, out var port) && port is >= 1 and <= 65535
                    ? CreateWebServerSetting(setting, port.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    : null,
            "use-direct-connection" => bool.TryParse(setting.Value, out var direct)
                ? CreateWebServerSetting(setting, direct ? "true" : "false")
                : null,
            "crossplay" => bool.TryParse(setting.Value, out var crossplay)
                ? CreateWebServerSetting(setting, crossplay ? "true" : "false")
                : null,
            _ => null
        };
    }

    /// <summary>
    /// Common constructor for non-password settings. Without an explicit value the original text is
    /// kept, and IsMapList always starts false.
    /// </summary>
    private static WebServerSetting CreateWebServerSetting(
        EditableServerSetting setting,
        string? value = null) =>
        new(
            setting.Id,
            BoundedSettingDisplayName(setting.DisplayName, setting.Id),
            value ?? setting.Value,
            false,
            setting.IsNetworkPort,
            setting.IsPackageDeclared,
            IsMapList: false);

    /// <summary>
    /// Allows 1–64 ASCII letters, digits, hyphens, dots and underscores, such as "max-players" or
    /// "Game.Port_2". A space or a non-ASCII letter fails.
    /// </summary>
    private static bool IsSafeSettingId(string value) =>
        value is { Length: > 0 and <= 64 } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    /// <summary>
    /// Uses the trimmed display name unless it is empty, over 96 characters or holds a control
    /// character, in which case the setting id is shown instead.
    /// </summary>
    private static string BoundedSettingDisplayName(string value, string fallback)
    {
        var sanitized = value.Trim();
        return sanitized.Length > 96 || sanitized.Length == 0 || sanitized.Any(char.IsControl)
            ? fallback
            : sanitized;
    }

    /// <summary>
    /// Picks a fixed maintenance sentence from the installation state. The free-form
    /// MaintenanceState is only compared against "Current", ignoring case, and is never shown.
    /// </summary>
    private static string CreateMaintenanceDetail(
        GamePackageManagementSummary package) =>
        package.InstallationState switch
        {
            GamePackageInstallationState.PackageUnavailable =>
                "The dedicated-server package is not installed.",
            GamePackageInstallationState.InstallOrUpdate =>
                "SteamCMD installation or validation is in progress.",
            GamePackageInstallationState.Failed =>
                "Package maintenance failed. Open the Operations Center or download diagnostics for local details.",
            _ when string.Equals(
                package.MaintenanceState,
                "Current",
                StringComparison.OrdinalIgnoreCase) => "The installed package is current.",
            _ => "Package maintenance status is available in the Operations Center."
        };

    /// <summary>
    /// Returns the package's own installation message when it passes the checks below, otherwise a
    /// fixed sentence for the current state.
    /// </summary>
    private static string CreateInstallationActivityMessage(
        GamePackageManagementSummary package)
    {
        var fallback = package.InstallationState switch
        {
            GamePackageInstallationState.PackageUnavailable =>
                "The dedicated-server package is not installed.",
            GamePackageInstallationState.InstallOrUpdate =>
                "The package installation or update is in progress.",
            GamePackageInstallationState.Failed =>
                "The package operation failed. Review local diagnostics before retrying.",
            _ => "The package installation or update completed."
        };

        var message = package.InstallationMessage?.Trim();
        // A message is rejected when it is empty after trimming, holds a control character or any
        // slash, or starts with an ASCII letter, a colon and at least one more character, such as
        // "D:data". A two-character "D:" does not match that pattern. Accepted messages over 256
        // characters are cut to exactly 256, with no ellipsis.
        return string.IsNullOrEmpty(message) ||
            message.Any(char.IsControl) ||
            message.Contains('\\', StringComparison.Ordinal) ||
            message.Contains('/', StringComparison.Ordinal) ||
            message is [var drive, ':', _, ..] && char.IsAsciiLetter(drive)
            ? fallback
            : message.Length <= 256
            ? message
            : message[..256];
    }

    /// <summary>
    /// Reports the package update state as one of three fixed strings.
    /// </summary>
    private static string CreatePackageUpdateState(
        GamePackageManagementSummary package)
    {
        // Disabled remote updates take precedence even when a newer version is known.
        if (!package.PackageRemoteUpdatesEnabled)
        {
            return "Remote package updates disabled";
        }

        // An update is available only when a non-blank available version differs from the
        // installed one, ignoring case. "1.2.0" against "1.2.0", or a blank available version,
        // gives "Current".
        return !string.IsNullOrWhiteSpace(package.AvailablePackageVersion) &&
            !string.Equals(
                package.AvailablePackageVersion,
                package.InstalledPackageVersion,
                StringComparison.OrdinalIgnoreCase)
            ? "Update available"
            : "Current";
    }

    private static string CreatePlayerActivityDetail(bool isReliable) =>
        isReliable
            ? "Log-derived player activity is available."
            : "Current player activity has not been confirmed.";

    /// <summary>
    /// Builds the current-player block used by tiles, retired tiles and the activity report. It
    /// shows a count only when that count is confirmed, and names only when they agree with it.
    /// </summary>
    internal static WebCurrentPlayerActivity CreateCurrentPlayerActivity(
        int? onlineCount,
        IReadOnlyList<string> onlinePlayerNames,
        bool isReliable,
        bool? rosterIsReliable = null,
        IReadOnlyDictionary<string, DateTimeOffset>? onlineSinceUtc = null,
        DateTimeOffset? now = null)
    {
        // The shared helper prepares the names; the clock is read only when no time is passed in.
        var safeNames = Core.Presentation.ServerTilePresentation.PlayerNames(
            onlinePlayerNames,
            onlineSinceUtc,
            now ?? DateTimeOffset.UtcNow);
        // A count is confirmed only when it is marked reliable and is non-negative, so a reliable
        // null or -1 still shows no count.
        var countIsConfirmed = isReliable && onlineCount is not null and >= 0;
        // Names are kept only when the count is confirmed, the roster is not explicitly unreliable
        // (null is accepted) and there are no more names than players. With a count of 2 and three
        // names, the list is dropped.
        var listIsConsistent = countIsConfirmed && rosterIsReliable != false && safeNames.Count <= onlineCount;
        var count = countIsConfirmed ? onlineCount : null;
        var names = listIsConsistent ? safeNames : Array.Empty<string>();
        var reliable = countIsConfirmed;
        // The default detail reflects whether the count is confirmed; a confirmed count with a
        // dropped list gets the mismatch wording.
        var detail = !countIsConfirmed || listIsConsistent
            ? CreatePlayerActivityDetail(countIsConfirmed)
            : "Current player count is confirmed; Peldedex omitted a player-name list that did not match it.";
        // An explicitly unreliable roster replaces the mismatch wording, because in that case
        // names are withheld whatever their count.
        if (countIsConfirmed && rosterIsReliable == false)
        {
            detail = "Player count is available; player names and join/leave events are unavailable.";
        }
        return new WebCurrentPlayerActivity(count, names, reliable, detail)
        {
            RosterIsReliable = rosterIsReliable
        };
    }

    /// <summary>
    /// Gives each host metric source a fixed label that CreatePerformanceAvailability uses in its
    /// detail sentence.
    /// </summary>
    private static WebHostPerformanceSources CreatePerformanceSources(
        HostPerformanceSources sources) =>
        new(
            CreatePerformanceAvailability("CPU", sources.Cpu),
            CreatePerformanceAvailability("Logical-processor CPU", sources.LogicalCpu),
            CreatePerformanceAvailability("Memory", sources.Memory),
            CreatePerformanceAvailability("Disk activity", sources.DiskActivity),
            CreatePerformanceAvailability("Disk throughput", sources.DiskThroughput),
            CreatePerformanceAvailability("Disk latency", sources.DiskLatency),
            CreatePerformanceAvailability("Disk queue", sources.DiskQueue),
            CreatePerformanceAvailability("Network", sources.Network),
            CreatePerformanceAvailability("Temperature", sources.Temperature));

    /// <summary>
    /// Copies a host sample field by field, turning only the uptime into text.
    /// </summary>
    private static WebHostPerformanceSample CreateHostPerformanceSample(
        HostPerformanceSample sample) =>
        new(
            sample.SampledAtUtc,
            sample.CpuPercent,
            sample.HottestLogicalProcessorPercent,
            sample.CurrentProcessorFrequencyMegahertz,
            sample.MaximumProcessorFrequencyMegahertz,
            sample.LogicalProcessors,
            sample.TotalPhysicalMemoryBytes,
            sample.AvailablePhysicalMemoryBytes,
            sample.DiskBusyPercent,
            sample.DiskReadBytesPerSecond,
            sample.DiskWriteBytesPerSecond,
            sample.DiskAverageLatencyMilliseconds,
            sample.DiskQueueLength,
            sample.NetworkReceiveBytesPerSecond,
            sample.NetworkSendBytesPerSecond,
            FormatPerformanceUptime(sample.Uptime),
            sample.TemperatureCelsius);

    /// <summary>
    /// Server samples may lack an uptime, in which case the formatted uptime is null.
    /// </summary>
    private static WebServerPerformanceSample CreateServerPerformanceSample(
        ServerPerformanceSample sample) =>
        new(
            sample.SampledAtUtc,
            sample.State,
            sample.ProcessId,
            sample.CpuPercent,
            sample.WorkingSetBytes,
            sample.ThreadCount,
            sample.Uptime is { } uptime ? FormatPerformanceUptime(uptime) : null,
            sample.OnlinePlayers,
            sample.PlayersReliable);

    /// <summary>
    /// Builds availability text from the metric label. The description names the reliability source
    /// only when the metric is available, and any reliability value not listed falls back to the
    /// generic service wording.
    /// </summary>
    private static WebPerformanceMetricAvailability CreatePerformanceAvailability(
        string metric,
        PerformanceMetricAvailability availability)
    {
        var detail = availability.IsAvailable
            ? metric + " telemetry is available from Peldedex Service."
            : metric + " telemetry is unavailable on this host.";
        var description = availability.IsAvailable
            ? availability.Reliability switch
            {
                PerformanceMetricReliability.Firmware => "Windows firmware telemetry",
                PerformanceMetricReliability.OperatingSystem => "Windows operating-system telemetry",
                PerformanceMetricReliability.Estimated => "Peldedex estimated telemetry",
                _ => "Peldedex Service telemetry"
            }
            : "Unavailable";
        return new(availability.IsAvailable, description, availability.Reliability, detail);
    }

    /// <summary>
    /// Rebuilds a notice from only its metric and severity. The metric name is matched
    /// case-insensitively against a fixed list, unknown names become "Host performance", and the
    /// message is always one of three fixed sentences.
    /// </summary>
    private static WebPerformanceNotice CreatePerformanceNotice(PerformanceNotice notice)
    {
        var metric = notice.Metric.ToLowerInvariant() switch
        {
            "cpu" => "CPU",
            "hottest logical processor" => "Hottest logical processor",
            "memory" => "Memory",
            "disk activity" => "Disk activity",
            "disk latency" => "Disk latency",
            "disk queue" => "Disk queue",
            "sampling" => "Sampling",
            _ => "Host performance"
        };
        var message = notice.Severity switch
        {
            PerformanceNoticeSeverity.Warning => metric + " reached a warning threshold.",
            PerformanceNoticeSeverity.Critical => metric + " reached a critical threshold.",
            _ => metric + " telemetry is being collected."
        };
        return new(metric, notice.Severity, message);
    }

    /// <summary>
    /// Accepts a package id of 1–64 lowercase ASCII letters, digits or hyphens; anything else,
    /// including null or uppercase text, becomes "managed-server".
    /// </summary>
    private static string PackageIdOrManaged(string? packageId)
    {
        return packageId is { Length: > 0 and <= 64 }
            && packageId.All(character =>
                character is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
            ? packageId
            : "managed-server";
    }

    /// <summary>
    /// Returns the trimmed name when it is 1–128 characters without control characters, otherwise
    /// "Managed server".
    /// </summary>
    private static string PackageDisplayName(string? displayName)
    {
        var sanitized = displayName?.Trim();
        return sanitized is { Length: > 0 and <= 128 } && !sanitized.Any(char.IsControl)
            ? sanitized
            : "Managed server";
    }

    /// <summary>
    /// Maps the player activity report, passing dates and counts through. Every name list, whether
    /// today's, the week's or each day's, goes through PlayerDisplayNames.Format.
    /// </summary>
    private static WebPlayerActivityReport CreatePlayerActivity(
        PlayerActivityReportResult report) =>
        new(
            report.GeneratedAtUtc,
            report.RetentionDays,
            report.Dates,
            report.Servers.Select(
                    server =>
                    {
                        var todayNames = server.TodayPlayerNames
                            .Select(Peldedex.Core.Runtime.PlayerDisplayNames.Format)
                            .ToArray();
                        var weekNames = server.WeekPlayerNames
                            .Select(Peldedex.Core.Runtime.PlayerDisplayNames.Format)
                            .ToArray();
                        // Each daily entry is copied with a record expression, so only its names
                        // change.
                        var daily = server.Daily
                            .Select(day => day with
                            {
                                PlayerNames = day.PlayerNames
                                    .Select(Peldedex.Core.Runtime.PlayerDisplayNames.Format)
                                    .ToArray()
                            })
                            .ToArray();
                        // Current activity uses the same confirmation rules as the server tiles,
                        // and the accent colour is normalized to a known colour or the neutral
                        // one.
                        return new WebServerPlayerActivity(
                            server.ProfileId,
                            server.DisplayName,
                            server.PackageId,
                            TrustedPackageColors.GetProjectedOrNeutral(server.AccentColor).CssHex,
                            CreateCurrentPlayerActivity(
                                server.Current.OnlineCount,
                                server.Current.OnlinePlayerNames,
                                server.Current.IsReliable,
                                server.Current.RosterIsReliable,
                                server.Current.OnlineSinceUtc),
                            server.TodayUniquePlayers,
                            server.TodayConnections,
                            todayNames,
                            server.WeekUniquePlayers,
                            server.WeekConnections,
                            weekNames,
                            daily);
                    })
                .ToArray());
}
