/*
 * Turns service and store state (profiles, service management details, installation and firewall
 * status, power schedules, router detection, Remote Portal telemetry and activity records) into
 * labels, tool tips, enable flags and small presentation records for the desktop shell. Every
 * member is a static function of its arguments, and no mutable state is shared; the only shared
 * values are the constants and the two read-only intervals. The rules build on one another: update
 * availability reuses the update action, firewall text reuses the install check, and activity
 * reconciliation reuses the terminal-status test. Service details are trusted only when their
 * profile id, and usually their package identity, match the profile. Freshness checks take the
 * current time as an argument.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using Peldedex.Core.Configuration;
using Peldedex.Core.Activity;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Peldedex.Core.Power;

namespace Peldedex.Desktop;

/// <summary>
/// Small pure rules for presenting native state. Keeping them here lets the WPF
/// shell remain a projection of Store state instead of owning lifecycle policy.
/// </summary>
internal static class NativePresentationRules
{
    internal const string InstallationQueuedNetworkSummary =
        "Waiting — another game is downloading. One game downloads at a time; this meter starts when its download does.";
    /// <summary>
    /// Kept public so other code can recognise text built by FormatCrashRestartFeedback by the way
    /// it starts.
    /// </summary>
    internal const string CrashRestartFeedbackPrefix = "Crashed at ";
    /// <summary>
    /// PermanentRemoval returns this when the service details cannot be tied to this exact profile
    /// and package, or when the service's own reason is unfit to show.
    /// </summary>
    internal const string PermanentRemovalUnverifiedReason =
        "Permanent removal is unavailable until Peldedex Service verifies this server's removal support.";
    /// <summary>
    /// PermanentRemoval returns this as the Reason when removal is available, so the Reason it
    /// returns is never empty.
    /// </summary>
    internal const string PermanentRemovalHelp =
        "Permanently deletes this stopped managed server, including its profile, installation, data, backups, logs, runtime state and declared firewall rules, after you type REMOVE. This cannot be undone.";
    /// <summary>
    /// BuildServerSettingsSnapshot rejects this key when it comes from package settings and always
    /// adds it itself from the explicit consent flag.
    /// </summary>
    internal const string AllowPublicFirewallSettingId = "allow-public-firewall";
    /// <summary>
    /// FormatRecentLogText falls back to this only when there is no log text and no game download
    /// is active.
    /// </summary>
    internal const string EmptyRecentLogText = "No recent log lines are available.";

    /// <summary>
    /// The time is formatted as given, with no conversion, so callers must pass local time; for
    /// example 14:05 local gives "Crashed at 2:05 PM." in an English culture.
    /// </summary>
    internal static string FormatCrashRestartFeedback(DateTimeOffset crashedAtLocal) =>
        $"{CrashRestartFeedbackPrefix}{crashedAtLocal:h:mm tt}. Peldedex is restarting it automatically; players can rejoin once it shows Ready.";

    /// <summary>
    /// Returns whether permanent removal may be offered, plus the text to show in either case.
    /// </summary>
    internal static (bool Available, string Reason) PermanentRemoval(
        ServerProfile profile,
        ServerManagementDetailsResult? details)
    {
        // The details count only if they describe this profile and the exact package id, version
        // and install path it stores. Details for another profile, or details from before a
        // package change, fall through to the unverified reason.
        if (details is null ||
            details.ProfileId != profile.Id ||
            details.Package is not { } package ||
            package.PackageId != profile.Package.PackageId ||
            package.PackageVersion != profile.Package.PackageVersion ||
            package.InstallationRelativePath != profile.Package.Distribution.InstallDirectoryRelativePath)
        {
            return (false, PermanentRemovalUnverifiedReason);
        }
        // Removal is offered only when the service reports support and also supplies no blocking
        // reason; a supported flag that comes with a reason still takes the reason path below.
        if (details.SupportsPermanentRemoval && details.PermanentRemovalUnavailableReason is null)
        {
            return (true, PermanentRemovalHelp);
        }
        // A service reason is shown only if it is non-empty, at most 256 characters and free of
        // control characters. For example, a 300-character reason or one containing a newline is
        // replaced by the generic unverified text.
        const int maximumReasonLength = 256;
        var reason = details.PermanentRemovalUnavailableReason;
        var publishable = !string.IsNullOrEmpty(reason)
            && reason.Length <= maximumReasonLength
            && !reason.Any(char.IsControl);
        // The null-forgiving operator holds here because publishable is true only for a non-empty
        // reason.
        return (false, publishable ? reason! : PermanentRemovalUnverifiedReason);
    }

    /// <summary>
    /// Offers running a missed sleep only when an enabled, not-all-day schedule has been evaluated
    /// (both its date and its decision time are set) and its last decision was a failed request or
    /// a miss while unavailable. An override record must also be present and disabled. A null
    /// status, schedule or override gives false.
    /// </summary>
    internal static bool CanRunMissedSchedule(HostPowerStatus? status) =>
        status?.Schedule is { Enabled: true, AllDay: false } schedule &&
        schedule.LastEvaluatedSleepLocalDate is not null &&
        schedule.LastDecisionAtUtc is not null &&
        schedule.LastDecision is HostSleepDecision.SleepRequestFailed or HostSleepDecision.MissedWhilePeldedexWasUnavailable &&
        status.Override is { Enabled: false };

    /// <summary>
    /// A schema-1 profile can use its installation when its package is a known built-in one; a
    /// schema-2 profile only when the service details match its exact package, version, install
    /// path and distribution provider.
    /// </summary>
    internal static bool CanUseGameInstallation(
        ServerProfile profile,
        ServerManagementDetailsResult? details) => profile.SchemaVersion == 1
            ? BuiltInGamePackageFacts.IsKnown(profile.Package.PackageId)
            : profile.SchemaVersion == 2 && details?.ProfileId == profile.Id &&
                details.Capabilities is not null &&
                details.Package is { } package &&
                package.PackageId == profile.Package.PackageId &&
                package.PackageVersion == profile.Package.PackageVersion &&
                package.InstallationRelativePath == profile.Package.Distribution.InstallDirectoryRelativePath &&
                profile.Package.Distribution.Provider switch
                {
                    DistributionProvider.SteamCmd => package.UpdateProvider == "SteamCmd" &&
                        package.SteamAppId is > 0 &&
                        package.SteamAppId == profile.Package.Distribution.SteamAppId,
                    DistributionProvider.HttpsZip => package.UpdateProvider == "HttpsZip" &&
                        package.SteamAppId is null &&
                        profile.Package.Distribution.SteamAppId is null,
                    _ => false
                };

    /// <summary>
    /// Prefer the service's current facts only for the profile, package and version it
    /// identifies. Fall back to the service-owned immutable contract for that same
    /// package, or to no capability at all for an unknown package.
    /// </summary>
    internal static GamePackageCapabilities ResolveCapabilities(
        ServerProfile profile,
        ServerManagementDetailsResult? details)
    {
        // Only the profile id and the package version are compared before the service's live
        // capabilities are used, and the service must have supplied capabilities.
        if (details is not null && details.ProfileId == profile.Id &&
            details.Package?.PackageVersion == profile.Package.PackageVersion &&
            details.Capabilities is not null)
        {
            return details.Capabilities;
        }

        // Schema 2 falls back to an empty capability set. Every other schema, including unexpected
        // numbers, asks BuiltInGamePackageFacts by package id.
        return profile.SchemaVersion == 2
            ? new()
            : BuiltInGamePackageFacts.GetCapabilities(profile.Package.PackageId);
    }

    /// <summary>
    /// Returns the adapter update button's caption and whether it is enabled;
    /// AdapterPackageUpdateAvailability also uses the flag as its up-to-date test.
    /// </summary>
    internal static (string Action, bool Available) AdapterPackageUpdateAction(
        string installed,
        string available)
    {
        // A blank catalog version means nothing has been looked up yet, so the button offers a
        // check and stays enabled.
        if (string.IsNullOrWhiteSpace(available)) return ("Check for updates", true);

        // When both strings parse as System.Version they compare numerically: installed 1.2.0
        // against 1.10.0 offers "Update to 1.10.0", while installed 2.0 against 1.9 gives a
        // disabled "Up to date", so an older version is never offered.
        if (Version.TryParse(installed, out var installedVersion) &&
            Version.TryParse(available, out var latestVersion))
            return latestVersion > installedVersion
                ? ("Update to " + available, true)
                : ("Up to date", false);

        // If either string does not parse as a version, any ordinal difference in either direction
        // counts as an update; identical text counts as up to date.
        return !string.Equals(installed, available, StringComparison.Ordinal)
            ? ("Update to " + available, true)
            : ("Up to date", false);
    }

    /// <summary>
    /// Alert only for a real upgrade — an empty catalog, an unparseable installed version, or an
    /// installed-ahead-of-catalog state is not news.
    /// </summary>
    internal static string? AdapterPackageUpdateNotice(string name, string installed, string available)
    {
        // Unlike AdapterPackageUpdateAction there is no fallback to text comparison, so
        // non-numeric versions never raise a notice; for example "Adapter", "1.2" and "1.3" give
        // "Adapter: 1.2 → 1.3".
        return Version.TryParse(installed, out var installedVersion) &&
            Version.TryParse(available, out var latestVersion) &&
            latestVersion > installedVersion
            ? $"{name}: {installed} → {available}"
            : null;
    }

    /// <summary>
    /// Null unless the facts say an update is available. The check time, when known, is appended in
    /// local time as month, day and clock time.
    /// </summary>
    internal static string? SteamUpdateNotice(string name, GamePackageManagementFacts? package) =>
        package is not { SteamUpdateAvailable: true }
            ? null
            : $"{name}: Steam build {package.InstalledSteamBuildId} → {package.LatestSteamBuildId}" +
                (package.SteamUpdateCheckedAtUtc is { } checkedAt
                    ? $" (checked {checkedAt.ToLocalTime():MMM d, h:mm tt})"
                    : string.Empty);

    /// <summary>
    /// The checks run in a fixed order and the first that blocks wins: connection, lifecycle
    /// operation, installation, schema, then up to date. So an offline service with a busy
    /// lifecycle reports only the connection message.
    /// </summary>
    internal static (bool Allowed, string Reason) AdapterPackageUpdateAvailability(
        bool serviceOnline,
        bool lifecycleBusy,
        bool installing,
        int profileSchemaVersion,
        string installed,
        string available)
    {
        if (!serviceOnline)
            return (false, "Peldedex Service is not connected. Reconnect to the Service before checking or applying a signed adapter update. This is not the game's running/stopped state.");
        if (lifecycleBusy)
            return (false, "A start, stop or restart operation is in progress for this server. Wait for it to finish before updating its signed adapter.");
        if (installing)
            return (false, "Game installation or game-file updating is in progress for this server. Wait for it to finish before updating its signed adapter.");
        // Only schema 1 and schema 2 profiles are understood by the updater; every other schema
        // number is refused before any version comparison.
        if (profileSchemaVersion != 1 && profileSchemaVersion != 2)
            return (false, "This profile format is not supported by the signed adapter updater. Repair or update its profile before applying an adapter update; existing server files are unchanged.");
        // This reuses the button rule, so a blank available version is not blocked here; the
        // caller then sees an allowed "Check for updates".
        if (!AdapterPackageUpdateAction(installed, available).Available)
            return (false, "The installed adapter is already up to date. Peldedex will not install an older adapter version.");

        // The allowed text differs by schema: a schema 1 server must be stopped because it is
        // being converted, while schema 2 allows compatible changes during a run.
        return profileSchemaVersion == 1
            ? (true, "Check and apply the signed game-adapter update, not game server files. Stop this legacy server first; Peldedex preserves its settings, ports, world locations and original profile while converting it to the verified signed adapter.")
            : (true, "Check and apply the signed game-adapter update, not game server files. Compatible changes can apply while running; changes to the live launch or ports require a stopped server.");
    }

    /// <summary>
    /// Strips a trailing "#digits" tag from a player name, after trimming.
    /// </summary>
    internal static string FormatPlayerDisplayName(string name)
    {
        var trimmed = name.Trim();
        // LastIndexOf takes the final '#', so "A#1#2" becomes "A#1".
        var hash = trimmed.LastIndexOf('#');
        // No '#', a leading '#' (as in "#123"), or a '#' as the last character keeps the trimmed
        // name whole.
        if (hash <= 0 || hash == trimmed.Length - 1) return trimmed;

        // The tag must be ASCII digits only; "Ann#12a" is kept unchanged.
        foreach (var character in trimmed.AsSpan(hash + 1))
            if (character is < '0' or > '9') return trimmed;

        // Spaces before the '#' are trimmed too: "Ann #0042" becomes "Ann".
        return trimmed[..hash].TrimEnd();
    }

    /// <summary>
    /// Backups are allowed only in the Stopped and Error states; every other state blocks them.
    /// </summary>
    internal static bool CanCreateOrRestoreBackup(ServerState state) =>
        state is ServerState.Stopped or ServerState.Error;

    /// <summary>
    /// A non-blank service detail replaces the default sentence. The final flag is true only for
    /// Ready, and every state other than Ready and Unconfirmed shows as not running.
    /// </summary>
    internal static NativeServerReadinessPresentation PresentServerReadiness(
        ServerReadinessState readiness,
        string? detail) => readiness switch
        {
            ServerReadinessState.Ready => new(
                "Ready",
                string.IsNullOrWhiteSpace(detail)
                    ? "Reviewed current-run evidence says this server is ready for players."
                    : detail,
                true),
            ServerReadinessState.Unconfirmed => new(
                "Readiness unconfirmed",
                string.IsNullOrWhiteSpace(detail)
                    ? "Peldedex has not confirmed player readiness from reviewed current-run evidence."
                    : detail,
                false),
            _ => new(
                "Not running",
                string.IsNullOrWhiteSpace(detail) ? "The server is not running." : detail,
                false)
        };

    /// <summary>
    /// Only a fully Installed package can start; Installing, Failed and NotInstalled cannot.
    /// </summary>
    internal static bool CanStartInstalledPackage(GamePackageInstallationState state) =>
        state == GamePackageInstallationState.Installed;

    /// <summary>
    /// A null installation state, meaning unknown, never allows applying rules.
    /// </summary>
    internal static bool CanApplyFirewallRules(GamePackageInstallationState? state) =>
        state == GamePackageInstallationState.Installed;

    /// <summary>
    /// When any owned rule exists, the action stays usable so those rules can be removed, even if
    /// the package is not installed.
    /// </summary>
    internal static bool CanUseFirewallAction(
        bool anyOwnedRulePresent,
        GamePackageInstallationState? installationState) =>
        anyOwnedRulePresent || CanApplyFirewallRules(installationState);

    /// <summary>
    /// The order is real log text first, then the download message, then the empty message;
    /// whitespace-only text counts as no text.
    /// </summary>
    internal static string FormatRecentLogText(string? text, bool gameDownloadActive = false) =>
        !string.IsNullOrWhiteSpace(text) ? text!
        : gameDownloadActive ? DownloadingRecentLogText : EmptyRecentLogText;

    internal const string DownloadingRecentLogText =
        "The game is downloading. Log lines appear once the server runs.";

    /// <summary>A game download runs while its package installs or the server updates.</summary>
    internal static bool IsGameDownloadActive(GamePackageInstallationState? installationState, ServerState tileState) =>
        installationState == GamePackageInstallationState.Installing || tileState == ServerState.Updating;

    /// <summary>A map list in one line: its first map (the one the game starts on) and how many follow.</summary>
    internal static string MapListSummary(string? value)
    {
        // Anything GameAdapterMapList rejects, including null, reads as no maps chosen.
        if (!GameAdapterMapList.IsValid(value)) return "No maps chosen";
        var items = GameAdapterMapList.Items(value!);
        // One map shows alone; for example three maps A, B and C give "A + 2 more".
        return items.Count == 1 ? items[0] : $"{items[0]} + {items.Count - 1} more";
    }

    /// <summary>
    /// A blank custom label falls back to On or Off, so a setting with no custom labels still reads
    /// sensibly.
    /// </summary>
    internal static string BooleanSettingLabel(bool value, string? trueLabel, string? falseLabel) =>
        value
            ? string.IsNullOrWhiteSpace(trueLabel) ? "On" : trueLabel!
            : string.IsNullOrWhiteSpace(falseLabel) ? "Off" : falseLabel!;

    /// <summary>
    /// The choice the duration list shows while a timed override runs: when it ends, in local time.
    /// Null while no override is active, for all-night overrides (their own item) and for the
    /// persistent override with no expiry.
    /// </summary>
    internal static string? FormatScheduleOverrideActiveChoice(ScheduleOverrideState state, TimeZoneInfo timeZone) =>
        state is { Enabled: true, AllNight: false, ExpiresAtUtc: { } expiresAtUtc }
            ? "Until " + TimeZoneInfo.ConvertTime(expiresAtUtc, timeZone).ToString("g", CultureInfo.CurrentCulture)
            : null;

    /// <summary>The router named in a sentence: its detected name, else its address, else "your router".</summary>
    internal static string ManagedPortsRouterName(ManagedPortsStatus? status)
    {
        // No status yet gives the generic phrase.
        if (status is null) return "your router";
        // A detected identity is used only when the detection flag is set and its display name is
        // not blank.
        if (status.RouterIdentity is { IsDetected: true } identity && !string.IsNullOrWhiteSpace(identity.DisplayName))
            return identity.DisplayName;
        // Address preference runs from the effective router address, to a non-empty configured
        // address, to the detected gateway. A configured address of only spaces still wins over
        // the gateway and then falls to the generic phrase below.
        var address = status.EffectiveRouterAddress
            ?? (status.Configuration.RouterAddress.Length != 0 ? status.Configuration.RouterAddress : status.DetectedGatewayAddress);
        return string.IsNullOrWhiteSpace(address) ? "your router" : "the router at " + address;
    }

    /// <summary>
    /// The accessible name joins the detail after a full stop when there is one: "Router: name.
    /// detail".
    /// </summary>
    internal static string ManagedPortsRouterAccessibleName(ManagedPortsRouterIdentity router) =>
        string.IsNullOrWhiteSpace(router.Detail)
            ? "Router: " + router.DisplayName
            : "Router: " + router.DisplayName + ". " + router.Detail;

    /// <summary>
    /// The non-short-circuit &amp; evaluates all four flags; all must be true, which gives the same
    /// result as &amp;&amp;.
    /// </summary>
    internal static bool CanEditPackageSetting(
        bool serviceOnline,
        bool canModifyServer,
        bool settingsSourceAvailable,
        bool settingCanEdit) =>
        serviceOnline & canModifyServer & settingsSourceAvailable & settingCanEdit;

    /// <summary>
    /// The order decides the text: a null status reads as checking, then all rules present, then
    /// some present, then not required. Only a necessary, rule-free status consults the
    /// installation state, where null reads as not installed and Installed reads as closed.
    /// </summary>
    internal static string FormatFirewallActionText(
        ServerFirewallStatusResult? status,
        GamePackageInstallationState? installationState) => status is null
            ? "Checking Windows Firewall"
            : status.AllRulesPresent
                ? "Windows Firewall Open"
                : status.AnyRulePresent
                    ? "Windows Firewall Partial"
                    : !status.IsNecessary
                        ? "Windows Firewall Not Required"
                        : installationState switch
                        {
                            null or GamePackageInstallationState.NotInstalled => "Windows Firewall · Not Installed",
                            GamePackageInstallationState.Installing =>
                                "Windows Firewall · Installing",
                            GamePackageInstallationState.Failed => "Windows Firewall · Install Failed",
                            _ => "Windows Firewall Closed"
                        };

    /// <summary>
    /// The firewall action appears as soon as any status has arrived, whatever that status says.
    /// </summary>
    internal static bool ShouldShowFirewallAction(ServerFirewallStatusResult? status) => status is not null;

    /// <summary>
    /// The installation state defaults to Installed, so callers that omit it get the installed
    /// wording when no rules are present.
    /// </summary>
    internal static string FormatFirewallToolTip(
        string packageName,
        ServerFirewallStatusResult? status,
        ServerState state,
        GamePackageInstallationState? installationState = GamePackageInstallationState.Installed)
    {
        if (status is null)
        {
            return $"Peldedex is checking the exact Windows Firewall declarations for {packageName}.";
        }

        // Each endpoint becomes an upper-cased protocol name and one port or an en-dash range with
        // invariant digits, for example "UDP 2456" or "UDP 2456–2458".
        var fixedPorts = string.Join(", ", status.Endpoints.Select(endpoint =>
        {
            var label = endpoint.Protocol.ToString().ToUpperInvariant();
            return endpoint.StartPort == endpoint.EndPort
                ? $"{label} {endpoint.StartPort.ToString(CultureInfo.InvariantCulture)}"
                : $"{label} {endpoint.StartPort.ToString(CultureInfo.InvariantCulture)}–{endpoint.EndPort.ToString(CultureInfo.InvariantCulture)}";
        }));
        // A null program list is treated as empty; each program reads as its executable name with
        // its protocol in upper case.
        var applicationAccess = string.Join(", ", (status.Programs ?? [])
            .Select(program => $"{program.ExecutableName} ({program.Protocol.ToString().ToUpperInvariant()})"));
        // At most two parts are collected, ports and then programs, joined by "; ". With neither,
        // a fixed phrase says nothing is declared.
        var demandSummaries = new List<string>(capacity: 2);
        if (fixedPorts.Length > 0) demandSummaries.Add($"fixed ports {fixedPorts}");
        if (applicationAccess.Length > 0) demandSummaries.Add($"application access for {applicationAccess}");
        var declarations = demandSummaries.Count == 0
            ? "no fixed ports or application-access rule in the selected mode"
            : string.Join("; ", demandSummaries);
        // The running warning appears only in texts that offer to remove rules, since removing
        // them can cut off connected clients.
        var runningNotice = state is ServerState.Starting or ServerState.Running
            ? " The server is running; direct clients may disconnect and a confirmation is required."
            : string.Empty;

        // When the mode does not need access, any remaining rules are obsolete ones; clicking
        // offers to remove them.
        if (!status.IsNecessary)
        {
            return status.AnyRulePresent
                ? $"{status.Summary} The current mode declares {declarations}. Click to remove only Peldedex's obsolete exact rules.{runningNotice} Router forwarding is separate."
                : $"Windows Firewall access is not required for {packageName}'s selected connection mode; it declares {declarations}.";
        }

        // With all rules present the click removes them; with only some present it asks for
        // removal first, so a clean set can be applied afterwards.
        if (status.AnyRulePresent)
        {
            return status.AllRulesPresent
                ? $"Windows Firewall access is open for {packageName}: {declarations}. Click to remove only Peldedex's exact rules.{runningNotice} Router forwarding is separate."
                : $"{status.Summary} Declared Windows access for {packageName}: {declarations}. Click to remove this profile's remaining Peldedex-owned rules before applying a clean set.{runningNotice} Router forwarding is separate.";
        }

        // No rules and no installed package: explain per installation state, with null and
        // NotInstalled both taking the default sentence.
        if (!CanApplyFirewallRules(installationState))
        {
            return installationState switch
            {
                GamePackageInstallationState.Installing =>
                    $"{packageName} is still downloading or installing. Windows Access stays disabled until the package is installed and its trusted executable is ready.",
                GamePackageInstallationState.Failed =>
                    $"{packageName} did not finish installing. Retry the package installation; Windows Access becomes available only after the tile reports Installed.",
                _ => $"{packageName} is not installed. Install the package before applying its declared Windows Firewall access."
            };
        }

        // Reached only when access is needed, no owned rule exists and the package is Installed.
        return $"Windows Firewall access is closed for {packageName}: {declarations}. Click to request elevation and apply Peldedex's exact rules. Router forwarding is separate.";
    }

    /// <summary>
    /// A paused installation appears as the Failed state with the Paused phase, so both must match;
    /// a null status gives false.
    /// </summary>
    internal static bool IsInstallationPaused(GamePackageInstallationStatus? status) =>
        status?.State == GamePackageInstallationState.Failed &&
        status.Phase == GamePackageInstallationPhase.Paused;

    /// <summary>
    /// Pausing is allowed only while Installing and outside the Validating and Finalizing phases.
    /// </summary>
    internal static bool CanPauseInstallation(GamePackageInstallationStatus? status) =>
        status?.State == GamePackageInstallationState.Installing &&
        status.Phase is not GamePackageInstallationPhase.Validating and not GamePackageInstallationPhase.Finalizing;

    /// <summary>
    /// The install action needs the install provider to be available and modify rights. A running
    /// installation blocks a second request, while Installed and Failed allow a reinstall or a
    /// retry.
    /// </summary>
    internal static bool CanRequestPackageInstallation(
        GamePackageInstallationState state,
        bool steamCmdInstallAvailable,
        bool profileCanModify) =>
        steamCmdInstallAvailable & profileCanModify &&
        state != GamePackageInstallationState.Installing;

    /// <summary>
    /// Detects the move from Installing to a final state; an unknown previous state (null) never
    /// counts as finishing.
    /// </summary>
    internal static bool DidPackageInstallationFinish(
        GamePackageInstallationState? previous,
        GamePackageInstallationState current) =>
        previous == GamePackageInstallationState.Installing &&
        current is GamePackageInstallationState.Installed or GamePackageInstallationState.Failed;

    /// <summary>
    /// An open activity titled "&lt;package name&gt; package" is reconciled once the durable state
    /// is Installed or Failed. Activities already in a terminal status, including Information, are
    /// left alone.
    /// </summary>
    internal static bool ShouldReconcilePackageInstallationActivity(
        string? existingTitle,
        string? existingStatus,
        string packageDisplayName,
        GamePackageInstallationState durableState) =>
        durableState is GamePackageInstallationState.Installed or GamePackageInstallationState.Failed &&
        string.Equals(existingTitle, packageDisplayName + " package", StringComparison.Ordinal) &&
        !IsTerminalActivity(existingStatus) &&
        !string.Equals(existingStatus, "Information", StringComparison.Ordinal);

    /// <summary>
    /// A final state is reported either on an observed Installing-to-final transition, or when a
    /// matching activity is still pending even though the transition was not seen, for example when
    /// the previous state is null.
    /// </summary>
    internal static bool ShouldReportPackageInstallationResult(
        GamePackageInstallationState? previous,
        GamePackageInstallationState current,
        bool hasMatchingPendingActivity) =>
        current is GamePackageInstallationState.Installed or GamePackageInstallationState.Failed &&
        (DidPackageInstallationFinish(previous, current) || hasMatchingPendingActivity);

    internal static (byte Red, byte Green, byte Blue) GetProjectedPackageAccentRgb(
        string? accentColor)
    {
        // TrustedPackageColors decides the colour, giving a neutral one when the declared accent
        // is not accepted.
        var color = TrustedPackageColors.GetProjectedOrNeutral(accentColor);
        return (color.Red, color.Green, color.Blue);
    }

    internal static (byte Red, byte Green, byte Blue) GetProjectedProfileAccentRgb(
        Guid profileId,
        ServerManagementDetailsResult? details)
    {
        // Details for a different profile are ignored, so a stale details result cannot paint this
        // profile's accent; the colour is then neutral.
        var accentColor = details is not null && details.ProfileId == profileId
            ? details.Package?.AccentColor
            : null;
        return GetProjectedPackageAccentRgb(accentColor);
    }

    /// <summary>
    /// Builds the join-identifier row: whether the package has one, its label, the value or an
    /// unavailable text, and whether the value is usable.
    /// </summary>
    internal static NativeJoinIdentifierPresentation CreateJoinIdentifierPresentation(
        string packageId,
        string? connectionIdentifier,
        bool valheimCrossplay)
    {
        var keeper = string.Equals(packageId, "core-keeper", StringComparison.Ordinal);
        var windrose = string.Equals(packageId, "windrose", StringComparison.Ordinal);
        var valheim = string.Equals(packageId, "valheim", StringComparison.Ordinal);
        // The identifier is trimmed before validation, and the trimmed form is what gets
        // displayed.
        var normalized = connectionIdentifier?.Trim();
        // The rules differ per package: keeper takes 1 to 256 characters with no control
        // characters, windrose takes 6 to 64 ASCII letters or digits, and valheim takes exactly
        // six ASCII digits. Any other package is never available, so "123456" passes for valheim
        // but "12345a" does not.
        var available = normalized is not null && (keeper
            ? normalized.Length is > 0 and <= 256 && !normalized.Any(char.IsControl)
            : windrose
                ? normalized.Length is >= 6 and <= 64 && normalized.All(char.IsAsciiLetterOrDigit)
                : valheim && normalized.Length == 6 && normalized.All(char.IsAsciiDigit));
        var label = keeper ? "Game ID" : windrose ? "Invite code" : "Join code";
        // The Crossplay hint appears only for valheim with Crossplay off; every other case says
        // just "Not available".
        var unavailable = valheim && !valheimCrossplay ? "Not available — Crossplay is Off" : "Not available";
        // The first flag is true only for the three known packages, so callers can hide the row
        // for all others.
        return new(keeper || windrose || valheim, label, available ? normalized! : unavailable, available);
    }

    /// <summary>
    /// A blank observed world name shows as "Unavailable".
    /// </summary>
    internal static string ObservedWorldDisplayValue(string? value) =>
        !string.IsNullOrWhiteSpace(value) ? value! : "Unavailable";

    internal static bool TryGetPortSettingCopyValue(
        string settingId,
        string? value,
        out string normalized,
        bool isNetworkPort = false,
        bool isPackageDeclared = false)
    {
        // The out value is set to empty first, so a non-port setting still leaves an empty string
        // behind.
        normalized = string.Empty;
        return IsPortSettingId(settingId, isNetworkPort, isPackageDeclared) &&
            TryGetPortCopyValue(value, out normalized);
    }

    /// <summary>
    /// Precedence is isNetworkPort OR (not declared AND one of three fixed ids). A package-declared
    /// setting counts only through its network-port flag, and the fixed ids count only for settings
    /// that are not declared.
    /// </summary>
    internal static bool IsPortSettingId(
        string settingId,
        bool isNetworkPort = false,
        bool isPackageDeclared = false) => isNetworkPort || !isPackageDeclared &&
            settingId is "game-port" or "query-port" or "direct-connection-port";

    internal static bool TryGetPortCopyValue(string? value, out string normalized)
    {
        normalized = string.Empty;
        // NumberStyles.None allows only digits: " 80", "+80" and "1,000" fail, and values too
        // large for int fail as well. Only 1 through 65535 are accepted, so "0" and "65536" are
        // rejected.
        if (!int.TryParse(
                value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var numeric) ||
            numeric is < 1 or > 65535)
        {
            return false;
        }

        // The output is re-rendered from the number, so "0080" is copied as "80".
        normalized = numeric.ToString(CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// A finished save is applied only if its profile is still the active one and no newer edit
    /// generation has started; a save of generation 4 that finishes after an edit raised it to 5 is
    /// ignored.
    /// </summary>
    internal static bool ShouldApplyProfileSaveCompletion(
        Guid snapshotProfileId,
        Guid? activeProfileId,
        long snapshotGeneration,
        long currentGeneration) =>
        activeProfileId == snapshotProfileId && snapshotGeneration == currentGeneration;

    /// <summary>
    /// Edits are pending only when the dirty profile is the active one and the edit generation is
    /// ahead of the saved generation; a null dirty id gives false.
    /// </summary>
    internal static bool HasPendingProfileEdits(
        Guid? dirtyProfileId,
        Guid? activeProfileId,
        long editGeneration,
        long persistedGeneration) =>
        dirtyProfileId is not null && dirtyProfileId == activeProfileId && editGeneration > persistedGeneration;

    internal static IReadOnlyDictionary<string, string> BuildServerSettingsSnapshot(
        IEnumerable<KeyValuePair<string, string>> packageSettings,
        bool allowPublicFirewallProfile)
    {
        ArgumentNullException.ThrowIfNull(packageSettings);

        // Keys are compared ordinally, so "Port" and "port" are two different settings.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in packageSettings)
        {
            // A blank key fails the whole snapshot instead of being skipped.
            if (string.IsNullOrWhiteSpace(pair.Key))
                throw new InvalidOperationException(
                    "A package-defined server setting has no identifier.");
            // The public-firewall key may not come from package settings; it is added only from
            // the consent flag below.
            if (string.Equals(pair.Key, AllowPublicFirewallSettingId, StringComparison.Ordinal))
                throw new InvalidOperationException(
                    $"{AllowPublicFirewallSettingId} must come from Peldedex's explicit Windows Firewall consent state.");
            // A repeated key fails instead of overwriting the first value; a null value is stored
            // as an empty string.
            if (!values.TryAdd(pair.Key, pair.Value ?? string.Empty))
                throw new InvalidOperationException(
                    $"The package-defined server setting '{pair.Key}' was supplied more than once.");
        }

        // The consent flag is stored as lower-case "true" or "false".
        values.Add(
            AllowPublicFirewallSettingId,
            allowPublicFirewallProfile.ToString().ToLowerInvariant());
        return new ReadOnlyDictionary<string, string>(values);
    }

    /// <summary>
    /// Authorization is needed only when the active Windows network profile includes Public and the
    /// server's profile does not yet allow it.
    /// </summary>
    internal static bool NeedsPublicFirewallAuthorization(
        bool activeProfileIncludesPublic,
        bool profileAllowsPublic) =>
        activeProfileIncludesPublic && !profileAllowsPublic;

    /// <summary>
    /// Public authorization comes first. A profile that may be modified asks for confirmation,
    /// otherwise the lifecycle stops. Only then do both rules being present mean Ready; any missing
    /// rule means the stored profile is applied.
    /// </summary>
    internal static LifecycleFirewallDecision DecideLifecycleFirewall(
        bool gameRulePresent,
        bool webRulePresent,
        bool activeProfileIncludesPublic,
        bool profileAllowsPublic,
        bool profileCanModify)
    {
        if (NeedsPublicFirewallAuthorization(activeProfileIncludesPublic, profileAllowsPublic))
            return profileCanModify
                ? LifecycleFirewallDecision.ConfirmPublicProfile
                : LifecycleFirewallDecision.StopForPublicProfile;

        return gameRulePresent && webRulePresent
            ? LifecycleFirewallDecision.Ready
            : LifecycleFirewallDecision.ApplyStoredProfile;
    }

    /// <summary>
    /// Kinds without a wording of their own fall back to their enum name.
    /// </summary>
    internal static string FormatBackupKind(ServerBackupKind kind) => kind switch
    {
        ServerBackupKind.Manual => "Manual",
        ServerBackupKind.PreRestoreSafety => "Pre-restore safety",
        _ => kind.ToString()
    };

    /// <summary>The Windows power plan's inactivity timeout as the user sets it in Windows (Power &amp; sleep). Zero is a real setting — Never.</summary>
    internal static string FormatSleepTimeout(uint? seconds) => seconds switch
    {
        null => "Unavailable",
        0 => "Never",
        < 60 => $"{seconds} seconds",
        < 3600 => $"{seconds / 60} minutes",
        var hours when hours % 3600 == 0 => $"{hours / 3600} hours",
        var mixed => $"{TimeSpan.FromSeconds(mixed.Value):h\\:mm}"
    };

    /// <summary>The Settings tile's numeric box holds the exact stored minutes that will be saved, with Never
    /// named beside the commit control instead of being a second value inside the same control.</summary>
    internal static string FormatSleepMinutesInput(uint? seconds) => seconds switch
    {
        null => string.Empty,
        0 => "0 = Never",
        _ => ((uint)Math.Ceiling(seconds.Value / 60.0)).ToString()
    };

    /// <summary>Reads the same control's committed value; "0 = Never" and "Never" mean zero. Empty input is rejected.</summary>
    internal static bool TryParseSleepMinutesInput(string? text, out uint minutes)
    {
        // Input is trimmed, and a null input becomes empty, which uint.TryParse then rejects.
        var normalized = text?.Trim() ?? string.Empty;
        // Both Never spellings are matched without regard to case, so the displayed "0 = Never"
        // text can be committed back as zero.
        if (string.Equals(normalized, "0 = Never", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "Never", StringComparison.OrdinalIgnoreCase))
        {
            minutes = 0;
            return true;
        }
        // uint.TryParse uses the current culture, and it rejects "-1", "1.5" and empty text.
        return uint.TryParse(normalized, out minutes);
    }

    /// <summary>How the host-level sleep timer disposed of a request — plain language rather than the service's ToString naming.</summary>
    internal static string FormatHostSleepDecision(HostSleepDecision decision) => decision switch
    {
        HostSleepDecision.None => "Not evaluated",
        HostSleepDecision.SleepRequested => "Sleep requested",
        HostSleepDecision.SleepRequestFailed => "Sleep request failed",
        HostSleepDecision.SkippedByOverride => "Skipped by Override",
        HostSleepDecision.SkippedBecauseDisabled => "Skipped because disabled",
        HostSleepDecision.MissedWhilePeldedexWasUnavailable => "Missed while Peldedex was unavailable",
        _ => decision.ToString()
    };

    /// <summary>
    /// Dashboard and Settings intentionally share the same committed state. A changed revision is a projection
    /// trigger only; rate limiting belongs to the requestor, whose explicit refresh must remain deterministic.
    /// </summary>
    internal static readonly TimeSpan HostPowerRefreshInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// SelectFreshRemotePortalPublicIpv4 treats an observation exactly 24 hours old as already
    /// stale, because it compares with &gt;=.
    /// </summary>
    internal static readonly TimeSpan RemotePortalPublicIpv4Freshness = TimeSpan.FromHours(24);

    /// <summary>
    /// A refresh is never requested while one is running. Otherwise it is requested when forced,
    /// when no attempt was ever made (MinValue), when the clock has gone backwards, or after 30
    /// seconds. For example, with the last attempt at 12:00:00, 12:00:29 gives false and 12:00:30
    /// gives true.
    /// </summary>
    internal static bool ShouldRequestHostPowerRefresh(
        bool refreshInProgress,
        DateTimeOffset lastAttemptUtc,
        DateTimeOffset nowUtc,
        bool force) =>
        !refreshInProgress && (force ||
            lastAttemptUtc == DateTimeOffset.MinValue ||
            nowUtc < lastAttemptUtc ||
            nowUtc - lastAttemptUtc >= HostPowerRefreshInterval);

    /// <summary>
    /// An incoming activity replaces an existing one only when the titles match exactly and the
    /// existing one is still open (not terminal and not Information). The incoming status does not
    /// affect the decision.
    /// </summary>
    internal static bool ShouldReplaceActiveActivity(
        string existingTitle,
        string existingStatus,
        string incomingTitle,
        string incomingStatus) =>
        string.Equals(existingTitle, incomingTitle, StringComparison.Ordinal) &&
            !IsTerminalActivity(existingStatus) &&
            !string.Equals(existingStatus, "Information", StringComparison.Ordinal);

    /// <summary>
    /// Information counts as terminal here, so informational entries are never replaced or
    /// reconciled.
    /// </summary>
    private static bool IsTerminalActivity(string? status) =>
        status is "Completed" or "Failed" or "Unavailable" or "Information";

    /// <summary>
    /// The dashboard's single router spot. The chosen sentence names the entire situation: a detection that is still running,
    /// a persistent router, a one-off fallback decision, or that no router was found on this connection at all.
    /// </summary>
    internal static RouterStripPresentation RouterStrip(ManagedPortsRouterDetectionProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var candidates = progress.Candidates;
        // The first Matched candidate becomes the chosen driver; the later use-instead tool tips
        // explain alternatives relative to it.
        var chosen = candidates.FirstOrDefault(candidate =>
            candidate.State is ManagedPortsRouterCandidateState.Matched);
        var matched = chosen is not null;
        // Testing or Rejected candidates show that probing has happened, even when nothing
        // matched.
        var anyProbed = candidates.Any(candidate =>
            candidate.State is ManagedPortsRouterCandidateState.Testing or ManagedPortsRouterCandidateState.Rejected);
        var alternatives = candidates.Where(candidate =>
            candidate.State is ManagedPortsRouterCandidateState.AlsoAnswered).ToArray();
        // "Testing:" while detection runs, "Router:" after a match or any probe, and otherwise
        // "Supported:", because untested candidates only list the built-in drivers.
        var label = progress.InProgress ? "Testing:" : matched | anyProbed ? "Router:" : "Supported:";
        var chips = candidates.Select(candidate =>
        {
            // Firmware, when known, is added after a middle dot, and every caption and tool tip
            // uses this combined name.
            var name = string.IsNullOrWhiteSpace(candidate.Firmware)
                ? candidate.DisplayName
                : $"{candidate.DisplayName} · {candidate.Firmware}";
            // Each state maps to a chip with glyph, look, tool tip and accessible name. A rejected
            // chip is dimmed only when nothing matched, so after a match rejections stay neutral.
            return candidate.State switch
            {
                ManagedPortsRouterCandidateState.Matched => new RouterChip(
                    candidate.DriverId, name, "✓", RouterChipLook.Matched,
                    $"The router answered as {name}; Peldedex manages its forwards with this driver.{AlsoAnsweredNote(candidate, alternatives)}",
                    $"Router is {name}"),
                ManagedPortsRouterCandidateState.AlsoAnswered => new RouterChip(
                    candidate.DriverId, $"{name} · also answered", "✓", RouterChipLook.AlsoAnswered,
                    UseInsteadToolTip(candidate, name, chosen), $"{name} also answered"),
                ManagedPortsRouterCandidateState.Testing => new RouterChip(
                    candidate.DriverId, name, "⟳", RouterChipLook.Testing,
                    $"Testing whether the router runs {name}.", $"Testing {name}"),
                ManagedPortsRouterCandidateState.Rejected => new RouterChip(
                    candidate.DriverId, name, "●", matched ? RouterChipLook.Neutral : RouterChipLook.Dimmed,
                    $"The router did not answer as {name}.", $"{name} rejected"),
                _ => new RouterChip(candidate.DriverId, name, "●", RouterChipLook.Neutral,
                    $"{name} is compiled into this Peldedex build.", $"{name} supported")
            };
        }).ToArray();
        return new RouterStripPresentation(label, chips);
    }

    /// <summary>A supporting sentence woven into the matched chip's tool tip when other drivers answered as well.</summary>
    private static string AlsoAnsweredNote(
        ManagedPortsRouterCandidate chosen,
        IReadOnlyList<ManagedPortsRouterCandidate> alternatives) =>
        alternatives.Count == 0
            ? string.Empty
            : $" {string.Join(" and ", alternatives.Select(candidate => candidate.DisplayName))} also answered; forwards are written through {chosen.DisplayName} only.";

    /// <summary>The tool tip of a chip that could be used — because the router's own interface is absent, or simply because it should be.</summary>
    private static string UseInsteadToolTip(
        ManagedPortsRouterCandidate candidate,
        string name,
        ManagedPortsRouterCandidate? chosen)
    {
        // Without a chosen driver there is nothing to compare against, so only the fact of
        // answering is stated.
        if (chosen is null)
        {
            return $"{name} also answered on this router.";
        }
        // The reason depends on the fallback flags: a fallback candidate against a non-fallback
        // choice means the choice is the router's own interface. A fallback choice means the user
        // picked it, and otherwise the choice was remembered.
        var reason = candidate.IsFallback && !chosen.IsFallback
            ? "it is the router's own interface"
            : chosen.IsFallback
                ? "you chose it"
                : "it was remembered from the last pass";
        // Switching drivers inside the same brand means the same password on the same router: say so here too,
        // otherwise a fallback pass against a digest-auth router looks like it threw the saved login away.
        var credentials = candidate.IsFallback
            ? $" The saved router password stays but {name} does not use it."
            : chosen.IsFallback
                ? " The saved router password is used again."
                : string.Empty;
        // Switching drivers does not remove forwards written through the current one; the tool tip
        // says so, then adds the credential sentence.
        return $"{name} also answered on this router; {chosen.DisplayName} is used because {reason}. " +
            $"Forwards are written through {chosen.DisplayName} only. " +
            $"Use instead switches Peldedex to {name}; the forwards it wrote through {chosen.DisplayName} stay on the router.{credentials}";
    }

    /// <summary>The Update Game button's tool tip, naming a newer Steam build when one is known.</summary>
    internal static string UpdateGameToolTip(GamePackageManagementFacts? package) =>
        package is not { SteamUpdateAvailable: true }
            ? "Creates a backup, stops this server when necessary, updates and validates the installed game through its update provider, then restarts it when it was previously running."
            : "A newer Steam build is available" +
                (package.SteamUpdateCheckedAtUtc is { } checkedAt
                    ? $" (checked {checkedAt.ToLocalTime():MMM d, h:mm tt})"
                    : string.Empty) +
                ". Update Game creates a backup, stops this server if it is running, installs and validates the new build, then restarts it if it was running.";

    /// <summary>
    /// Expands an activity message into what it is actually measuring right now. Long operations — a game update, a
    /// sync to the remote portal, a backup — spend most of their time waiting on the same stalled work, so the phase
    /// detail is the only way to tell a frozen step from forward progress.
    /// </summary>
    internal static string ComposeActivityDetails(
        string message,
        string? details,
        PeldedexActivityOperation? operation,
        PeldedexActivityOrigin? origin,
        DateTimeOffset? startedAtUtc,
        DateTimeOffset? updatedAtUtc,
        DateTimeOffset? completedAtUtc,
        int? worldCount,
        int? fileCount,
        long? byteCount,
        bool? safetyBackupCreated)
    {
        // The headline is the trimmed details or, when those are blank, the message, followed by
        // an empty line that separates it from the facts.
        var lines = new List<string>(capacity: 10) { string.IsNullOrWhiteSpace(details) ? message : details.Trim(), string.Empty };
        if (operation is { } presentedOperation)
        {
            // Enum names are made readable by SplitPascalCase, for example a value named
            // GameUpdate shows as "Game update".
            lines.Add("Operation: " + SplitPascalCase(presentedOperation.ToString()));
        }
        if (origin is { } presentedOrigin)
        {
            lines.Add("Started by: " + SplitPascalCase(presentedOrigin.ToString()));
        }
        if (startedAtUtc is { } started)
        {
            lines.Add($"Started: {started.ToLocalTime():MMM d, yyyy h:mm:ss tt}");
        }
        if (completedAtUtc is { } completed)
        {
            // A duration is added only when the start is known and the finish is not earlier than
            // the start.
            var took = startedAtUtc is { } begun && completed >= begun ? $" (took {FormatDuration(completed - begun)})" : string.Empty;
            lines.Add($"Finished: {completed.ToLocalTime():MMM d, yyyy h:mm:ss tt}{took}");
        }
        else if (updatedAtUtc is { } updated)
        {
            // Last progress is shown only while the operation is unfinished; a finished one shows
            // its finish time instead.
            lines.Add($"Last progress: {updated.ToLocalTime():MMM d, yyyy h:mm:ss tt}");
        }
        // Counts use the current culture's grouping, for example 12,345 in English.
        if (worldCount is { } worlds) lines.Add($"Worlds: {worlds:N0}");
        if (fileCount is { } files) lines.Add($"Files: {files:N0}");
        if (byteCount is { } bytes) lines.Add("Data: " + FormatBytes(bytes));
        if (safetyBackupCreated is { } safeguarded)
        {
            lines.Add("Safety backup: " + (safeguarded ? "created before the change" : "not needed"));
        }
        // If no fact line was added, the empty separator is dropped so only the headline remains.
        if (lines.Count is 2) lines.RemoveAt(1);
        return string.Join("\n", lines);
    }

    /// <summary>Splits enum identifiers such as OfflineBackupMetadata into readable words.</summary>
    internal static string SplitPascalCase(string value)
    {
        // Every upper-case letter after the first becomes a space plus its lower-case form:
        // "OfflineBackupMetadata" becomes "Offline backup metadata". Consecutive capitals are each
        // split apart.
        var builder = new System.Text.StringBuilder(value.Length + 4);
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (index > 0 && char.IsUpper(character))
            {
                builder.Append(' ');
                builder.Append(char.ToLowerInvariant(character));
            }
            else
            {
                builder.Append(character);
            }
        }
        return builder.ToString();
    }

    internal static string FormatDuration(TimeSpan value)
    {
        // Anything below one second, including negative spans, reads as "under a second".
        if (value.TotalSeconds < 1) return "under a second";
        // Under a minute, one decimal at most: 12.34 seconds gives "12.3 s".
        if (value.TotalMinutes < 1) return $"{value.TotalSeconds:0.#} s";
        // Under an hour, whole minutes and seconds: 125 seconds gives "2 min 5 s".
        if (value.TotalHours < 1) return $"{(int)value.TotalMinutes} min {value.Seconds} s";
        // Longer spans stay in hours, with days folded in: 26 hours 7 minutes gives "26 h 7 min".
        return $"{(int)value.TotalHours} h {value.Minutes} min";
    }

    internal static string FormatBytes(long bytes)
    {
        string[] units = ["bytes", "KiB", "MiB", "GiB", "TiB"];
        double result = Math.Max(0, bytes);
        var index = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TiB: 1536 gives "1.5 KiB",
        // and 5 GiB worth of bytes gives "5.0 GiB".
        while (result >= 1024 && index < units.Length - 1)
        {
            result /= 1024;
            index++;
        }
        // Values below 1024 print the raw count as a grouped whole number, for example "512
        // bytes".
        return index == 0 ? $"{bytes:N0} {units[index]}" : $"{result:N1} {units[index]}";
    }

    internal static NativeActivityMessagePresentation PresentActivityMessage(string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Messages up to 180 characters pass through unchanged; longer ones keep 179 characters,
        // trimmed of trailing space, plus an ellipsis, so they never exceed 180. The flag marks
        // the cut.
        if (message.Length <= 180) return new NativeActivityMessagePresentation(message, false);
        return new NativeActivityMessagePresentation(message[..179].TrimEnd() + "…", true);
    }

    internal static string FormatElevationApproval(ElevationApprovalStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // A blank detail becomes "Status unknown." so the line is never empty.
        var detail = string.IsNullOrWhiteSpace(status.Detail)
            ? "Status unknown."
            : status.Detail.Trim();
        // The approval sentence is added only when the helper was approved in this session.
        return status.BrokerApprovedNow
            ? $"{detail} This session's helper is approved and running."
            : detail;
    }

    /// <summary>The dashboard's note on the switch that sits beside it: why the figures are (or are not) refreshing.</summary>
    internal static string? FormatExternalChecksPortalNotice(RemotePortalConnectionState state) => state switch
    {
        RemotePortalConnectionState.Connected => null,
        RemotePortalConnectionState.NotConfigured or RemotePortalConnectionState.Disabled =>
            "External port checks run from your Remote Portal, and the Remote Portal bridge is turned off. " +
            "Set up and save the Remote Portal below; Peldedex then tests each installed game's ports from outside automatically.",
        RemotePortalConnectionState.NeverConnected =>
            "External port checks run from your Remote Portal, which has not connected yet. " +
            "Check the Remote Portal address, site ID and API key below.",
        _ => "External port checks run from your Remote Portal, which is not reachable right now. " +
            "Results below may be out of date until it reconnects."
    };

    /// <summary>
    /// Only Connected and Unavailable have their own words; every other state reads as "Idle".
    /// </summary>
    internal static string FormatRemotePortalState(RemotePortalConnectionState state) => state switch
    {
        RemotePortalConnectionState.Connected => "Connected",
        RemotePortalConnectionState.Unavailable => "Unavailable",
        _ => "Idle"
    };

    /// <summary>
    /// Selects the Remote Portal's latest public IPv4 observation only while it is still current: not
    /// timestamped ahead of <paramref name="nowUtc"/>, younger than the freshness window, a valid public
    /// IPv4 and already in canonical dotted-quad form. Anything else hides.
    /// </summary>
    internal static string? SelectFreshRemotePortalPublicIpv4(
        RemotePortalStatusResult? status,
        DateTimeOffset nowUtc)
    {
        // Null is returned when there is no observation time, when the time is in the future, when
        // it is 24 hours old or more, or when the validator rejects the text as a public IPv4.
        if (status?.LastKnownPublicIpv4ObservedAtUtc is not { } observedAt ||
            observedAt > nowUtc ||
            nowUtc - observedAt >= RemotePortalPublicIpv4Freshness ||
            !Peldedex.Core.RemotePortal.RemotePortalConfigurationValidator.TryParsePublicIpv4(
                status.LastKnownPublicIpv4,
                out _))
        {
            return null;
        }
        // Even a validated address must also be in canonical form, or nothing is shown.
        return GetCanonicalIpv4OrNull(status.LastKnownPublicIpv4);
    }

    /// <summary>
    /// Returns an already-canonical dotted-quad IPv4, or null for anything malformed, an IPv6 address,
    /// or the same address in an alternate spelling.
    /// </summary>
    internal static string? GetCanonicalIpv4OrNull(string? candidate)
    {
        // Empty text, unparseable text and IPv6 addresses are all rejected here.
        if (string.IsNullOrEmpty(candidate) ||
            !IPAddress.TryParse(candidate, out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return null;
        }
        var canonical = address.ToString();
        // Text that parses but does not match the parsed address's ToString exactly is rejected,
        // so only one spelling of each address is shown.
        return string.Equals(candidate, canonical, StringComparison.Ordinal)
            ? canonical
            : null;
    }

    /// <summary>
    /// An empty or null address shows a fixed unavailable text instead of a label with nothing
    /// after it.
    /// </summary>
    internal static string FormatHostPublicIpv4(string? publicIpv4) => string.IsNullOrEmpty(publicIpv4)
        ? "External IP unavailable"
        : "External IP: " + publicIpv4;

    /// <summary>
    /// Negative totals clamp to zero, and anything below 1024 prints as whole bytes, for example
    /// "512 B".
    /// </summary>
    internal static string FormatPortalTransferBytes(long bytes)
    {
        var value = Math.Max(0, bytes);
        if (value < 1024)
            return value.ToString(CultureInfo.InvariantCulture) + " B";
        double result = value;
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB"];
        var unit = 0;
        while (result >= 1024 && unit < units.Length - 1)
        {
            result /= 1024;
            unit++;
        }
        // Precision shrinks as the value grows, giving about three significant digits: 1536 gives
        // "1.50 KiB", 15360 gives "15.0 KiB" and 153600 gives "150 KiB".
        var format = result >= 100 ? "0" : result >= 10 ? "0.0" : "0.00";
        return result.ToString(format, CultureInfo.InvariantCulture) + " " + units[unit];
    }

    internal static string FormatPortalBridgeSession(
        RemotePortalBridgeSessionTelemetry session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // Probe and sync counts are clamped at zero and grouped in the current culture, while byte
        // sizes use the invariant culture from FormatPortalTransferBytes.
        return "JSON this bridge session: " +
            FormatPortalTransferBytes(session.RequestBytes) + " sent / " +
            FormatPortalTransferBytes(session.ResponseBytes) + " received · " +
            Math.Max(0L, session.PresenceProbeCount).ToString("N0", CultureInfo.CurrentCulture) +
            " presence probes · " +
            Math.Max(0L, session.FullSyncCount).ToString("N0", CultureInfo.CurrentCulture) +
            " full/live syncs.";
    }

    /// <summary>The bridge session's JSON traffic in one short line; the tooltip gives the full session.</summary>
    internal static string FormatPortalBridgeTransfer(RemotePortalBridgeSessionTelemetry session)
    {
        ArgumentNullException.ThrowIfNull(session);
        // This is the same byte pair as FormatPortalBridgeSession, without the counts.
        return FormatPortalTransferBytes(session.RequestBytes) + " sent / " +
            FormatPortalTransferBytes(session.ResponseBytes) + " received";
    }

    /// <summary>Set up means saved: a portal address, a site ID and a stored API key.</summary>
    internal static bool IsRemotePortalSetUp(RemotePortalStatusResult status) =>
        !string.IsNullOrWhiteSpace(status.Configuration.PortalUrl) &&
        !string.IsNullOrWhiteSpace(status.Configuration.SiteId) &&
        status.HasStoredApiKey;

    /// <summary>The portal address without its scheme and trailing slash; a dash when none is saved.</summary>
    internal static string FormatPortalSummaryUrl(string? portalUrl)
    {
        // Blank input shows a dash.
        if (string.IsNullOrWhiteSpace(portalUrl)) return "—";
        var text = portalUrl.Trim();
        foreach (var scheme in new[] { "https://", "http://" })
            if (text.StartsWith(scheme, StringComparison.OrdinalIgnoreCase)) text = text[scheme.Length..];
        return text.TrimEnd('/');
    }

    /// <summary>
    /// Flagged or Failed always uses the bad brush; Open uses good, Unavailable and Stale use
    /// warning, and anything else, such as NotApplicable, is muted.
    /// </summary>
    internal static string ExternalCheckBrushResourceKey(ExternalCheckStatus status, bool flagged) =>
        flagged || status == ExternalCheckStatus.Failed
            ? "BadBrush"
            : status switch
            {
                ExternalCheckStatus.Open => "GoodBrush",
                ExternalCheckStatus.Unavailable or ExternalCheckStatus.Stale => "WarningBrush",
                _ => "MutedBrush"
            };

    /// <summary>
    /// The flag overrides the status text, so a flagged Open check still reads as failed.
    /// </summary>
    internal static string FormatExternalCheckStatus(ExternalCheckStatus status, bool flagged) =>
        flagged ? "EXTERNAL FAILED" : status switch
        {
            ExternalCheckStatus.Open => "External OK",
            ExternalCheckStatus.Failed => "External retry",
            ExternalCheckStatus.Unavailable => "Unavailable",
            ExternalCheckStatus.NotApplicable => "Not Necessary",
            ExternalCheckStatus.Stale => "Stale",
            _ => "External checking"
        };

    /// <summary>
    /// A new test starts at 0 percent, running, with the in-progress outcome.
    /// </summary>
    internal static NativeExternalPortTestProgressPresentation ExternalPortTestStarted(
        string serverName) => new(
            serverName + " external port test",
            "Testing every declared endpoint from the Remote Portal…",
            true,
            0,
            NativeExternalPortTestOutcome.InProgress);

    internal static NativeExternalPortTestProgressPresentation ExternalPortTestCompleted(
        string serverName,
        IReadOnlyList<ServerExternalPortTestEndpoint> endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);
        // Only Open and Failed count as tested; every other status falls into notTested.
        var reportedOpen = endpoints.Count(endpoint => endpoint.Status == ExternalCheckStatus.Open);
        var reportedClosed = endpoints.Count(endpoint => endpoint.Status == ExternalCheckStatus.Failed);
        var notTested = endpoints.Count - reportedOpen - reportedClosed;
        // Success needs at least one endpoint and all of them open. Any untested endpoint, or an
        // empty list, makes the result Unavailable; otherwise it is Failed. With three endpoints,
        // two open and one failed gives Failed, while two open and one stale gives Unavailable.
        var outcome = endpoints.Count > 0 && reportedOpen == endpoints.Count
            ? NativeExternalPortTestOutcome.Succeeded
            : notTested > 0 || endpoints.Count == 0
                ? NativeExternalPortTestOutcome.Unavailable
                : NativeExternalPortTestOutcome.Failed;
        // Only the Unavailable outcome is titled incomplete; both success and failure count as
        // completed.
        var title = outcome == NativeExternalPortTestOutcome.Unavailable
            ? serverName + " external port test incomplete"
            : serverName + " external port test completed";
        var message = outcome switch
        {
            NativeExternalPortTestOutcome.Succeeded =>
                $"{serverName} external port test completed: all {endpoints.Count} endpoint(s) reported open.",
            NativeExternalPortTestOutcome.Failed =>
                $"{serverName} external port test completed: {reportedOpen} of {endpoints.Count} endpoint(s) reported open; {reportedClosed} did not report open. This is external reachability evidence only.",
            _ => endpoints.Count == 0
                ? serverName + "'s external test path could not be evaluated. No router, port, or game-server failure is inferred."
                : $"{serverName} external testing finished, but {notTested} of {endpoints.Count} endpoint(s) had unavailable or stale results ({reportedOpen} open; {reportedClosed} did not report open). Those paths were not conclusively tested; no router, port, or game-server failure is inferred from the unavailable results."
        };
        // A finished test always reports 100 percent and not running, whatever the outcome.
        return new(title, message, false, 100, outcome);
    }

    /// <summary>
    /// Used when the test path itself failed, so the outcome is Unavailable and no endpoint counts
    /// are claimed.
    /// </summary>
    internal static NativeExternalPortTestProgressPresentation ExternalPortTestUnavailable(
        string serverName) => new(
            serverName + " external port test could not complete",
            "The external test path could not complete, so no router, port, or game-server failure is inferred. Retry after checking the Remote Portal connection.",
            false,
            100,
            NativeExternalPortTestOutcome.Unavailable);

    /// <summary>
    /// True when every port of every declared endpoint has a fresh, non-stale open echo check for this profile;
    /// no declared endpoint means there is nothing to prove. <paramref name="nowUtc"/> is intentionally supplied by the caller.
    /// </summary>
    internal static bool HasCompleteRecentExternalProof(
        Guid profileId,
        IReadOnlyList<FirewallEndpointDeclaration> endpoints,
        ExternalConnectivityState connectivity,
        DateTimeOffset nowUtc)
    {
        // An empty endpoint list counts as proven, since nothing is declared.
        if (endpoints.Count == 0) return true;
        // The "D" format is lower-case hexadecimal with hyphens, and it must equal each check's
        // server id exactly, because the comparison is ordinal.
        var serverId = profileId.ToString("D");

        foreach (var endpoint in endpoints)
        {
            // Every port of an inclusive range needs its own proof, so a range from 7777 to 7779
            // needs three matching checks.
            for (var port = endpoint.StartPort; port <= endpoint.EndPort; port++)
            {
                // UDP endpoints need the UDP echo check, and every other protocol needs the TCP
                // one.
                var expectedProtocol = endpoint.Protocol == NetworkProtocol.Udp
                    ? "peldedex-udp-echo"
                    : "peldedex-tcp-echo";
                // A check counts only if it is Open and not stale, and its time is at most one
                // minute ahead of nowUtc and at most 15 minutes old. The one-minute allowance
                // absorbs small clock differences between the checker and this host.
                var hasFreshProof = connectivity.Checks.Any(check =>
                    string.Equals(check.ServerId, serverId, StringComparison.Ordinal) &&
                    string.Equals(check.Protocol, expectedProtocol, StringComparison.Ordinal) &&
                    check.Port == port &&
                    check.Status == ExternalCheckStatus.Open &&
                    !check.IsStale &&
                    check.CheckedAtUtc is { } checkedAt &&
                    checkedAt <= nowUtc.AddMinutes(1) &&
                    nowUtc - checkedAt <= TimeSpan.FromMinutes(15));
                // The first port without proof fails the whole result.
                if (!hasFreshProof) return false;
            }
        }

        return true;
    }
}
