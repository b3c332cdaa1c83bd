/*
 * Turns results from the service layer into the records the web API returns. These include server
 * management summaries, activity and player reports, performance dashboards, world archive
 * previews and imports, and exceptions. Each internal entry point builds one response record and
 * sends its free text through small private normalizers. Those trim the text, cap its length,
 * reject control characters, path-like or malformed values, and otherwise fall back to fixed
 * wording or null. The class holds no state. ApplySatelliteRuntime reads the current time and
 * overlays satellite runtime state on a tile that has already been built, such as one from
 * CreateServerTile.
 */
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Peldedex.Core.Activity;
using Peldedex.Core.Environment;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Peldedex.Web;

internal static class WebApiPresentation
{
    /// <summary>
    /// Fixed text that replaces any non-blank LastError in CreateStatus, so the raw error string
    /// never reaches the response.
    /// </summary>
    private const string ServerErrorMessage = "The dedicated server reported an error. Open Peldedex Activity or download diagnostics for local details.";

    /// <summary>
    /// Always reports success (true) and takes the service version from the ping result beside the
    /// web version.
    /// </summary>
    internal static WebHealthResponse CreateHealth(
        PingResult ping,
        string version,
        int webPort,
        string computerName) => new(
            true,
            version,
            ping.ServiceVersion,
            webPort,
            computerName);

    /// <summary>
    /// The activity list is always mapped. Only the availability flag changes the state message, so
    /// a caller that flags activity as unavailable still sends whatever items the report holds.
    /// </summary>
    internal static WebDashboardResponse CreateDashboard(
        string version,
        int webPort,
        string computerName,
        IReadOnlyList<WebServerTile> servers,
        PlayerActivityReportResult playerActivity,
        PeldedexActivityReportResult peldedexActivity,
        bool peldedexActivityAvailable = true)
        => new(
            true,
            version,
            computerName,
            webPort,
            true,
            servers,
            CreatePlayerActivity(playerActivity),
            peldedexActivity.Activities.Select(CreatePeldedexActivity).ToArray(),
            new WebPeldedexActivityState(
                peldedexActivityAvailable,
                peldedexActivityAvailable
                    ? "Recent Peldedex activity is available."
                    : "Recent Peldedex activity is temporarily unavailable. Server controls and status remain available."));

    /// <summary>
    /// Title and message fall back to fixed wording when rejected. Details use an empty fallback,
    /// and the Length &gt; 0 pattern turns that empty result into null. Progress is clamped to 0–99
    /// while Running, so 100 -&gt; 99 and -5 -&gt; 0. Any other status reports 100.
    /// </summary>
    private static WebPeldedexActivity CreatePeldedexActivity(PeldedexActivityItem activity) => new(
        activity.ActivityId,
        activity.ProfileId,
        activity.PackageId,
        activity.Operation,
        activity.Origin,
        activity.Status,
        SafeActivityText(activity.Title, 160, "Managed save-data operation"),
        SafeActivityText(activity.Message, 512, "Peldedex recorded a managed save-data operation. Review local logs for details."),
        string.IsNullOrWhiteSpace(activity.Details)
            ? null
            : SafeActivityText(activity.Details, 4096, string.Empty) is { Length: > 0 } details
                ? details
                : null,
        activity.Status == PeldedexActivityStatus.Running
            ? Math.Clamp(activity.ProgressPercent, 0, 99)
            : 100,
        activity.StartedAtUtc,
        activity.UpdatedAtUtc,
        activity.CompletedAtUtc,
        activity.WorldCount,
        activity.FileCount,
        activity.ByteCount,
        activity.SafetyBackupCreated);

    /// <summary>
    /// Collapses whitespace, then rejects text with control characters, slashes, backslashes or
    /// "://". Over-long text is cut to maximumLength - 1 characters plus an ellipsis. Example: a
    /// 200-character title with max 160 keeps 159 characters, trims trailing spaces, then appends
    /// "…".
    /// </summary>
    private static string SafeActivityText(string? value, int maximumLength, string fallback)
    {
        // A null separator array splits on any whitespace, so newlines and tabs become single
        // spaces. For example, "  Backup \n done " becomes "Backup done". Control characters that
        // are not whitespace survive this step and are caught below.
        string sanitized = string.Join(
            ' ',
            (value ?? string.Empty).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries));

        if (sanitized.Length == 0
            || sanitized.Any(char.IsControl)
            || sanitized.Contains('\\')
            || sanitized.Contains('/')
            || sanitized.Contains("://", StringComparison.OrdinalIgnoreCase))
        {
            return fallback;
        }

