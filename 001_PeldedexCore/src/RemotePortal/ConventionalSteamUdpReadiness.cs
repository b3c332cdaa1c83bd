namespace Peldedex.Core.RemotePortal;

/// <summary>
/// The profile-independent UDP readiness checks on the conventional Steam ports. They run under one reserved server id
/// that no profile may use, with the same echo check id as any other UDP echo ("echo-{server id:N}-udp-{port}").
/// </summary>
public static class ConventionalSteamUdpReadiness
{
    public static readonly Guid ServerId = new("23035f62-746e-4ab8-878d-c12c85b4db2b");

    public static IReadOnlyList<int> Ports { get; } = [27015, 27016];

    public static string GetCheckId(int port) => $"echo-{ServerId:N}-udp-{port}";

    public static string GetDisplayName(int port) => $"Steam UDP {port}";

    /// <summary>
    /// True when the row claims the reserved server id, or a check id under it, whatever its protocol or port.
    /// </summary>
    public static bool IsReservedIdentity(string? serverId, string? checkId)
        => (Guid.TryParse(serverId, out var id) && id == ServerId)
            || (checkId?.StartsWith($"echo-{ServerId:N}-", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// True only for the reserved id in its "D" form, a UDP echo on one of the ports, and that port's check id.
    /// </summary>
    public static bool IsExactIdentity(string? serverId, string? checkId, string? protocol, int port)
        => string.Equals(serverId, ServerId.ToString("D"), StringComparison.Ordinal)
            && string.Equals(protocol, "peldedex-udp-echo", StringComparison.Ordinal)
            && Ports.Contains(port)
            && string.Equals(checkId, GetCheckId(port), StringComparison.Ordinal);
}
