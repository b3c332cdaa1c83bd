/*
 * Turns a managed server's lifecycle state, game readiness, recovery flags, an optional game stall
 * warning and a list of per-badge evidence into one headline label, summary text and tone.
 * Evidence items can be built with CreateReadinessEvidence and gated with
 * IsExternalEvidenceApplicable, then passed to Present. Present checks conditions in a fixed
 * priority order and returns the first match, always carrying the caller's evidence list through
 * unchanged. Explain supplies help text looked up by badge name. The two records at the end hold
 * display values for a join identifier and a world, each with a Show flag.
 */
namespace Peldedex.Core.Presentation;

using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;

/// <summary>
/// IsApplicable false makes Present ignore the item entirely. IsHealthy null counts as still
/// pending, and false counts as failed.
/// </summary>
public sealed record ServerHealthEvidence(
    string Name,
    bool IsApplicable,
    bool? IsHealthy,
    string Detail);

public sealed record ServerHealthPresentation(
    string Label,
    string Summary,
    ServerHealthTone Tone,
    IReadOnlyList<ServerHealthEvidence> Evidence);

public static class ServerHealthPresentationRules
{
    /// <summary>
    /// Ordinal comparison, so a badge name in any other casing or spacing returns false.
    /// </summary>
    public static bool OpensManagedPorts(string badgeName) =>
        string.Equals(badgeName, "Managed Ports", StringComparison.Ordinal);

    /// <summary>
    /// An unrecognised badge name falls through to the discard arm, so the help text is just the
    /// name itself.
    /// </summary>
    public static string Explain(string badgeName) => badgeName switch
    {
        "Game Ready" =>
            "Game Ready shows whether the game itself says it is ready for players to connect. A tick means the server " +
            "finished loading its world and is accepting connections; a question mark means it is still starting or " +
            "has not confirmed it yet.",
        "Process" =>
            "Process shows whether the game server program is really running: Peldedex found its .exe running with a " +
            "proper Windows process ID (PID) that it started and is watching. A cross means the program is not running " +
            "or has exited.",
        "External" =>
            "External shows whether players on the internet can reach this server. Peldedex asks portcheck.example to test the " +
            "game ports from outside your home network. A cross is normal at a LAN party or when the server is meant " +
            "for your local network only.",
        "LAN" =>
            "LAN shows whether computers on your local network can reach this server on its game ports.",
        "Managed Ports" =>
            "Managed Ports shows whether Peldedex has opened this server's game ports on your router, so they are " +
            "forwarded through the router's firewall from the internet to this PC. It only applies when Managed Ports is " +
            "turned on; the Windows badge covers the Windows Firewall on this PC.",
        "Windows" =>
            "Windows shows whether the Windows Firewall on this PC has Peldedex's rules that let players in on this " +
            "server's game ports. A cross means a required firewall rule is missing, so players may not be able to " +
            "connect.",
        _ => badgeName
    };

    /// <summary>
    /// When Running with a stall, IsHealthy is null rather than false, so Present treats the badge
    /// as pending and reaches its stall message instead of the failure message. When not Running,
    /// IsApplicable is false, so Present's evidence checks skip this badge. Example: Running and
    /// Ready with no stall gives applicable true and healthy true. Running with any other readiness
    /// gives healthy null.
    /// </summary>
    public static ServerHealthEvidence CreateReadinessEvidence(
        ServerState state,
        ServerReadinessState readiness,
        string detail,
        GameStallWarning? stall = null) =>
        state == ServerState.Running && stall is not null
            ? new ServerHealthEvidence(
                "Game Ready",
                true,
                null,
                FormatStallDetail(stall))
            : new ServerHealthEvidence(
                "Game Ready",
                state == ServerState.Running,
                state == ServerState.Running && readiness == ServerReadinessState.Ready ? true : null,
                detail);

    /// <summary>
    /// Detail text for the current-server stall evidence, so the health badge explains
    /// the row it flags in plain terms. Only called when the caller's gate holds: the
    /// server is Running, so this is the "up but degraded" path, not a crash.
    /// </summary>
    public static string FormatStallDetail(GameStallWarning stall) =>
        $"Players may be affected: the game log shows {stall.Summary}.";

