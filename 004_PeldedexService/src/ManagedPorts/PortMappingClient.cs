/*
 * Sets up, renews and releases PCP or NAT-PMP port mappings on a gateway through an injected
 * transport, whose ExchangeAsync returns the first reply the given predicate accepts, or null.
 * DetectAsync tries PCP and then NAT-PMP. MapAsync asks for the same outside and inside port with
 * a fixed lifetime, builds a lease from the grant, and passes it to RequireSamePortAsync. That
 * check calls UnmapAsync to give back a grant on the wrong port. PCP leases keep their nonce as
 * hex so a later request can rebuild it. Refusals and missing answers surface as
 * PortMappingRefusedException.
 */
using static System.Convert;
using System.Net;
using System.Net.Sockets;
using Peldedex.Core.Configuration;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Thrown for refusals, unanswered requests and unusable grants. Because it derives from
/// InvalidOperationException, handlers for that type also catch it.
/// </summary>
internal sealed class PortMappingRefusedException(string message) : InvalidOperationException(message);

/// <summary>
/// One applied mapping. Everything needed to renew it, to release it cleanly at
/// shutdown, and to be certain the engine still holds a rule installed by Peldedex
/// rather than one somebody else replaced.
/// </summary>
internal sealed record PortMappingLease(
    PortMappingProtocolKind Kind,
    string Gateway,
    string ClientIpv4,
    NetworkProtocol Protocol,
    int Port,
    string Description,
    string? Nonce,
    uint LifetimeSeconds,
    DateTimeOffset GrantedAtUtc)
{
    internal DateTimeOffset ExpiresAtUtc => GrantedAtUtc.AddSeconds(LifetimeSeconds);
    /// <summary>
    /// Renewal is due halfway through the granted lifetime. For example, 7200 seconds renews after
    /// 3600 and 7201 after 3600.5, since dividing by 2d avoids integer truncation.
    /// </summary>
    internal DateTimeOffset RenewAtUtc => GrantedAtUtc.AddSeconds(LifetimeSeconds / 2d);

    /// <summary>
    /// The rule always covers the single port Port..Port and is always enabled.
    /// </summary>
    internal Peldedex.Core.ManagedPorts.ManagedPortRule ToManagedRule() =>
        new(Description, Port, Port, Protocol, ClientIpv4, true);

    /// <summary>
    /// Only PCP leases carry a nonce. A NAT-PMP lease holds null and throws here, so UnmapAsync
    /// calls this only for PCP leases.
    /// </summary>
    internal byte[] NonceBytes() =>
        FromHexString(Nonce ?? throw new InvalidDataException("A PCP lease has no nonce."));
}

/// <summary>
/// PCP and NAT-PMP from the host's side: detection, mapping, renewal, and release,
/// each a single UDP exchange with the default gateway.
/// </summary>
internal sealed class PortMappingClient(IPortMappingTransport transport)
{
    private readonly IPortMappingTransport transport = transport;

    /// <summary>
    /// This is only the request. The router may grant another lifetime, and the lease records the
    /// granted one.
    /// </summary>
    internal const uint RequestedLifetimeSeconds = 7200;

    internal IPAddress? LocalAddressToward(IPAddress gateway) => transport.LocalAddressToward(gateway);