        // The result is at most maximumLength characters, counting the single ellipsis character.
        return sanitized.Length <= maximumLength
            ? sanitized
            : sanitized[..(maximumLength - 1)].TrimEnd() + "…";
    }

    /// <summary>
    /// Throws when performance is null. Host and per-server samples go through the sample
    /// converters, which format uptime as text, and a missing current sample becomes null. Server
    /// package ids are mapped to canonical id and display name. Top processes and storage volumes
    /// are passed through unchanged.
    /// </summary>
    internal static WebPerformanceResponse CreatePerformance(
        string version,
        PerformanceDashboardResult performance)
    {
        ArgumentNullException.ThrowIfNull(performance);

        return new WebPerformanceResponse(
            true,
            version,
            new WebPerformanceDashboard(
                performance.GeneratedAtUtc,
                performance.RefreshSeconds,
                performance.HistoryMinutes,
                new WebHostPerformance(
                    performance.Host.ComputerName,
                    performance.Host.OperatingSystem,
                    performance.Host.LogicalProcessorCount,
                    CreatePerformanceSources(performance.Host.Sources),
                    performance.Host.Current is { } currentSample ? CreateHostPerformanceSample(currentSample) : null,
                    performance.Host.History.Select(CreateHostPerformanceSample).ToArray()),
                performance.Servers.Select(server => new WebServerPerformance(
                    server.ProfileId,
                    CanonicalPackageDisplayName(server.PackageId),
                    CanonicalPackageId(server.PackageId),
                    TrustedPackageColors.GetProjectedOrNeutral(server.AccentColor).CssHex,
                    server.Current is { } current ? CreateServerPerformanceSample(current) : null,
                    server.History.Select(CreateServerPerformanceSample).ToArray())).ToArray(),
                performance.TopProcesses,
                performance.StorageVolumes,
                performance.NetworkInterfaces.Select(item => new WebNetworkInterface(
                    item.Name,
                    item.Description,
                    item.InterfaceType,
                    item.OperationalStatus,
                    item.SpeedBitsPerSecond,
                    item.ReceiveBytesPerSecond,
                    item.SendBytesPerSecond)).ToArray(),
                performance.Notices.Select(CreatePerformanceNotice).ToArray()));
    }

    /// <summary>
    /// Negative spans are clamped to zero. Under one day the whole hours come from TotalHours:
    /// 23h30m -&gt; "23:30:00", 1h2m3s -&gt; "01:02:03". From one day up the output uses whole days
    /// plus the hour part: 1 day 2h3m4s -&gt; "1d 02:03:04". Invariant culture keeps the digits
    /// fixed regardless of locale.
    /// </summary>
    internal static string FormatPerformanceUptime(TimeSpan value)
    {
        var displayed = value < TimeSpan.Zero ? TimeSpan.Zero : value;
        return displayed.TotalDays < 1
            ? FormattableString.Invariant($"{(int)displayed.TotalHours:00}:{displayed.Minutes:00}:{displayed.Seconds:00}")
            : FormattableString.Invariant($"{(int)displayed.TotalDays}d {displayed.Hours:00}:{displayed.Minutes:00}:{displayed.Seconds:00}");
    }

    /// <summary>
    /// Throws when management is null. Settings are filtered by TryCreateVisibleSetting, and a
    /// setting it rejects is left out. Only the connection identifier matching
    /// ConnectionIdentifierKind is normalized; the other two are sent as null. A non-blank
    /// firewallError becomes one fixed message. Only unavailable prerequisites are listed, at most
    /// 8.
    /// </summary>
    internal static WebServerTile CreateServerTile(
        ServerManagementSummaryResult management,
        ServerFirewallStatusResult? firewall,
        bool firewallStatusRequested,
        string? firewallError)
    {
        ArgumentNullException.ThrowIfNull(management);

        // Collects the distinct, non-empty values of password settings (ordinal comparison). They
        // are handed to TryCreateVisibleSetting so the choice presentation for package-declared
        // settings can take them into account.
        string[] settingSecrets = management.Settings
            .Where(static setting => setting.IsPassword)
            .Select(static setting => setting.Value)
            .Where(static value => !string.IsNullOrEmpty(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // TryCreateVisibleSetting returns null for rejected settings. The Where drops those and
        // the Cast only narrows the nullable type.
        WebServerSetting[] settings = management.Settings
            .Select(setting => TryCreateVisibleSetting(setting, settingSecrets))
            .Where(static setting => setting is not null)
            .Cast<WebServerSetting>()
            .ToArray();

        string maintenanceDetail = CreateMaintenanceDetail(management.Package);

        return new WebServerTile(
            new WebServerProfile(
                management.ProfileId,
                management.DisplayName,
                new WebServerPackageIdentity(
                    management.PackageId,
                    management.PackageDisplayName,
                    management.Package.PackageVersion,
                    TrustedPackageColors.GetProjectedOrNeutral(management.Package.AccentColor).CssHex,
                    new WebServerDistribution(management.Package.UpdateProvider, management.Package.SteamAppId)),
                new WebServerNetwork(management.NetworkPorts)),
            CreateStatus(management.Status),
            new WebServerTelemetry(
                management.Telemetry.WorkingSetBytes,
                management.Telemetry.Uptime,
                management.Telemetry.MaximumPlayers,
                CreateCurrentPlayerActivity(
                    management.Telemetry.PlayerActivity.OnlineCount,
                    management.Telemetry.PlayerActivity.OnlinePlayerNames,
                    management.Telemetry.PlayerActivity.IsReliable,
                    management.Telemetry.PlayerActivity.RosterIsReliable),
                management.Telemetry.ConnectionIdentifierKind is GameAdapterConnectionIdentifierKind.CoreKeeperGameId
                    ? NormalizeCoreKeeperGameId(management.Telemetry.CoreKeeperGameId)
                    : null,
                management.Telemetry.ConnectionIdentifierKind is GameAdapterConnectionIdentifierKind.ValheimJoinCode
                    ? NormalizeValheimJoinCode(management.Telemetry.ValheimJoinCode)
                    : null,
                management.Telemetry.ConnectionIdentifierKind is GameAdapterConnectionIdentifierKind.WindRoseInviteCode
                    ? NormalizeWindRoseInviteCode(management.Telemetry.WindRoseInviteCode)
                    : null,
                management.Telemetry.Readiness,
                management.Telemetry.ReadinessDetail,
                BoundedWorldDisplay(management.Telemetry.WorldDisplay),
                management.Telemetry.WorldDisplayLabel),
            new WebServerInstallation(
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
                management.Package.PeakEthernetReceiveMegabitsPerSecond),
            new WebServerManagement(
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
                    Prerequisites = management.Prerequisites
                        .Where(static item => !item.IsAvailable)
                        .Take(8)
                        .ToArray()
                },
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
                CreateSavePresentation(management.SavePresentation)))
            { ArtworkPngBase64 = management.ArtworkPngBase64 };
    }

    /// <summary>
    /// Returns the tile unchanged unless the satellite is connected, running and active on this
    /// tile's profile id. When it is, the copy reports Running, clears LastError and ProcessId,
    /// stamps the current UTC time, and marks readiness Ready.
    /// </summary>
    internal static WebServerTile ApplySatelliteRuntime(
        WebServerTile tile,
        SatelliteHostStatus? satellite)
    {
        if (satellite is not { IsConnected: true, IsRunning: true } ||
            satellite.ActiveProfileId != tile.Profile.Id)
        {
            return tile;
        }

        return tile with
        {
            Status = tile.Status with
            {
                State = ServerState.Running,
                DesiredState = DesiredServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                LastError = null,
                ProcessId = null
            },
            Telemetry = tile.Telemetry with
            {
                Readiness = ServerReadinessState.Ready,
                ReadinessDetail =
                    $"Running on Peldedex Satellite {satellite.ComputerName}".TrimEnd()
            }
        };
    }

    /// <summary>
    /// Keeps a trimmed value of 1–256 characters with no control characters; anything else, null
    /// included, becomes null.
    /// </summary>
    private static string? NormalizeCoreKeeperGameId(string? value)
    {
        string? normalized = value?.Trim();
        return normalized is
            {
                Length: > 0 and <= 256
            } &&
            !normalized.Any(char.IsControl)
                ? normalized
                : null;
    }

    /// <summary>
    /// Accepts exactly six ASCII digits after trimming: " 123456 " -&gt; "123456", "12345a" -&gt;
    /// null, "1234567" -&gt; null.
    /// </summary>
    private static string? NormalizeValheimJoinCode(string? value)
    {
        string? normalized = value?.Trim();
        return normalized is { Length: 6 } && normalized.All(character => char.IsAsciiDigit(character))
            ? normalized
            : null;
    }

    /// <summary>
    /// Accepts 6–64 ASCII letters or digits after trimming. A hyphen or any non-ASCII letter makes
    /// the whole code null.
    /// </summary>
    private static string? NormalizeWindRoseInviteCode(string? value)
    {
        string? normalized = value?.Trim();
        return normalized is { Length: >= 6 and <= 64 } &&
            normalized.All(character => char.IsAsciiLetterOrDigit(character))
                ? normalized
                : null;
    }

    /// <summary>
    /// Also used for selected world names in previews, imports and import messages. It keeps 1–128
    /// trimmed characters without control characters and returns null otherwise.
    /// </summary>
    private static string? BoundedWorldDisplay(string? value)
    {
        string? normalized = value?.Trim();
        return normalized is { Length: > 0 and <= 128 } &&
            !normalized.Any(char.IsControl)
                ? normalized
                : null;
    }

    /// <summary>
    /// The caller's message is passed through as is; only the status goes through CreateStatus.
    /// </summary>
    internal static WebLifecycleResponse CreateLifecycleSuccess(
        string message,
        ServerManagementStatusSummary status) => new(
            true,
            message,
            CreateStatus(status));

    /// <summary>
    /// Always reports failure with one fixed message. The status still goes through CreateStatus,
    /// so LastError is also masked.
    /// </summary>
    internal static WebLifecycleResponse CreateLifecycleFailure(ServerManagementStatusSummary status) => new(
        false,
        "The dedicated server failed during the requested operation. Open Peldedex Activity or download diagnostics for local details.",
        CreateStatus(status));

    /// <summary>
    /// The settings preview and save presentation may each come back null when they fail
    /// validation, while the preview itself still reports success.
    /// </summary>
    internal static WebWorldPreviewResponse CreateWorldPreview(
        WorldArchivePreviewResult result) => new(
            true,
            "World ZIP validation and preview succeeded. Review the summary before importing.",
            new WebWorldPreviewResult(
                result.ActiveWorldCount,
                result.FileCount,
                result.TotalBytes,
                result.WillCreateSafetyBackup,
                result.ExistingDestinationFileCount,
                CreateWorldImportSettingsPreview(result.SettingsPreview),
                BoundedWorldDisplay(result.SelectedWorldName),
                CreateSavePresentation(result.SavePresentation)));

    /// <summary>
    /// The safety-backup flag is derived from a non-blank backup id. With no settings update the
    /// status is null and the count is 0.
    /// </summary>
    internal static WebWorldImportResponse CreateWorldImport(
        WorldArchiveImportResult result) => new(
            true,
            CreateWorldImportMessage(result),
            new WebWorldImportResult(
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
    /// Returns the same instance when PipeContractValidator.Validate accepts it. Only
    /// InvalidDataException is caught, so any other exception from validation propagates to the
    /// caller.
    /// </summary>
    private static SaveProviderPresentation? CreateSavePresentation(SaveProviderPresentation? presentation)
    {
        if (presentation is null)
        {
            return null;
        }

        try
        {
            PipeContractValidator.Validate(presentation);
            return presentation;
        }
        catch (InvalidDataException)
        {
            // A provider presentation is advisory. Omit malformed terminology
            // rather than failing.
            return null;
        }
    }

    /// <summary>
    /// All or nothing: any failed check returns null for the whole preview instead of a partial
    /// list. The token must be exactly 64 characters of 0–9 or uppercase A–F, so lowercase hex is
    /// rejected. There must be 1–6 suggestions whose setting ids are unique under ordinal
    /// comparison.
    /// </summary>
    private static WebWorldImportSettingsPreview? CreateWorldImportSettingsPreview(
        WorldImportSettingsPreview? preview)
    {
        if (preview is null ||
            preview.Token is not { Length: 64 } tokenValue ||
            tokenValue.Any(character => !(character is >= '0' and <= '9' or >= 'A' and <= 'F')) ||
            preview.Suggestions is not { Count: >= 1 and <= 6 } ||
            preview.Suggestions.Select(suggestion => suggestion.SettingId).Distinct(StringComparer.Ordinal).Count() != preview.Suggestions.Count)
        {
            return null;
        }

        // Each suggestion must use one of six known ids and have a display name of 1–64 characters
        // and a value of at most 128 characters, neither with control characters. A null value
        // fails the Length pattern. IsSensitive must be true exactly when the id is "password". An
        // empty value may carry an optional description of 1–128 characters.
        WebWorldImportSettingSuggestion[] suggestions = preview.Suggestions
            .Where(static suggestion => suggestion.SettingId is
                "server-name" or
                "world-name" or
                "password" or
                "max-players" or
                "use-direct-connection" or
                "direct-connection-port")
            .Where(static suggestion =>
                suggestion.DisplayName is { Length: >= 1 and <= 64 } &&
                !suggestion.DisplayName.Any(character => char.IsControl(character)) &&
                suggestion.Value is { Length: <= 128 } &&
                !suggestion.Value.Any(char.IsControl) &&
                (suggestion.Value.Length > 0 ||
                    suggestion.EmptyValueDescription is null ||
                    suggestion.EmptyValueDescription is { Length: >= 1 and <= 128 } &&
                    !suggestion.EmptyValueDescription.Any(char.IsControl)) &&
                suggestion.IsSensitive == (suggestion.SettingId == "password"))
            .Select(static suggestion => new WebWorldImportSettingSuggestion(
                suggestion.SettingId,
                suggestion.DisplayName,
                suggestion.IsSensitive ? null : suggestion.Value,
                suggestion.IsSensitive,
                suggestion.Value.Length == 0,
                suggestion.Value.Length == 0 ? suggestion.EmptyValueDescription : null))
            .ToArray();

        // A filtered-out suggestion shrinks the array. Example: 3 suggestions where one uses an
        // unknown id leaves 2 != 3, so null.
        return suggestions.Length == preview.Suggestions.Count
            ? new WebWorldImportSettingsPreview(preview.Token, suggestions)
            : null;
    }

    /// <summary>
    /// Chooses the file-count wording only when the presentation explicitly says world counts are
    /// unknown. A null presentation, or one that failed validation, uses the world-count wording.
    /// Example: 12 files, 4096 bytes with unknown counts -&gt; "Imported 12 save-data file(s) (4096
    /// bytes). …".
    /// </summary>
    private static string CreateWorldImportMessage(WorldArchiveImportResult result)
    {
        var presentation = CreateSavePresentation(result.SavePresentation);
        string message = presentation?.WorldCountsKnown == false
            ? $"Imported {result.FilesCopied} save-data file(s) ({result.BytesCopied} bytes). Individual worlds are not enumerated by this provider."
            : $"Imported {result.ActiveWorldCount} active world(s) and {result.FilesCopied} file(s).";

        // The selected name is appended only for player-slot presentations and only when it passes
        // BoundedWorldDisplay.
        if (presentation?.PresentationKind == SaveProviderPresentationKind.PlayerSlots &&
            BoundedWorldDisplay(result.SelectedWorldName) is { } selectedWorldName)
        {
            message += $" Selected session / save slot: {selectedWorldName}.";
        }

        // A null SettingsUpdate makes the switch input null, which matches the discard arm and
        // returns the message unchanged.
        return result.SettingsUpdate?.Status switch
        {
            WorldImportSettingsApplyStatus.Applied => $"{message} Applied {result.SettingsUpdate.SelectedSettingCount} selected saved setting(s).",
            WorldImportSettingsApplyStatus.Unchanged => $"{message} The selected settings were unchanged because Peldedex could not apply them.",
            WorldImportSettingsApplyStatus.Interrupted => $"{message} Peldedex could not confirm the selected settings outcome; local recovery is required before WindRose is started.",
            _ => message
        };
    }

    /// <summary>
    /// Throws when exception is null. TimeoutException and IOException map to 503 and everything
    /// else to 400. The public text is always one of three fixed strings. The exception's own
    /// message is read only from InvalidOperationException, and only for an ordinal prefix test.
    /// </summary>
    internal static WebFailureResponse CreateOperatorFailure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        int statusCode = exception is TimeoutException or IOException ? 503 : 400;
        string message = exception is InvalidOperationException invalidOperation
            ? invalidOperation.Message
            : string.Empty;
        bool requiresInitialization = message.StartsWith(
            "Start WindRose once so it can generate its server identity",
            StringComparison.Ordinal);

        // For 503 the initialization text is never chosen. A timeout or I/O exception leaves
        // message empty, so requiresInitialization is false there in any case.
        string publicMessage = statusCode == 503
            ? "The local Peldedex service could not complete the request. Retry, then use Download Logs for local diagnostic details."
            : requiresInitialization
                ? "Start WindRose once and let it create its first server identity and world, then stop it before importing. Peldedex needs that game-created ServerDescription.json to safely select the imported world."
            : "Peldedex refused the request. Review the visible settings and local Peldedex Activity for details.";

        // The error code string is set only when the initialization prefix matched, and null
        // otherwise.
        return new WebFailureResponse(
            statusCode,
            false,
            publicMessage,
            requiresInitialization
                ? "windrose-initialization-required"
                : null);
    }

    /// <summary>
    /// Copies the status fields as they are, except LastError, which becomes ServerErrorMessage
    /// when non-blank and null otherwise.
    /// </summary>
    private static WebServerStatus CreateStatus(ServerManagementStatusSummary status) => new(
        status.ProfileId,
        status.State,
        status.DesiredState,
        status.UpdatedAtUtc,
        string.IsNullOrWhiteSpace(status.LastError)
            ? null
            : ServerErrorMessage,
        status.ProcessId,
        status.CrashRecoveryDetectedAtUtc);

    /// <summary>
    /// Checks run in order and the first matching branch decides: password, then network port, then
    /// package-declared, then the built-in ids. A setting that fails its branch returns null and
    /// does not fall through to later branches. The secrets are used only by the package-declared
    /// branch.
    /// </summary>
    internal static WebServerSetting? TryCreateVisibleSetting(
        EditableServerSetting setting,
        IReadOnlyCollection<string> secrets)
    {
        if (setting.IsPassword)
        {
            // Only the ids "password" and "admin-password" are accepted as password settings, with
            // a value of at most 512 characters and no control characters.
            if (setting.Id is not ("password" or "admin-password") ||
                setting.Value.Length > 512 ||
                setting.Value.Any(char.IsControl))
            {
                return null;
            }

            // Password settings are the only ones built here with true as the first flag;
            // CreateWebServerSetting always passes false.
            return new WebServerSetting(
                setting.Id,
                BoundedSettingDisplayName(setting.DisplayName, setting.Id),
                setting.Value,
                true,
                false,
                false);
        }

        if (setting.IsNetworkPort)
        {
            // NumberStyles.None allows digits only, so " 2456", "+2456" and "2,456" are rejected.
            // The value is re-emitted in canonical form: "02456" parses to 2456 and is sent as
            // "2456".
            if (!IsSafeSettingId(setting.Id) ||
                !int.TryParse(
                    setting.Value,
                    global::System.Globalization.NumberStyles.None,
                    global::System.Globalization.CultureInfo.InvariantCulture,
                    out int networkPort) ||
                networkPort is < 1 or > 65_535)
            {
                return null;
            }

            return CreateWebServerSetting(
                setting,
                networkPort.ToString(
                    global::System.Globalization.CultureInfo.InvariantCulture));
        }

        if (setting.IsPackageDeclared)
        {
            // The display value and directory choices come from ServerSettingChoicePresentation,
            // which is given the secrets collected in CreateServerTile.
            return IsSafeSettingId(setting.Id) &&
                setting.Value.Length <= 512 &&
                !setting.Value.Any(char.IsControl)
                    ? CreateWebServerSetting(setting) with
                    {
                        DisplayValue =
                            ServerSettingChoicePresentation.SelectDisplayValue(setting, secrets),
                        ChoicesOnly = setting.ChoicesOnly,
                        Choices = ServerSettingChoicePresentation.SelectDirectoryChoices(
                            setting,
                            secrets)
                    }
                    : null;
        }

        // Known built-in ids only; any other id returns null. Names must be 1–128 characters.
        // Max-players accepts any integer that int.TryParse reads with its default style and
        // current culture, re-emitted in invariant form. Ports must be 1–65535. Booleans are
        // normalized to lowercase, so "True" -> "true".
        return setting.Id switch
        {
            "server-name" or "world-name"
                when setting.Value.Length is >= 1 and <= 128 &&
                    !setting.Value.Any(char.IsControl) =>
                    CreateWebServerSetting(setting),
            "max-players"
                when int.TryParse(setting.Value, out int maximumPlayers) =>
                    CreateWebServerSetting(
                        setting,
                        maximumPlayers.ToString(
                            global::System.Globalization.CultureInfo.InvariantCulture)),
            "query-port" or "game-port" or "direct-connection-port"
                when int.TryParse(setting.Value, out int port) &&
                    port is >= 1 and <= 65_535 =>
                    CreateWebServerSetting(
                        setting,
                        port.ToString(
                            global::System.Globalization.CultureInfo.InvariantCulture)),
            "use-direct-connection"
                when bool.TryParse(setting.Value, out bool directConnection) =>
                    CreateWebServerSetting(
                        setting,
                        directConnection
                            ? "true"
                            : "false"),
            "crossplay"
                when bool.TryParse(setting.Value, out bool crossplay) =>
                    CreateWebServerSetting(
                        setting,
                        crossplay
                            ? "true"
                            : "false"),
            _ => null
        };
    }

    /// <summary>
    /// When value is omitted, the raw setting value is used. The display name is bounded with the
    /// id as its fallback.
    /// </summary>
    private static WebServerSetting CreateWebServerSetting(EditableServerSetting setting, string? value = null) => new(
        setting.Id,
        BoundedSettingDisplayName(setting.DisplayName, setting.Id),
        value ?? setting.Value,
        false,
        setting.IsNetworkPort,
        setting.IsPackageDeclared);

    /// <summary>
    /// Accepts 1–64 ASCII letters, digits, '-', '.' or '_': "query-port" passes and "query port"
    /// fails.
    /// </summary>
    private static bool IsSafeSettingId(string value)
        => value is { Length: > 0 and <= 64 } &&
            value.All(static character => char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_');

    /// <summary>
    /// Falls back to the setting id when the trimmed name is empty, longer than 96 characters, or
    /// contains control characters.
    /// </summary>
    private static string BoundedSettingDisplayName(string value, string fallback)
    {
        string normalized = value.Trim();
        return normalized is { Length: <= 96 } &&
            normalized.Any(static character => char.IsControl(character)) is false &&
            normalized.Length > 0
                ? normalized
                : fallback;
    }

    /// <summary>
    /// Not-installed, installing and failed states get fixed text. Otherwise the result depends
    /// only on whether MaintenanceState equals "Current", ignoring case.
    /// </summary>
    private static string CreateMaintenanceDetail(GamePackageManagementSummary package)
        => package.InstallationState switch
        {
            GamePackageInstallationState.NotInstalled =>
                "The dedicated-server package is not installed.",
            GamePackageInstallationState.Installing =>
                "SteamCMD installation or validation is in progress.",
            GamePackageInstallationState.Failed =>
                "Package maintenance failed. Open Peldedex Activity or download diagnostics for local details.",
            _ => string.Equals(package.MaintenanceState, "Current", StringComparison.OrdinalIgnoreCase)
                ? "The installed package is current."
                : "Package maintenance status is available in Peldedex Activity."
        };

    /// <summary>
    /// The package message is used only when, after trimming, it is non-empty, has no control
    /// characters, no slash or backslash, and does not look like a drive path. A drive path here
    /// means a letter then ':' in a string of at least 3 characters, e.g. "C:x". Accepted text is
    /// cut to 256 characters without an ellipsis. Any rejected text falls back to the wording for
    /// the installation state.
    /// </summary>
    private static string CreateInstallationActivityMessage(GamePackageManagementSummary package)
    {
        string fallback = package.InstallationState switch
        {
            GamePackageInstallationState.NotInstalled => "The dedicated-server package is not installed.",
            GamePackageInstallationState.Installing => "The package installation or update is in progress.",
            GamePackageInstallationState.Failed => "The package operation failed. Review local diagnostics before retrying.",
            _ => "The package installation or update completed."
        };
        string? candidate = package.InstallationMessage?.Trim();
        return string.IsNullOrEmpty(candidate) ||
            candidate.Any(char.IsControl) ||
            candidate.Contains('\\', StringComparison.Ordinal) ||
            candidate.Contains('/', StringComparison.Ordinal) ||
            (candidate.Length >= 3 && char.IsAsciiLetter(candidate[0]) && candidate[1] == ':')
                ? fallback
                : candidate.Length > 256 ? candidate[..256] : candidate;
    }

    /// <summary>
    /// With remote updates disabled, the versions are ignored. Otherwise a blank available version,
    /// or one equal to the installed version ignoring case, counts as "Current". Example: installed
    /// "1.2.0", available "1.3.0" -&gt; "Update available".
    /// </summary>
    private static string CreatePackageUpdateState(GamePackageManagementSummary package)
        => package.PackageRemoteUpdatesEnabled
            ? string.IsNullOrWhiteSpace(package.AvailablePackageVersion) ||
                string.Equals(
                    package.AvailablePackageVersion,
                    package.InstalledPackageVersion,
                    StringComparison.OrdinalIgnoreCase)
                    ? "Current"
                    : "Update available"
            : "Remote package updates disabled";

    private static string CreatePlayerActivityDetail(bool isReliable) => isReliable
        ? "Log-derived player activity is available."
        : "Current player activity has not been confirmed.";

    /// <summary>
    /// Names are filtered (non-blank, at most 128 characters, no control characters), de-duplicated
    /// ignoring case with the first spelling kept, capped at 64, and then formatted. The count is
    /// kept only when isReliable holds and the count is non-null and at least 0.
    /// </summary>
    internal static WebCurrentPlayerActivity CreateCurrentPlayerActivity(
        int? onlineCount,
        IReadOnlyList<string> onlinePlayerNames,
        bool isReliable,
        bool? rosterIsReliable = null)
    {
        string[] names = onlinePlayerNames
            .Where(static name => !string.IsNullOrWhiteSpace(name) &&
                name.Length <= 128 &&
                !name.Any(char.IsControl))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(64)
            .Select(PlayerDisplayNames.Format)
            .ToArray();
        bool hasReliableCount = isReliable && onlineCount is >= 0;
        // A null rosterIsReliable counts as acceptable, and only an explicit false hides the
        // names. onlineCount!.Value is reached only after hasReliableCount has confirmed it is
        // non-null. Example: count 2 with names ["A","b","a"] de-duplicates to ["A","b"], and 2 <=
        // 2 shows them. With count 1 the names are dropped.
        bool roster = hasReliableCount &&
            rosterIsReliable != false &&
            names.Length <= onlineCount!.Value;
        return new WebCurrentPlayerActivity(
            hasReliableCount ? onlineCount : null,
            roster ? names : Array.Empty<string>(),
            hasReliableCount,
            hasReliableCount && rosterIsReliable == false
                ? "Player count is available; player names and join/leave events are unavailable."
                : hasReliableCount && !roster
                    ? "Current player count is confirmed; Peldedex omitted a player-name list that did not match it."
                    : CreatePlayerActivityDetail(hasReliableCount))
        {
            RosterIsReliable = rosterIsReliable
        };
    }

    /// <summary>
    /// Builds nine metric entries, each with a fixed label that is reused in its detail sentence.
    /// </summary>
    private static WebHostPerformanceSources CreatePerformanceSources(HostPerformanceSources sources) => new(
        CreatePerformanceAvailability("CPU", sources.Cpu),
        CreatePerformanceAvailability("Logical-processor CPU", sources.LogicalCpu),
        CreatePerformanceAvailability("Memory", sources.Memory),
        CreatePerformanceAvailability("Disk activity", sources.DiskActivity),
        CreatePerformanceAvailability("Disk throughput", sources.DiskThroughput),
        CreatePerformanceAvailability("Disk latency", sources.DiskLatency),
        CreatePerformanceAvailability("Disk queue", sources.DiskQueue),
        CreatePerformanceAvailability("Network", sources.Network),
        CreatePerformanceAvailability("Temperature", sources.Temperature));

    private static WebHostPerformanceSample CreateHostPerformanceSample(HostPerformanceSample sample) => new(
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
    /// Uptime is optional here; a missing value becomes null rather than "00:00:00".
    /// </summary>
    private static WebServerPerformanceSample CreateServerPerformanceSample(ServerPerformanceSample sample) => new(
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
    /// The reliability label is "Unavailable" whenever the metric is unavailable. Otherwise it is
    /// chosen from the reliability kind, with unmatched kinds falling to the service label. The raw
    /// reliability value is still passed beside the label.
    /// </summary>
    private static WebPerformanceMetricAvailability CreatePerformanceAvailability(
        string metric,
        PerformanceMetricAvailability availability)
    {
        bool available = availability.IsAvailable;
        string reliability = available
            ? availability.Reliability switch
            {
                PerformanceMetricReliability.HardwareSensor => "Windows firmware telemetry",
                PerformanceMetricReliability.WindowsHost => "Windows operating-system telemetry",
                PerformanceMetricReliability.Estimated => "Peldedex estimated telemetry",
                _ => "Peldedex Service telemetry"
            }
            : "Unavailable";
        return new WebPerformanceMetricAvailability(
            available,
            reliability,
            availability.Reliability,
            availability.IsAvailable
                ? metric + " telemetry is available from Peldedex Service."
                : metric + " telemetry is unavailable on this host.");
    }

    /// <summary>
    /// Only the notice's Metric and Severity are read. The metric is lowercased and mapped to a
    /// fixed label, with unknown metrics labelled "Host performance". The message is built from
    /// severity alone.
    /// </summary>
    private static WebPerformanceNotice CreatePerformanceNotice(PerformanceNotice notice)
    {
        string metricLabel = notice.Metric.ToLowerInvariant() switch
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
        string message = notice.Severity switch
        {
            PerformanceNoticeSeverity.Warning => $"{metricLabel} reached a warning threshold.",
            PerformanceNoticeSeverity.Critical => $"{metricLabel} reached a critical threshold.",
            _ => $"{metricLabel} telemetry is being collected."
        };
        return new WebPerformanceNotice(metricLabel, notice.Severity, message);
    }

    /// <summary>
    /// Exact, case-sensitive match on four known ids; any other id, including a differently cased
    /// one, maps to "managed-server".
    /// </summary>
    private static string CanonicalPackageId(string packageId) => packageId switch
    {
        "core-keeper" => "core-keeper",
        "windrose" => "windrose",
        "valheim" => "valheim",
        "icarus" => "icarus",
        _ => "managed-server"
    };

    /// <summary>
    /// Uses the same four ids as CanonicalPackageId; unknown ids display as "Managed server".
    /// </summary>
    private static string CanonicalPackageDisplayName(string packageId) => packageId switch
    {
        "core-keeper" => "Core Keeper",
        "windrose" => "WindRose",
        "valheim" => "Valheim",
        "icarus" => "Icarus",
        _ => "Managed server"
    };

    /// <summary>
    /// Current activity per server goes through CreateCurrentPlayerActivity with its filtering and
    /// count checks. The today and week name lists are only passed through
    /// PlayerDisplayNames.Format, without that filtering.
    /// </summary>
    private static WebPlayerActivityReport CreatePlayerActivity(
        PlayerActivityReportResult report) => new(
            report.GeneratedAtUtc,
            report.RetentionDays,
            report.Dates,
            report.Servers.Select(server => new WebServerPlayerActivity(
                    server.ProfileId,
                    server.DisplayName,
                    server.PackageId,
                    TrustedPackageColors.GetProjectedOrNeutral(server.AccentColor).CssHex,
                    CreateCurrentPlayerActivity(
                        server.Current.OnlineCount,
                        server.Current.OnlinePlayerNames,
                        server.Current.IsReliable,
                        server.Current.RosterIsReliable),
                    server.TodayUniquePlayers,
                    server.TodayConnections,
                    server.TodayPlayerNames.Select(PlayerDisplayNames.Format).ToArray(),
                    server.WeekUniquePlayers,
                    server.WeekConnections,
                    server.WeekPlayerNames.Select(PlayerDisplayNames.Format).ToArray(),
                    server.Daily))
                .ToArray());
}
