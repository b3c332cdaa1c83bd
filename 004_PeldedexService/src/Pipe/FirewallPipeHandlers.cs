/*
 * Serves Windows Firewall and elevation-approval pipe operations by calling the server-firewall
 * and elevation-approval services obtained from the shared PipeHandlerContext. Apply and remove
 * share one path that reads the profile id, records the change in that profile's activity history
 * and describes the outcome for display. The static Operations table decides who may call what:
 * status and approval operations are open to every client kind, while rule changes are
 * desktop-only, checked after admission and allowed to elevate.
 */
namespace Peldedex.Service.Pipe;

/// <summary>Windows Firewall operations. See <see cref="PipeOperationTable"/>.</summary>
/// <remarks>Only the verified, installed Peldedex Desktop process may change the
/// firewall, and only from an interactive Windows session. Opening an inbound port
/// exposes a listening game to other computers, so no other trusted caller may
/// rewrite the machine's rules.</remarks>
internal sealed class FirewallPipeHandlers
{
    private readonly PipeHandlerContext _context;

    public FirewallPipeHandlers(PipeHandlerContext context) => _context = context;

    private const string FirewallChangesDenied =
        "Windows Firewall changes are available only from the verified Peldedex Desktop process in this Windows session.";

    /// <summary>
    /// Reads the answer from the ApplyServerFirewallRules table entry instead of repeating the
    /// client list, so editing that entry's allowed clients changes this check too.
    /// </summary>
    internal static bool CanMutateWindowsFirewall(Hosting.PipeClientKind clientKind) =>
        PipeOperationTable.Entries[Core.Ipc.PipeOperation.ApplyServerFirewallRules].Allows(clientKind);

