/*
 * Holds the fixed, ordered list of dashboard sections that ties each XAML element name to its view
 * key, title, navigation tag, label and tooltip. Callers read Sections directly, enumerate
 * NavigationButtons to build the side navigation, or resolve a clicked tag with FindByTag.
 */
namespace Peldedex.Desktop;

/// <summary>Stable source of the adaptive dashboard's view hierarchy.</summary>
internal sealed record DashboardSection(
    string ElementName,
    string ViewKey,
    string ViewTitle,
    string NavigationTag,
    string NavigationLabel,
    string NavigationToolTip);

internal static class DashboardSectionCatalog
{
    /// <summary>
    /// List order is significant, because NavigationButtons keeps it and FirstOrDefault returns the
    /// earliest match. Tags are not always derived from the view key: "FeedbackBorder" uses tag
    /// "Activity" with view key "operations".
    /// </summary>
    internal static readonly IReadOnlyList<DashboardSection> Sections =
    [
        new("GameServersSection", "game-servers", "Game servers", "GameServers", "All game servers", "Moves this dashboard to the installed game-server tiles."),
        new("ExternalAccessSection", "external-access", "External access", "ExternalAccess", "External Port Testing", "Moves this dashboard to portal-origin IPv4 port tests for the installed game servers."),
        new("PlayerActivitySection", "player-activity", "Player activity", "PlayerActivity", "Player Activity", "Moves this dashboard to the embedded DSM-style Player Activity section."),
        new("HostPowerCard", "host", "Host and availability", "HostPower", "Host Schedule & Power", "Moves this dashboard to Peldedex's host schedule and Windows power-plan controls."),
        new("PeldedexUpdatesCard", "updates", "Peldedex updates", "Updates", "Peldedex updates", "Moves this dashboard to Peldedex's update-status card."),
        new("FeedbackBorder", "operations", "Operations Center", "Activity", "Operations Center", "Moves this dashboard to active, waiting, and recent Peldedex operations."),
        new("RemotePortalSection", "portal", "Remote Portal", "RemotePortal", "Remote Portal", "Moves this dashboard to outbound Remote Portal connection setup at the bottom of the page."),
        new("ManagedPortsSection", "managed-ports", "Managed ports", "ManagedPorts", "Managed Ports", "Moves this dashboard to router-managed game-port forwarding."),
        new("DiscordSection", "discord", "Discord", "Discord", "Discord", "Moves this dashboard to Discord integration settings and status."),
        new("DiagnosticsSection", "diagnostics", "Diagnostics", "Diagnostics", "Diagnostics", "Moves this dashboard to Full Debug Logs and a sanitized diagnostic ZIP download."),
        new("WebsiteFeedbackSection", "feedback", "Feedback", "Feedback", "Feedback", "Link your website account and optionally share usage observations."),
        new("WebAccessSection", "web-password", "Web Control password", "WebPassword", "Web Password", "Moves this dashboard to the optional password other devices must enter to use Web Control."),
        new("AdminApprovalSection", "admin-approval", "Windows administrator approval", "AdminApproval", "Admin Approval", "Moves this dashboard to the Windows administrator approval card: register a task once so Peldedex's firewall helper starts without a prompt."),
    ];

    /// <summary>
    /// This filter drops only the "GameServers" entry, leaving twelve of the thirteen sections as
    /// buttons. It is evaluated lazily, so the filter reruns each time the sequence is enumerated.
    /// </summary>
    internal static IEnumerable<DashboardSection> NavigationButtons
        => Sections.Where(static section => section.NavigationTag != "GameServers");

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "HostPower" finds the host card while
    /// "hostpower" or an unknown tag returns null. If two entries shared a tag, the first listed
    /// would win.
    /// </summary>
    internal static DashboardSection? FindByTag(string navigationTag)
        => Sections.FirstOrDefault(section => string.Equals(section.NavigationTag, navigationTag, StringComparison.Ordinal));
}
