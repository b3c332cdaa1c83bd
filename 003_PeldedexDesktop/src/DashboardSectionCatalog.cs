/*
 * Holds the fixed catalogue that ties each dashboard page and section to its element names,
 * navigation tag, label and tooltip, and answers lookups over it. Pages lists the pages, and
 * Sections lists the sections, each naming the page it sits on through its Page value. Callers
 * resolve a navigation tag with FindByTag or FindPageByTag, get a page's entry with GetPage, and
 * list or test a page's sections with SectionsOn and HasSidebarSubMenu. All of these read the two
 * lists in their declared order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Desktop;

/// <summary>
/// One row of Pages. GetPage expects exactly one row for each page value it is asked for, and
/// FindPageByTag matches NavigationTag exactly.
/// </summary>
internal sealed record DashboardPageEntry(
    DashboardPage Page,
    string ScrollViewerName,
    string PanelName,
    string NavigationTag,
    string NavigationLabel,
    string NavigationToolTip);

/// <summary>
/// One row of Sections. Page decides which page lists this section through SectionsOn, and
/// NavigationTag is the value FindByTag matches.
/// </summary>
internal sealed record DashboardSection(
    string ElementName,
    string ViewTitle,
    string NavigationTag,
    string NavigationLabel,
    string NavigationToolTip,
    DashboardPage Page);

/// <summary>
/// Dashboard sections belong to exactly one page. Keep this catalogue in the UI order.
/// </summary>
internal static class DashboardSectionCatalog
{
    /// <summary>
    /// Activity is the start page, the same page that SitsAboveServers marks and that
    /// HasSidebarSubMenu always excludes.
    /// </summary>
    internal const DashboardPage StartPage = DashboardPage.Activity;

    /// <summary>
    /// Four entries, one each for Activity, Network, Host and Settings. A second entry for the same
    /// page makes GetPage throw, and so does asking for a page with no entry. Page tags here end in
    /// "Page", so they do not collide with section tags such as "Activity".
    /// </summary>
    internal static readonly IReadOnlyList<DashboardPageEntry> Pages =
    [
        new(DashboardPage.Activity, "ActivityPageScrollViewer", "ActivityPage", "ActivityPage", "Operations Center", "What Peldedex is doing now, what is waiting and what needs attention. Player activity is on each server's page."),
        new(DashboardPage.Network, "NetworkPageScrollViewer", "NetworkPage", "NetworkPage", "Network", "Router port forwarding, the Remote Portal with its external port tests, Discord, the Web Control password and Offsite World Backups."),
        new(DashboardPage.Host, "HostPageScrollViewer", "HostPage", "HostPage", "Host and updates", "Host schedule, Windows power settings, Peldedex updates and Windows UAC."),
        new(DashboardPage.Settings, "SettingsPageScrollViewer", "SettingsPage", "SettingsPage", "Settings", "Weekly digest, diagnostics, feedback and language.")
    ];

    /// <summary>
    /// Order matters because SectionsOn yields sections in this order and HasSidebarSubMenu counts
    /// them per page. At present three sections sit on Activity, six on Network, four on Host and
    /// six on Settings.
    /// </summary>
    internal static readonly IReadOnlyList<DashboardSection> Sections =
    [
        new("RunningNowSection", "Running servers", "RunningNow", "Running servers", "Shows the servers that are running now, with Move worlds and Add Game Server.", DashboardPage.Activity),
        new("FeedbackBorder", "Operations Center", "Activity", "Operations Center", "Shows active, waiting, and recent Peldedex operations.", DashboardPage.Activity),
        new("DemoFullVersionSection", "In the full version", "FullVersion", "In the full version", "Shows what the full version adds and what it keeps; only in the Peldedex demo.", DashboardPage.Activity),
        new("ManagedPortsSection", "Managed ports", "ManagedPorts", "Managed Ports", "Shows router-managed game-port forwarding.", DashboardPage.Network),
        new("RemotePortalSection", "Remote Portal", "RemotePortal", "Remote Portal", "Shows the Remote Portal connection and the external port tests it runs for each installed game server.", DashboardPage.Network),
        new("DiscordSection", "Discord", "Discord", "Discord", "Shows Discord integration settings and status.", DashboardPage.Network),
        new("WebAccessSection", "Web Control password", "WebPassword", "Web Password", "Shows the optional password other devices must enter to use Web Control.", DashboardPage.Network),
        new("OffsiteBackupsSection", "Offsite World Backups", "OffsiteBackups", "Offsite World Backups", "Shows Offsite World Backups: the backup folder, Backblaze B2, S3 storage and the keys file.", DashboardPage.Network),
        new("PeldedexSettingsBackupSection", "Peldedex Settings Backup", "PeldedexSettingsBackup", "Settings Backup", "Shows Peldedex Settings Backup: backups of Peldedex's own settings, the restore phrase and restoring them.", DashboardPage.Network),
        new("HostPowerCard", "Host and availability", "HostPower", "Host Schedule & Power", "Shows Peldedex's host schedule and Windows power-plan controls.", DashboardPage.Host),
        new("PeldedexUpdatesCard", "Peldedex updates", "Updates", "Peldedex updates", "Shows Peldedex's update-status card.", DashboardPage.Host),
        new("AdminApprovalSection", "Windows UAC", "AdminApproval", "Windows UAC", "Shows the Windows UAC card: register a task once so Peldedex's firewall helper starts without a prompt.", DashboardPage.Host),
        new("PlayerWarningsSection", "In-game warnings", "PlayerWarnings", "In-Game Warnings", "Shows the in-game warnings players get before Peldedex stops a server for a game update or the scheduled host sleep.", DashboardPage.Host),
        new("WeeklyDigestSection", "Weekly digest and email", "WeeklyDigest", "Weekly Digest", "Shows the weekly digest schedule and the outgoing email settings.", DashboardPage.Settings),
        new("DiagnosticsSection", "Diagnostics", "Diagnostics", "Diagnostics", "Shows Full Debug Logs and a sanitized diagnostic ZIP download.", DashboardPage.Settings),
        new("WebsiteFeedbackSection", "Feedback", "Feedback", "Feedback", "Link your website account and optionally share usage observations.", DashboardPage.Settings),
        new("DesktopGadgetsSection", "Desktop Gadgets", "DesktopGadgets", "Desktop Gadgets", "Shows the switch that sends Peldedex's server status to DeskGadgets.", DashboardPage.Settings),
        new("LanguageSection", "Language", "Language", "Language", "Shows the display language for Peldedex Desktop and Local Web.", DashboardPage.Settings),
        new("UsageStatisticsSection", "Share anonymous usage statistics", "UsageStatistics", "Share anonymous usage statistics", "Share anonymous usage statistics", DashboardPage.Settings)
    ];

    /// <summary>
    /// Searches only Sections, not Pages. The comparison is ordinal and therefore case-sensitive,
    /// and an unknown tag returns null. For example, "Activity" finds the FeedbackBorder section,
    /// while "ActivityPage" returns null here and is found only by FindPageByTag.
    /// </summary>
    internal static DashboardSection? FindByTag(string navigationTag)
        => Sections.FirstOrDefault(section => string.Equals(section.NavigationTag, navigationTag, StringComparison.Ordinal));

    /// <summary>
    /// Uses the same exact, case-sensitive match but searches only Pages, and returns null when
    /// nothing matches.
    /// </summary>
    internal static DashboardPageEntry? FindPageByTag(string navigationTag)
        => Pages.FirstOrDefault(page => string.Equals(page.NavigationTag, navigationTag, StringComparison.Ordinal));

    /// <summary>
    /// Single throws InvalidOperationException when no entry, or more than one entry, has this
    /// page, instead of returning null.
    /// </summary>
    internal static DashboardPageEntry GetPage(DashboardPage page)
        => Pages.Single(entry => entry.Page == page);

    /// <summary>
    /// Lazily filters Sections and keeps catalogue order, so the result is re-evaluated on each
    /// enumeration.
    /// </summary>
    internal static IEnumerable<DashboardSection> SectionsOn(DashboardPage page)
        => Sections.Where(section => section.Page == page);

    internal static bool SitsAboveServers(DashboardPage page)
        => page == DashboardPage.Activity;

    /// <summary>
    /// Skip(1).Any() is true when the page has at least two sections, without counting them all.
    /// Network, with six sections, gives true. Activity gives false because the first test excludes
    /// it, even though it has three sections.
    /// </summary>
    internal static bool HasSidebarSubMenu(DashboardPage page)
        => page != DashboardPage.Activity && SectionsOn(page).Skip(1).Any();
}
