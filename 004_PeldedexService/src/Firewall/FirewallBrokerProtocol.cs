/*
 * Defines the byte-level protocol on the broker pipe. Requests begin with a one-byte command:
 * profile and task commands add a 16-byte Guid, and temporary endpoint opens add a length-prefixed
 * JSON manifest. Each response is a status byte, a big-endian Int32 length and a UTF-8 message of
 * 1 to 2,048 bytes, written by WriteResponseAsync and checked by ReadResponseAsync.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Peldedex.Service.Firewall;

internal static class FirewallBrokerProtocol
{
    internal const byte ApplyProfile = 49;          // '1'
    internal const byte RemoveProfile = 50;         // '2'
    internal const byte OpenTemporaryEndpoints = 84;// 'T'
    internal const byte CloseTemporaryEndpoints = 69;// 'E'
    internal const byte Close = 67;                 // 'C'
    internal const byte RegisterElevationTask = 82; // 'R'
    internal const byte UnregisterElevationTask = 85;// 'U'
    internal const byte Succeeded = 83;             // 'S'
    internal const byte Failed = 70;                // 'F'
    /// <summary>
    /// One command byte plus a 16-byte Guid.
    /// </summary>
    internal const int RequestBytes = 17;
    /// <summary>
    /// Upper bound, in encoded bytes, on a response message; larger messages are replaced on write
    /// and rejected on read.
    /// </summary>
    internal const int MaximumMessageBytes = 2_048;

    /// <summary>
    /// Only apply and remove map to commands; any other mode throws.
    /// </summary>
    public static byte ToCommand(FirewallMode mode) => mode switch
    {
        FirewallMode.ApplyGame => ApplyProfile,
        FirewallMode.RemoveGame => RemoveProfile,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };

    public static FirewallMode ToMode(byte command) => command switch
    {
        ApplyProfile => FirewallMode.ApplyGame,
        RemoveProfile => FirewallMode.RemoveGame,
        _ => throw new InvalidDataException("The firewall broker command is invalid.")
    };

    /// <summary>
    /// 'T', then the manifest as a big-endian Int32 length and that many UTF-8 JSON bytes, which
    /// <see cref="TemporaryEndpointHelperCommand.ReadManifestAsync"/> reads back.
    /// </summary>
    public static byte[] BuildTemporaryEndpointOpenRequest(TemporaryEndpointLeaseManifest manifest)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(manifest);
        // A 100-byte JSON manifest gives a 105-byte request: the 'T' byte, then 00 00 00 64, then
        // the JSON.
        var request = new byte[1 + sizeof(int) + json.Length];
        request[0] = OpenTemporaryEndpoints;
        BinaryPrimitives.WriteInt32BigEndian(request.AsSpan(1), json.Length);
        json.CopyTo(request.AsSpan(1 + sizeof(int)));
        return request;
    }

    /// <summary>The close marker alone: the broker holds one lease at a time.</summary>
    public static byte[] BuildTemporaryEndpointCloseRequest(TemporaryEndpointLeaseManifest manifest) =>
        [CloseTemporaryEndpoints];

    public static async Task WriteResponseAsync(Stream stream, bool success, string message, CancellationToken cancellationToken)
    {
        // Blank messages are replaced with a default, so every written message has at least one
        // byte, as ReadResponseAsync requires.
        var text = string.IsNullOrWhiteSpace(message)
            ? success ? "Windows Firewall transaction completed." : "Windows Firewall transaction failed."
            : message;
        var encoded = Encoding.UTF8.GetBytes(text);
        // The bound is checked on encoded bytes rather than characters, since non-ASCII characters
        // take more than one UTF-8 byte.
        if (encoded.Length > MaximumMessageBytes)
        {
            encoded = Encoding.UTF8.GetBytes(success
                ? "Windows Firewall transaction completed."
                : "Windows Firewall transaction failed; review the local Peldedex Service log.");
        }

        var header = new byte[1 + sizeof(int)];
        header[0] = success ? Succeeded : Failed;
        // For the message "OK", the header is 'S' followed by 00 00 00 02.
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(1), encoded.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(encoded, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<(bool Success, string Message)> ReadResponseAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[1 + sizeof(int)];
        await ReadExactlyAsync(stream, header, cancellationToken).ConfigureAwait(false);
        // Any status byte other than 'S' or 'F' means the stream is out of step.
        if (header[0] is not Succeeded and not Failed)
        {
            throw new InvalidDataException("The elevated firewall broker returned an invalid response.");
        }
        var length = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(1));
        // The length is checked before allocating, so a corrupt header cannot request a large
        // buffer.
        if (length is < 1 or > MaximumMessageBytes) throw new InvalidDataException("The elevated firewall broker response is outside its bound.");
        var message = new byte[length];
        await ReadExactlyAsync(stream, message, cancellationToken).ConfigureAwait(false);
        return (header[0] == Succeeded, Encoding.UTF8.GetString(message));
    }

    /// <summary>
    /// A single ReadAsync can return fewer bytes than requested, so this loops until the buffer is
    /// full; a zero-byte read means the peer closed and throws EndOfStreamException.
    /// </summary>
    public static async Task ReadExactlyAsync(Stream stream, Memory<byte> destination, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < destination.Length)
        {
            var read = await stream.ReadAsync(destination[offset..], cancellationToken).ConfigureAwait(false);
            if (read == 0) throw new EndOfStreamException("The elevated firewall broker disconnected.");
            offset += read;
        }
    }
}