    private async Task<Core.Ipc.PipeResponse> GetServerFirewallStatusAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await _context.RequireServerFirewall().GetAsync(
                call.Payload<Core.Ipc.ServerIdPayload>().ProfileId,
                call.CancellationToken));

    /// <summary>
    /// Synchronous, so its table entry wraps the response in Task.FromResult.
    /// </summary>
    private Core.Ipc.PipeResponse GetElevationApprovalStatus(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            _context.RequireElevationApproval().GetStatus());

    private async Task<Core.Ipc.PipeResponse> RegisterElevationApprovalAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await _context.RequireElevationApproval().RegisterAsync(call.CancellationToken));

    private async Task<Core.Ipc.PipeResponse> UnregisterElevationApprovalAsync(PipeCall call) =>
        Core.Ipc.PipeResponse.Succeeded(
            call.RequestId,
            await _context.RequireElevationApproval().UnregisterAsync(call.CancellationToken));

    /// <summary>Applies or removes one server's managed Windows Firewall rules and
    /// records the change in the server's activity history.</summary>
    private async Task<Core.Ipc.PipeResponse> ChangeFirewallAsync(PipeCall call, bool apply)
    {
        // The fourth element of the PipeCall deconstruction is not needed here and is discarded.
        var (request, clientKind, cancellationToken, _) = call;
        // Apply and remove use different payload types, so the profile id must be read through the
        // type that matches the operation.
        var profileId = apply
            ? request.GetRequiredPayload<Core.Ipc.ApplyServerFirewallRulesPayload>().ProfileId
            : request.GetRequiredPayload<Core.Ipc.ServerIdPayload>().ProfileId;
        // The work lambda re-reads the apply payload for the public-profile choice, which must be
        // present for an apply because .Value is taken from it without a fallback. The summary
        // text depends only on apply, while DescribeFirewall builds the detailed history entry
        // from the profile's display name and the returned status.
        return await _context.RecordProfileActivityAsync(
            request,
            profileId,
            Core.Activity.PeldedexActivityOperation.WindowsFirewall,
            PipeHandlerContext.OriginFor(clientKind),
            () => apply
                ? _context.RequireServerFirewall().ApplyAsync(
                    profileId,
                    request.GetRequiredPayload<Core.Ipc.ApplyServerFirewallRulesPayload>()
                        .AllowPublicFirewallProfile!.Value,
                    cancellationToken)
                : _context.RequireServerFirewall().RemoveAsync(profileId, cancellationToken),
            _ => apply
                ? "Applied the server's exact managed Windows Firewall policy."
                : "Removed the server's managed Windows Firewall policy.",
            cancellationToken,
            (profile, result) => DescribeFirewall(profile.DisplayName, apply, result));
    }

    /// <summary>What a firewall change did, detailed enough for the History tab — which
    /// ports opened and whether any are still blocked.</summary>
    internal static string DescribeFirewall(
        string serverName,
        bool applied,
        Core.Ipc.ServerFirewallStatusResult result)
    {
        // The headline depends on the direction: after an apply it reports whether all rules are
        // present, and after a remove whether any remain.
        var lines = new List<string>
        {
            $"Server: {Activity.ActivityDetailText.Label(serverName, "the server")}",
            applied
                ? result.AllRulesPresent
                    ? "Windows Firewall: every rule this server needs is in place"
                    : "Windows Firewall: some rules this server needs are still missing"
                : result.AnyRulePresent
                    ? "Windows Firewall: some of this server's rules are still in place"
                    : "Windows Firewall: all of this server's Peldedex rules were removed",
        };
        // One bullet per endpoint, using the protocol name upper-cased without regard to culture.
        // A single port prints alone, for example "• TCP 27015: allowed". A range prints both
        // ends, for example "• UDP 27015 to 27020: no rule". Invariant culture keeps the port
        // digits free of locale separators.
        lines.AddRange(result.Endpoints.Select(endpoint =>
            "• " + endpoint.Protocol.ToString().ToUpperInvariant() + " " +
            (endpoint.StartPort == endpoint.EndPort
                ? endpoint.StartPort.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : endpoint.StartPort.ToString(System.Globalization.CultureInfo.InvariantCulture) + " to " +
                    endpoint.EndPort.ToString(System.Globalization.CultureInfo.InvariantCulture)) +
            (endpoint.RulePresent ? ": allowed" : ": no rule")));
        // Programs may be null, which is treated the same as an empty list.
        foreach (var program in result.Programs ?? [])
        {
            lines.Add(
                $"• {Activity.ActivityDetailText.Label(program.ExecutableName, "The server program")} " +
                $"({program.Protocol.ToString().ToUpperInvariant()}): {(program.RulePresent ? "allowed" : "no rule")}");
        }

        // The closing sentence also depends on direction: it confirms the limited scope after an
        // apply, or warns after a remove that outside players are cut off.
        lines.Add(applied
            ? "Only the ports and programs this game declares were opened; nothing else on this PC was changed."
            : "Players outside this PC can no longer reach the server until the rules are applied again.");
        return Activity.ActivityDetailText.Lines(lines);
    }

    /// <summary>
    /// The approval operations share a handler class with the firewall operations but keep
    /// PipeClients.All. Only register and unregister, besides the two rule changes, are marked
    /// MayElevate.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        // Status only: readable by any trusted caller.
        new(Core.Ipc.PipeOperation.GetServerFirewallStatus, PipeClients.All,
            (h, call) => h.Firewall.GetServerFirewallStatusAsync(call)),

        new(Core.Ipc.PipeOperation.ApplyServerFirewallRules, PipeClients.DesktopOnly,
            (h, call) => h.Firewall.ChangeFirewallAsync(call, apply: true))
        {
            DeniedMessage = FirewallChangesDenied,
            // Approval is asked for after admission: the requester must already be the
            // verified, installed Desktop and the interactive user of this Windows session.
            AccessCheck = PipeAccessCheck.AfterAdmission,
            MayElevate = true
        },
        new(Core.Ipc.PipeOperation.RemoveServerFirewallRules, PipeClients.DesktopOnly,
            (h, call) => h.Firewall.ChangeFirewallAsync(call, apply: false))
        {
            DeniedMessage = FirewallChangesDenied,
            AccessCheck = PipeAccessCheck.AfterAdmission,
            MayElevate = true
        },

        // Approval of running Peldedex's quick install tools: status, registering and
        // unregistering are available to any trusted caller.
        new(Core.Ipc.PipeOperation.GetElevationApprovalStatus, PipeClients.All,
            (h, call) => Task.FromResult(h.Firewall.GetElevationApprovalStatus(call))),
        new(Core.Ipc.PipeOperation.RegisterElevationApproval, PipeClients.All,
            (h, call) => h.Firewall.RegisterElevationApprovalAsync(call))
        {
            MayElevate = true
        },
        new(Core.Ipc.PipeOperation.UnregisterElevationApproval, PipeClients.All,
            (h, call) => h.Firewall.UnregisterElevationApprovalAsync(call))
        {
            MayElevate = true
        }
    ];
}
