using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;

namespace Peldedex.Service.ManagedPorts;

/// <summary>One parsed gateway answer: its result code, the outside port granted and the lifetime granted.</summary>
internal sealed record PortMappingAnswer(int ResultCode, int ExternalPort, uint LifetimeSeconds);

/// <summary>
/// The datagrams of NAT-PMP (RFC 6886) and PCP (RFC 6887): requests built byte for byte, answers
/// read back only when they belong to the request that was sent.
/// </summary>
internal static class PortMappingWire
{
    /// <summary>Both protocols listen on this UDP port of the gateway.</summary>
    internal const int ServerPort = 5351;

    internal static class Pcp
    {
        internal const byte Version = 2;
        internal const byte OpAnnounce = 0;
        internal const byte OpMap = 1;
        internal const byte OptionPreferFailure = 2;
        internal const int HeaderLength = 24;
        internal const int MapLength = HeaderLength + 36;
    }

    internal static class PcpResult
    {
        internal const int Success = 0;
        internal const int UnsupportedVersion = 1;
        internal const int NotAuthorized = 2;
        internal const int MalformedRequest = 3;
        internal const int UnsupportedOpcode = 4;
        internal const int UnsupportedOption = 5;
        internal const int MalformedOption = 6;
        internal const int NetworkFailure = 7;
        internal const int NoResources = 8;
        internal const int UnsupportedProtocol = 9;
        internal const int UserExceededQuota = 10;
        internal const int CannotProvideExternal = 11;
        internal const int AddressMismatch = 12;
        internal const int ExcessiveRemotePeers = 13;
    }

    internal static class NatPmpResult
    {
        internal const int Success = 0;
        internal const int UnsupportedVersion = 1;
        internal const int NotAuthorized = 2;
        internal const int NetworkFailure = 3;
        internal const int OutOfResources = 4;
        internal const int UnsupportedOpcode = 5;
    }

    private const byte NatPmpVersion = 0;
    private const byte NatPmpOpExternalAddress = 0;
    private const byte NatPmpAnswerBit = 128;

    /// <summary>A fresh 96-bit PCP mapping nonce.</summary>
    internal static byte[] NewNonce() => RandomNumberGenerator.GetBytes(12);

    /// <summary>PCP ANNOUNCE: the common header alone, lifetime zero.</summary>
    internal static byte[] PcpAnnounceRequest(IPAddress client)
    {
        byte[] request = new byte[Pcp.HeaderLength];
        WritePcpHeader(request, Pcp.OpAnnounce, 0, client);
        return request;
    }