    /// <summary>
    /// Example: availability set to NoFixedExternalPorts gives false even when a result exists. Any
    /// other non-null availability with a null result also gives false.
    /// </summary>
    public static bool IsExternalEvidenceApplicable(
        ExternalPortTestAvailability? availability,
        bool? result) =>
        availability is not null
            and not ExternalPortTestAvailability.NoFixedExternalPorts
            and not ExternalPortTestAvailability.PortalUnavailable
        && result is not null;

    public static ServerHealthPresentation Present(
        ServerState state,
        ServerReadinessState readiness,
        bool recoveryRunning,
        bool recoveryFailed,
        IReadOnlyList<ServerHealthEvidence> evidence,
        GameStallWarning? stall = null)
    {
        // Throws ArgumentNullException when evidence is null.
        ArgumentNullException.ThrowIfNull(evidence);

        // The recovery flags are checked before state, so an Error or Stopped server that is
        // mid-recovery still shows Recovering. If both flags are set, recoveryRunning wins.
        if (recoveryRunning)
        {
            return new(
                "Recovering",
                "Peldedex is restarting the server and confirming readiness.",
                ServerHealthTone.Recovering,
                evidence);
        }

        if (recoveryFailed)
        {
            return new(
                "Recovery failed",
                "Automatic recovery stopped to avoid a restart loop. Review the latest activity.",
                ServerHealthTone.Bad,
                evidence);
        }

        if (state is ServerState.Error)
        {
            return new(
                "Error · Needs attention",
                "The managed server is in an error state. Review its recent activity and log.",
                ServerHealthTone.Bad,
                evidence);
        }

        if (state is ServerState.Stopped)
        {
            return new(
                "Stopped",
                "The server is not running.",
                ServerHealthTone.Neutral,
                evidence);
        }

        // The enum member's name becomes the label prefix for any state other than Running, Error
        // or Stopped.
        if (state is not ServerState.Running)
        {
            return new(
                $"{state} · Checks pending",
                "Peldedex is waiting for the current lifecycle operation to settle.",
                ServerHealthTone.Recovering,
                evidence);
        }

        // Only the first applicable failed item in list order is named, so the order of the
        // evidence list decides which badge the summary mentions.
        var failed = evidence.FirstOrDefault(item =>
            item is { IsApplicable: true, IsHealthy: false });
        if (failed is not null)
            return new(
                "Running - not ready",
                $"{failed.Name} needs attention: {failed.Detail}",
                ServerHealthTone.Warning,
                evidence);

        // A failed badge outranks the stall message, and the stall message outranks the readiness
        // check below.
        if (stall is not null)
        {
            return new(
                "Running · Players affected",
                $"The server is running, but players may be affected: the game log shows {stall.Summary}. Peldedex will not restart it on its own.",
                ServerHealthTone.Warning,
                evidence);
        }

        // Reached only when no applicable item has failed and there is no stall.
        if (readiness is not ServerReadinessState.Ready)
            return new(
                "Running - not ready",
                "The process is running, but game readiness is not confirmed yet.",
                ServerHealthTone.Warning,
                evidence);

        // Reached only when readiness is Ready. An applicable item whose result is still unknown
        // keeps the tone at Warning, while non-applicable items never block.
        if (evidence.Any(item => item.IsApplicable && item.IsHealthy is null))
            return new(
                "Running - not ready",
                "The game is ready while Peldedex finishes applicable network checks.",
                ServerHealthTone.Warning,
                evidence);

        // At this point every applicable item reports healthy true. An empty evidence list also
        // reaches here once readiness is Ready and there is no stall.
        return new(
            "Running · Ready",
            "Players can connect normally; all applicable health evidence agrees.",
            ServerHealthTone.Good,
            evidence);
    }
}

public sealed record JoinIdentifierPresentation(
    bool Show,
    string Label,
    string Value,
    bool CanCopy);

public sealed record WorldPresentation(
    bool Show,
    string Label,
    string Value,
    string Explanation);
