/*
 * Handles the Remote Portal requests that arrive over the service pipe. A static table maps each
 * pipe operation to one of the private handlers below, reached through the handler host's
 * RemotePortal property. Read-style and password calls ask the coordinator directly and wrap its
 * result in a success response. Save, test, update install and external access calls go through
 * the context's activity recorder, which receives a title, an origin, a work delegate and text
 * builders for the summary and detail. DescribePortalConnection turns a status result into the
 * shared connection wording.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;
using Peldedex.Service.Activity;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Pipe;

internal sealed class RemotePortalPipeHandlers
{
    /// <summary>
    /// Shared by every handler here; it supplies the coordinator, the activity recorders and the
    /// client-to-origin mapping.
    /// </summary>
    private readonly PipeHandlerContext context;

    public RemotePortalPipeHandlers(PipeHandlerContext context) => this.context = context;

    /// <summary>
    /// Resolved on each call rather than stored, and for recorded operations it runs inside the
    /// work delegate rather than before recording starts.
    /// </summary>
    private RemotePortalCoordinator RequireRemotePortal() => context.RequireRemotePortal();

    /// <summary>
    /// Every entry admits PipeClients.All; TestExternalAccess is the only entry marked MayElevate.
    /// </summary>
    internal static IEnumerable<PipeOperationEntry> Operations { get; } =
    [
        new(PipeOperation.GetRemotePortalStatus, PipeClients.All,
            (h, call) => h.RemotePortal.GetRemotePortalStatusAsync(call)),

        new(PipeOperation.SaveRemotePortalConfiguration, PipeClients.All,
            (h, call) => h.RemotePortal.SaveRemotePortalConfigurationAsync(call)),

        new(PipeOperation.TestRemotePortalConnection, PipeClients.All,
            (h, call) => h.RemotePortal.TestRemotePortalConnectionAsync(call)),

        new(PipeOperation.SetRemoteStartPassword, PipeClients.All,
            (h, call) => h.RemotePortal.SetRemoteStartPasswordAsync(call)),

        new(PipeOperation.ClearRemoteStartPassword, PipeClients.All,
            (h, call) => h.RemotePortal.ClearRemoteStartPasswordAsync(call)),

        new(PipeOperation.TestExternalAccess, PipeClients.All,
            (h, call) => h.RemotePortal.TestExternalAccessAsync(call)) { MayElevate = true },

        new(PipeOperation.CheckForRemotePortalUpdate, PipeClients.All,
            (h, call) => h.RemotePortal.CheckForRemotePortalUpdateAsync(call)),

        new(PipeOperation.InstallRemotePortalUpdate, PipeClients.All,
            (h, call) => h.RemotePortal.InstallRemotePortalUpdateAsync(call))
    ];

    private static PeldedexActivityOrigin OriginFor(Hosting.PipeClientKind clientKind)
        => PipeHandlerContext.OriginFor(clientKind);

    // --- Remote Portal -------------------------------------------------------

    private async Task<PipeResponse> GetRemotePortalStatusAsync(PipeCall call)
    {
        var status = await RequireRemotePortal().GetStatusAsync(call.CancellationToken);
        // The status object itself is the response payload, and no activity entry is written for
        // this read.
        return PipeResponse.Succeeded(call.RequestId, status);
    }

    private async Task<PipeResponse> SaveRemotePortalConfigurationAsync(PipeCall call)
    {
        // The fourth deconstructed element of the call is not needed by this handler.
        var (request, clientKind, cancellationToken, _) = call;
        // The payload is read inside the work delegate, so it is extracted only once recording has
        // begun; the summary wording depends only on whether the saved result reports Connected.
        return await context.RecordSystemActivityAsync(
            request,
            PeldedexActivityOperation.RemotePortal,
            "Remote Portal configuration",
            "Saving and validating the Remote Portal bridge configuration.",
            OriginFor(clientKind),
            () => RequireRemotePortal().SaveAsync(
                request.GetRequiredPayload<SaveRemotePortalConfigurationPayload>(), cancellationToken),
            result => result.ConnectionState == RemotePortalConnectionState.Connected
                ? "The Remote Portal bridge configuration was saved and connected successfully."
                : "The Remote Portal bridge configuration was saved; the connection is not currently ready.",
            cancellationToken,
            detail: result => DescribePortalConnection(result));
    }

    /// <summary>
    /// For example, a NotConfigured result yields "Connection: not set up yet", followed by a
    /// newline and the next-step advice. A Connected result with a blank PortalVersion yields just
    /// "Connection: connected". Any state not listed falls to "not reachable right now".
    /// </summary>
    internal static string DescribePortalConnection(RemotePortalStatusResult result)
    {
        string state = result.ConnectionState switch
        {
            RemotePortalConnectionState.Connected => "connected" +
                (string.IsNullOrWhiteSpace(result.PortalVersion)
                    ? string.Empty
                    : " to Remote Portal " + ActivityDetailText.Label(result.PortalVersion, "unknown")),
            RemotePortalConnectionState.Disabled => "turned off",
            RemotePortalConnectionState.NotConfigured => "not set up yet",
            RemotePortalConnectionState.NeverConnected => "saved, not connected yet",
            _ => "not reachable right now"
        };

        // Disabled counts as ready because the bridge is deliberately off, so no troubleshooting
        // advice is appended; every other non-Connected state gets it.
        bool ready = result.ConnectionState is RemotePortalConnectionState.Connected
            or RemotePortalConnectionState.Disabled;
        return "Connection: " + state + (ready
            ? string.Empty
            : "\nWhat to do next: check the portal address and API key in Remote Portal settings, and that this PC is online, then test again.");
    }

    private async Task<PipeResponse> TestRemotePortalConnectionAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        // This follows the same recording pattern as the save handler but calls TestAsync with its
        // own payload type; the detail text is built by the same DescribePortalConnection helper.
        return await context.RecordSystemActivityAsync(
            request,
            PeldedexActivityOperation.RemotePortal,
            "Remote Portal connection test",
            "Testing the supplied Remote Portal bridge configuration.",
            OriginFor(clientKind),
            () => RequireRemotePortal().TestAsync(
                request.GetRequiredPayload<TestRemotePortalConnectionPayload>(), cancellationToken),
            result => result.ConnectionState == RemotePortalConnectionState.Connected
                ? "The Remote Portal connection test completed successfully."
                : "The Remote Portal connection test completed without a connected result.",
            cancellationToken,
            detail: result => DescribePortalConnection(result));
    }

    private async Task<PipeResponse> SetRemoteStartPasswordAsync(PipeCall call)
    {
        // The payload is passed straight to the coordinator, the updated status is returned, and
        // no activity entry is written.
        var status = await RequireRemotePortal().SetRemoteStartPasswordAsync(
            call.Payload<SetRemoteStartPasswordPayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(call.RequestId, status);
    }

    private async Task<PipeResponse> ClearRemoteStartPasswordAsync(PipeCall call)
    {
        var status = await RequireRemotePortal().ClearRemoteStartPasswordAsync(
            call.Payload<ClearRemoteStartPasswordPayload>(), call.CancellationToken);
        return PipeResponse.Succeeded(call.RequestId, status);
    }

    // --- Self-update (the portal reporting on itself) -------------------------

    private async Task<PipeResponse> CheckForRemotePortalUpdateAsync(PipeCall call)
    {
        // This only checks for an update; the result is returned as is and is not recorded as
        // activity.
        var result = await RequireRemotePortal().CheckPortalUpdateAsync(call.CancellationToken);
        return PipeResponse.Succeeded(call.RequestId, result);
    }

    private async Task<PipeResponse> InstallRemotePortalUpdateAsync(PipeCall call)
    {
        // The install takes no payload; only the request, client kind and token are used.
        var (request, clientKind, cancellationToken, _) = call;
        // The summary is the update's own Detail text, and the status comes from
        // SelectPortalUpdateActivityStatus rather than the default. In the detail, a line for the
        // offered version appears only when AvailableVersion is not blank, because a null line is
        // passed otherwise. The regex puts a space before each capital except the first, then
        // lowercases, so a phase name such as ReadyNow would read "ready now".
        return await context.RecordSystemActivityAsync(
            request,
            PeldedexActivityOperation.RemotePortal,
            "Remote Portal update",
            "Installing the verified Remote Portal update.",
            OriginFor(clientKind),
            () => RequireRemotePortal().InstallPortalUpdateAsync(cancellationToken),
            result => result.PortalUpdate.Detail,
            cancellationToken,
            selectStatus: SelectPortalUpdateActivityStatus,
            detail: result => ActivityDetailText.Lines(
                "Remote Portal version now: " + ActivityDetailText.Label(result.PortalUpdate.CurrentVersion, "unknown"),
                string.IsNullOrWhiteSpace(result.PortalUpdate.AvailableVersion)
                    ? null
                    : "Version offered: " + ActivityDetailText.Label(result.PortalUpdate.AvailableVersion, "unknown"),
                "Result: " + ActivityDetailText.Label(
                    System.Text.RegularExpressions.Regex.Replace(result.PortalUpdate.Phase.ToString(), "(?<!^)([A-Z])", " $1").ToLowerInvariant(),
                    "unknown"),
                DescribePortalConnection(result)));
    }

    private async Task<PipeResponse> TestExternalAccessAsync(PipeCall call)
    {
        var (request, clientKind, cancellationToken, _) = call;
        // The payload is read up front because its ProfileId is needed to attach the activity to a
        // profile before the work runs.
        var payload = request.GetRequiredPayload<TestServerExternalPortPayload>();
        // The summary counts endpoints whose status is Open against all declared endpoints; for
        // example, two open out of three gives "2 of 3 declared endpoint(s) reported open". The
        // detail builder receives the resolved profile and uses its display name.
        return await context.RecordProfileActivityAsync(
            request,
            payload.ProfileId,
            PeldedexActivityOperation.ExternalPortTest,
            OriginFor(clientKind),
            () => RequireRemotePortal().TestExternalAccessAsync(payload, cancellationToken),
            result => $"External port testing completed: {result.Test.Endpoints.Count(endpoint => endpoint.Status == Core.RemotePortal.ExternalCheckStatus.Open)} of {result.Test.Endpoints.Count} declared endpoint(s) reported open.",
            cancellationToken,
            detail: (profile, result) => ActivityDetailText.ExternalPortTest(
                profile.DisplayName, OriginFor(clientKind), result));
    }

    /// <summary>
    /// Only Unsupported is logged as a warning. Every other phase, whatever its outcome, is
    /// recorded as succeeded.
    /// </summary>
    internal static PeldedexActivityStatus SelectPortalUpdateActivityStatus(
        RemotePortalStatusResult result)
        => result.PortalUpdate.Phase == RemotePortalUpdatePhase.Unsupported
            ? PeldedexActivityStatus.Warning
            : PeldedexActivityStatus.Succeeded;
}