    /// <summary>Which protocol this gateway answers, probing PCP first.</summary>
    internal async Task<PortMappingProtocolKind?> DetectAsync(
        IPAddress gateway,
        CancellationToken cancellationToken)
    {
        // Without a local address toward the gateway, no probe is sent and the result is null.
        if (transport.LocalAddressToward(gateway) is not { } client)
        {
            return null;
        }

        // The predicate also accepts a NAT-PMP version refusal, so a reply from a router that
        // speaks only NAT-PMP is accepted too.
        byte[]? pcp = await transport
            .ExchangeAsync(
                gateway,
                PortMappingWire.PcpAnnounceRequest(client),
                answer => PortMappingWire.ReadPcp(answer, 0, default, NetworkProtocol.Tcp, 0) is not null
                          || PortMappingWire.IsNatPmpVersionRefusal(answer),
                cancellationToken)
            .ConfigureAwait(false);
        // Only a successful PCP answer settles on PCP. A refusal or an unparsable reply falls
        // through to the NAT-PMP probe.
        if (pcp is not null)
        {
            PortMappingAnswer? answer = PortMappingWire.ReadPcp(pcp, 0, default, NetworkProtocol.Tcp, 0);
            if (answer is not null && answer.ResultCode == PortMappingWire.PcpResult.Success)
            {
                return PortMappingProtocolKind.Pcp;
            }
        }

        byte[]? natpmp = await transport
            .ExchangeAsync(
                gateway,
                PortMappingWire.NatPmpExternalAddressRequest(),
                answer => PortMappingWire.ReadNatPmpExternalAddress(answer) is not null,
                cancellationToken)
            .ConfigureAwait(false);
        // NAT-PMP counts only when the external address answer reports success. Otherwise neither
        // protocol is usable and the result is null.
        if (natpmp is not null
            && PortMappingWire.ReadNatPmpExternalAddress(natpmp) is { ResultCode: PortMappingWire.NatPmpResult.Success })
        {
            return PortMappingProtocolKind.NatPmp;
        }

        return null;
    }

    /// <summary>
    /// Asks for one inbound mapping and returns the lease. The port asked for is
    /// the port used.
    /// </summary>
    internal async Task<PortMappingLease> MapAsync(
        PortMappingProtocolKind kind,
        IPAddress gateway,
        IPAddress client,
        NetworkProtocol protocol,
        int port,
        string description,
        string? nonce,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The range is checked before anything is sent, so 0 or 70000 throws without contacting
        // the router.
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        if (kind == PortMappingProtocolKind.Pcp)
        {
            // A supplied hex nonce is reused so the request matches the mapping the router already
            // tied to it. With no nonce, a fresh one is made.
            byte[] nonceBytes = nonce is null ? PortMappingWire.NewNonce() : FromHexString(nonce);
            // PREFER_FAILURE asks the router to refuse rather than assign a different outside
            // port.
            PortMappingAnswer answer = await PcpMapAsync(gateway, client, nonceBytes, protocol, port,
                RequestedLifetimeSeconds, preferFailure: true, cancellationToken).ConfigureAwait(false);

            // A router that does not support the PREFER_FAILURE option refuses it;
            // ask again without it.
            if (answer.ResultCode == PortMappingWire.PcpResult.UnsupportedOption)
            {
                answer = await PcpMapAsync(gateway, client, nonceBytes, protocol, port,
                    RequestedLifetimeSeconds, preferFailure: false, cancellationToken).ConfigureAwait(false);
            }

            // After the optional retry, any result other than success throws with the result's
            // name.
            if (answer.ResultCode != PortMappingWire.PcpResult.Success)
            {
                throw Refused(kind, protocol, port, answer.ResultCode);
            }

            // The lease stores the granted lifetime and the nonce as hex. It is built before the
            // port check because that check needs it to release a wrong grant.
            PortMappingLease lease = new(kind, gateway.ToString(), client.ToString(), protocol, port,
                description, ToHexString(nonceBytes), answer.LifetimeSeconds, now);
            await RequireSamePortAsync(lease, answer, client, cancellationToken).ConfigureAwait(false);
            return lease;
        }

        // NAT-PMP suggests the inside port as the outside port and has no nonce.
        PortMappingAnswer nat = await NatPmpMapAsync(gateway, protocol, port, port,
            RequestedLifetimeSeconds, cancellationToken).ConfigureAwait(false);
        if (nat.ResultCode != PortMappingWire.NatPmpResult.Success)
        {
            throw Refused(kind, protocol, port, nat.ResultCode);
        }

        PortMappingLease natLease = new(kind, gateway.ToString(), client.ToString(), protocol, port,
            description, Nonce: null, nat.LifetimeSeconds, now);
        await RequireSamePortAsync(natLease, nat, client, cancellationToken).ConfigureAwait(false);
        return natLease;
    }