    /// <summary>PCP MAP for one inside port, optionally with the PREFER_FAILURE option.</summary>
    internal static byte[] PcpMapRequest(
        IPAddress client,
        byte[] nonce,
        NetworkProtocol protocol,
        int internalPort,
        int suggestedExternalPort,
        uint lifetime,
        bool preferFailure)
    {
        if (nonce.Length != 12)
            throw new ArgumentException("A PCP nonce is 12 bytes.", nameof(nonce));

        byte[] request = new byte[Pcp.MapLength + (preferFailure ? 4 : 0)];
        WritePcpHeader(request, Pcp.OpMap, lifetime, client);
        Span<byte> map = request.AsSpan(Pcp.HeaderLength);
        nonce.CopyTo(map);
        map[12] = ProtocolNumber(protocol);
        BinaryPrimitives.WriteUInt16BigEndian(map[16..], (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(map[18..], (ushort)suggestedExternalPort);
        // No preferred outside address: the IPv4-mapped all-zero address.
        IPAddress.Any.MapToIPv6().GetAddressBytes().CopyTo(map[20..]);
        if (preferFailure)
            request[Pcp.MapLength] = Pcp.OptionPreferFailure;
        return request;
    }

    /// <summary>
    /// Reads a PCP answer to <paramref name="opcode"/>. A MAP answer must carry the same nonce,
    /// protocol and inside port; anything else is null.
    /// </summary>
    internal static PortMappingAnswer? ReadPcp(
        byte[] answer,
        byte opcode,
        byte[]? nonce,
        NetworkProtocol protocol,
        int port)
    {
        if (answer.Length < Pcp.HeaderLength || answer[0] != Pcp.Version || answer[1] != (0x80 | opcode))
            return null;

        int result = answer[3];
        uint lifetime = BinaryPrimitives.ReadUInt32BigEndian(answer.AsSpan(4));
        if (opcode != Pcp.OpMap)
            return new PortMappingAnswer(result, 0, lifetime);

        if (answer.Length < Pcp.MapLength)
            return null;

        ReadOnlySpan<byte> map = answer.AsSpan(Pcp.HeaderLength);
        if (nonce is null
            || !map[..12].SequenceEqual(nonce)
            || map[12] != ProtocolNumber(protocol)
            || BinaryPrimitives.ReadUInt16BigEndian(map[16..]) != port)
            return null;

        return new PortMappingAnswer(result, BinaryPrimitives.ReadUInt16BigEndian(map[18..]), lifetime);
    }

    /// <summary>
    /// A NAT-PMP gateway answers a PCP request with its own "unsupported version" answer.
    /// </summary>
    internal static bool IsNatPmpVersionRefusal(byte[] answer) =>
        answer.Length >= 4
        && answer[0] == NatPmpVersion
        && answer[1] >= NatPmpAnswerBit
        && BinaryPrimitives.ReadUInt16BigEndian(answer.AsSpan(2)) == NatPmpResult.UnsupportedVersion;

    internal static byte[] NatPmpExternalAddressRequest() => [NatPmpVersion, NatPmpOpExternalAddress];

    /// <summary>The external-address answer: 12 bytes, opcode 128.</summary>
    internal static PortMappingAnswer? ReadNatPmpExternalAddress(byte[] answer) =>
        answer.Length >= 12 && answer[0] == NatPmpVersion && answer[1] == NatPmpAnswerBit + NatPmpOpExternalAddress
            ? new PortMappingAnswer(BinaryPrimitives.ReadUInt16BigEndian(answer.AsSpan(2)), 0, 0)
            : null;

    /// <summary>NAT-PMP mapping request: opcode 1 for UDP, 2 for TCP.</summary>
    internal static byte[] NatPmpMapRequest(
        NetworkProtocol protocol,
        int internalPort,
        int suggestedExternalPort,
        uint lifetime)
    {
        byte[] request = new byte[12];
        request[0] = NatPmpVersion;
        request[1] = NatPmpOpcode(protocol);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4), (ushort)internalPort);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(6), (ushort)suggestedExternalPort);
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(8), lifetime);
        return request;
    }

    /// <summary>The mapping answer: 16 bytes, opcode 128 plus the request's, the same inside port.</summary>
    internal static PortMappingAnswer? ReadNatPmpMap(byte[] answer, NetworkProtocol protocol, int port)
    {
        if (answer.Length < 16
            || answer[0] != NatPmpVersion
            || answer[1] != NatPmpAnswerBit + NatPmpOpcode(protocol)
            || BinaryPrimitives.ReadUInt16BigEndian(answer.AsSpan(8)) != port)
            return null;

        return new PortMappingAnswer(
            BinaryPrimitives.ReadUInt16BigEndian(answer.AsSpan(2)),
            BinaryPrimitives.ReadUInt16BigEndian(answer.AsSpan(10)),
            BinaryPrimitives.ReadUInt32BigEndian(answer.AsSpan(12)));
    }

    private static void WritePcpHeader(byte[] request, byte opcode, uint lifetime, IPAddress client)
    {
        request[0] = Pcp.Version;
        request[1] = opcode;
        BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(4), lifetime);
        client.MapToIPv6().GetAddressBytes().CopyTo(request.AsSpan(8));
    }

    private static byte ProtocolNumber(NetworkProtocol protocol) => protocol == NetworkProtocol.Udp ? (byte)17 : (byte)6;

    private static byte NatPmpOpcode(NetworkProtocol protocol) => protocol == NetworkProtocol.Udp ? (byte)1 : (byte)2;
}
