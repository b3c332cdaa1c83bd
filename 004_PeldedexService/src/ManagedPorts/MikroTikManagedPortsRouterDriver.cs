namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Drives a MikroTik router's destination NAT over its REST API; its reservation naming is shared
/// by the drivers that mark reservations with a comment.
/// </summary>
internal sealed partial class MikroTikManagedPortsRouterDriver
{
    /// <summary>
    /// The comment a Peldedex reservation carries: the "*Peldedex" mark the drivers recognise their
    /// own reservations by, then this PC's host name.
    /// </summary>
    internal static string ReservationComment(string hostName) =>
        string.IsNullOrWhiteSpace(hostName) ? "*Peldedex" : "*Peldedex " + hostName.Trim();
}