    /// <summary>Releases a mapping: a lifetime of zero at the same ports.</summary>
    internal async Task UnmapAsync(
        PortMappingLease lease,
        IPAddress client,
        CancellationToken cancellationToken)
    {
        IPAddress gateway = IPAddress.Parse(lease.Gateway);
        // Release reuses the stored nonce, protocol and port with a lifetime of zero. For NAT-PMP
        // the suggested outside port is also zero.
        PortMappingAnswer answer = lease.Kind == PortMappingProtocolKind.Pcp
            ? await PcpMapAsync(gateway, client, lease.NonceBytes(), lease.Protocol, lease.Port,
                lifetime: 0, preferFailure: false, cancellationToken).ConfigureAwait(false)
            : await NatPmpMapAsync(gateway, lease.Protocol, lease.Port, suggestedExternal: 0,
                lifetime: 0, cancellationToken).ConfigureAwait(false);
        // Any non-success answer throws, so a caller knows the release did not complete.
        if (answer.ResultCode != PortMappingWire.PcpResult.Success)
        {
            throw Refused(lease.Kind, lease.Protocol, lease.Port, answer.ResultCode);
        }
    }

    /// <summary>
    /// Holds a grant to its word. A router may grant a different outside port
    /// than the one asked for, or grant no time at all; either way the user is
    /// told, and a grant under a different port is released again rather than
    /// accepted under a different port than the one claimed.
    /// </summary>
    private async Task RequireSamePortAsync(
        PortMappingLease lease,
        PortMappingAnswer answer,
        IPAddress client,
        CancellationToken cancellationToken)
    {
        // A zero lifetime is checked first. Nothing was granted, so nothing is released.
        if (answer.LifetimeSeconds == 0)
        {
            throw new PortMappingRefusedException(
                $"The router accepted the {Name(lease.Kind)} request for {ProtocolText(lease.Protocol)} port {lease.Port} but granted no time.");
        }

        // For example, asking for 25565 and being granted 25565 keeps the lease. A grant of 40000
        // is released and reported.
        if (answer.ExternalPort == lease.Port)
        {
            return;
        }

        // The grant is not what was asked for: give it back before reporting it.
        try
        {
            // Failures of this release are swallowed so the port mismatch below is still reported.
            // Cancellation still propagates.
            await UnmapAsync(lease, client, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure) when (failure is not OperationCanceledException)
        {
            // A failed release only leaves the grant to its own short expiry.
        }

        throw new PortMappingRefusedException(
            $"The router offered outside port {answer.ExternalPort} instead of {ProtocolText(lease.Protocol)} {lease.Port} through {Name(lease.Kind)}; another device may already use that port. No forward was kept.");
    }

    private async Task<PortMappingAnswer> PcpMapAsync(
        IPAddress gateway,
        IPAddress client,
        byte[] nonce,
        NetworkProtocol protocol,
        int port,
        uint lifetime,
        bool preferFailure,
        CancellationToken cancellationToken)
    {
        // The same port is sent as both the inside port and the suggested outside port.
        byte[] request = PortMappingWire.PcpMapRequest(client, nonce, protocol, port, port, lifetime, preferFailure);
        // The predicate accepts only a MAP answer with this nonce, protocol and port, so unrelated
        // datagrams are skipped. A null result means no matching answer and throws.
        byte[] answer = await transport
            .ExchangeAsync(gateway, request,
                received => PortMappingWire.ReadPcp(received, PortMappingWire.Pcp.OpMap, nonce, protocol, port) is not null,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new PortMappingRefusedException($"The router did not answer the PCP request for {ProtocolText(protocol)} port {port}.");
        // The accepted bytes are parsed again. The predicate already proved they parse, hence the
        // null-forgiving operator.
        return PortMappingWire.ReadPcp(answer, PortMappingWire.Pcp.OpMap, nonce, protocol, port)!;
    }

    private async Task<PortMappingAnswer> NatPmpMapAsync(
        IPAddress gateway,
        NetworkProtocol protocol,
        int port,
        int suggestedExternal,
        uint lifetime,
        CancellationToken cancellationToken)
    {
        // The reply must match the protocol and inside port. A null result throws the same way as
        // for PCP.
        byte[] request = PortMappingWire.NatPmpMapRequest(protocol, port, suggestedExternal, lifetime);
        byte[] answer = await transport
            .ExchangeAsync(gateway, request,
                received => PortMappingWire.ReadNatPmpMap(received, protocol, port) is not null,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new PortMappingRefusedException($"The router did not answer the NAT-PMP request for {ProtocolText(protocol)} port {port}.");
        return PortMappingWire.ReadNatPmpMap(answer, protocol, port)!;
    }

    /// <summary>
    /// Every kind other than Pcp is named NAT-PMP.
    /// </summary>
    internal static string Name(PortMappingProtocolKind kind) =>
        kind == PortMappingProtocolKind.Pcp ? "PCP" : "NAT-PMP";

    private static string ProtocolText(NetworkProtocol protocol) =>
        protocol == NetworkProtocol.Udp ? "UDP" : "TCP";

    private static PortMappingRefusedException Refused(
        PortMappingProtocolKind kind,
        NetworkProtocol protocol,
        int port,
        int result) =>
        new($"The router refused the {Name(kind)} request for {ProtocolText(protocol)} port {port} ({ResultText(kind, result)}).");

    /// <summary>
    /// PCP codes map to the protocol's own upper-case names, and NAT-PMP codes to plain words. An
    /// unknown code such as 99 becomes "result 99".
    /// </summary>
    internal static string ResultText(PortMappingProtocolKind kind, int result)
    {
        if (kind == PortMappingProtocolKind.Pcp)
        {
            return result switch
            {
                PortMappingWire.PcpResult.UnsupportedVersion => "UNSUPP_VERSION",
                PortMappingWire.PcpResult.NotAuthorized => "NOT_AUTHORIZED",
                PortMappingWire.PcpResult.MalformedRequest => "MALFORMED_REQUEST",
                PortMappingWire.PcpResult.UnsupportedOpcode => "UNSUPP_OPCODE",
                PortMappingWire.PcpResult.UnsupportedOption => "UNSUPP_OPTION",
                PortMappingWire.PcpResult.MalformedOption => "MALFORMED_OPTION",
                PortMappingWire.PcpResult.NetworkFailure => "NETWORK_FAILURE",
                PortMappingWire.PcpResult.NoResources => "NO_RESOURCES",
                PortMappingWire.PcpResult.UnsupportedProtocol => "UNSUPP_PROTOCOL",
                PortMappingWire.PcpResult.UserExceededQuota => "USER_EX_QUOTA",
                PortMappingWire.PcpResult.CannotProvideExternal => "CANNOT_PROVIDE_EXTERNAL",
                PortMappingWire.PcpResult.AddressMismatch => "ADDRESS_MISMATCH",
                PortMappingWire.PcpResult.ExcessiveRemotePeers => "EXCESSIVE_REMOTE_PEERS",
                _ => $"result {result}",
            };
        }

        return result switch
        {
            PortMappingWire.NatPmpResult.UnsupportedVersion => "unsupported version",
            PortMappingWire.NatPmpResult.NotAuthorized => "not authorized or refused",
            PortMappingWire.NatPmpResult.NetworkFailure => "network failure",
            PortMappingWire.NatPmpResult.OutOfResources => "out of resources",
            PortMappingWire.NatPmpResult.UnsupportedOpcode => "unsupported opcode",
            _ => $"result {result}",
        };
    }
}
