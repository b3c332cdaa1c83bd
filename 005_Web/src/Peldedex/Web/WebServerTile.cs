using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Web;

/// <summary>The browser's tile model for a server card. Only display-safe values:
/// no credentials, no host paths, no arguments.</summary>
internal sealed record WebServerTile(
    WebServerProfile Profile,
    WebServerStatus Status,
    WebServerTelemetry Telemetry,
    WebServerInstallation Installation,
    WebServerManagement Management,
    // The cached firewall verdict + the dashboard's show/collapse choices.
    ServerFirewallStatusResult? Firewall,
    bool FirewallStatusRequested,
    string? FirewallError,
    // The cached package update verdict for this install.
    WebPackageUpdate? PackageUpdate,
    // The game package's capability declarations - which action cards and panels
    // the dashboard enables.
    GamePackageCapabilities Capabilities,
    // How the chosen save provider presents itself, so the dashboard labels the
    // Save controls truthfully. null when no provider is picked.
    SaveProviderPresentation? SavePresentation = null)
{
    /// <summary>Package artwork as a base64-encoded PNG, for the data: URL the
    /// dashboard renders. Omitted from the browser JSON when null.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ArtworkPngBase64 { get; init; }

    /// <summary>Whether the installed package declares a mod-loader bridge kind (a
    /// surface).</summary>
    public bool SupportsMods { get; init; }

    /// <summary>Whether Save Now snapshots the world - the dashboard then
    /// labels the button and the Save modal for what they truly do.</summary>
    public bool SupportsWorldRollback { get; init; }

    /// <summary>Set when the web host could not narrow this read to an
    /// all-users record; a blocked tile must never unlock the management
    /// affordances.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public WebBlockedServer? Blocked { get; init; }
}

/// <summary>A server board that could not be read (or failed the all-users
/// gate): the card maps to an unavailable placeholder that still carries
/// its settings and its plain note.</summary>
internal sealed record WebBlockedServer(
    IReadOnlyList<RetiredServerSetting> Settings,
    string Note);

/// <summary>The body of a rename request.</summary>
internal sealed record WebRenameServerRequest(string Label);

/// <summary>The stable profile identity, rendered deliberately (no credentials, no
/// host paths).</summary>
internal sealed record WebServerProfile(
    Guid Id,
    string DisplayName,
    WebServerPackageIdentity Package,
    WebServerNetwork Network);

/// <summary>Package identity as the tile resolves it.</summary>
internal sealed record WebServerPackageIdentity(
    string PackageId,
    string DisplayName,
    string PackageVersion,
    string AccentColor,
    WebServerDistribution Distribution);
