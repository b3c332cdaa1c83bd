/*
 * Defines the byte framing between the service and an elevated firewall broker. A command is a
 * single ASCII byte, and ToCommand and ToMode translate only the apply-profile and remove-profile
 * modes. ToMode rejects any other byte as invalid data. A response is one status byte, 'S' or 'F',
 * then a four-byte big-endian length, then that many bytes of UTF-8 text. WriteResponseAsync
 * produces that frame, and ReadResponseAsync parses it using ReadExactlyAsync for both parts.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using Peldedex.Core.Firewall;

namespace Peldedex.Service;

internal static class FirewallBrokerProtocol
{
    internal const byte ApplyProfile = (byte)'1';
    internal const byte RemoveProfile = (byte)'2';
    internal const byte OpenTemporaryEndpoints = (byte)'T';
    internal const byte CloseTemporaryEndpoints = (byte)'E';
    internal const byte Close = (byte)'C';
    internal const byte RegisterElevationTask = (byte)'R';
    internal const byte UnregisterElevationTask = (byte)'U';
    internal const byte Succeeded = (byte)'S';
    internal const byte Failed = (byte)'F';
    internal const int RequestBytes = 17;
    /// <summary>
    /// Upper bound in bytes on a response message, enforced by both the writer and the reader.
    /// </summary>
    internal const int MaximumMessageBytes = 2048;

    public static byte ToCommand(FirewallMode mode) =>
        mode switch
        {
            FirewallMode.ApplyGame => ApplyProfile,
            FirewallMode.RemoveGame => RemoveProfile,
            _ => throw new ArgumentOutOfRangeException(nameof(mode))
        };

    public static FirewallMode ToMode(byte command) =>
        command switch
        {
            ApplyProfile => FirewallMode.ApplyGame,
            RemoveProfile => FirewallMode.RemoveGame,
            _ => throw new InvalidDataException(
                "The firewall broker command is invalid.")
        };

    public static async Task WriteResponseAsync(
        Stream stream,
        bool success,
        string? message,
        CancellationToken cancellationToken)
    {
        // A blank or null message gets default text, so the writer never sends a zero length,
        // which the reader would reject.
        var text = string.IsNullOrWhiteSpace(message)
            ? (success
                ? "Windows Firewall transaction completed."
                : "Windows Firewall transaction failed.")
            : message;

        var encoded = Encoding.UTF8.GetBytes(text);
        // Oversized text is replaced with a short fixed text rather than truncated, so a message
        // is never cut mid-character.
        if (encoded.Length > MaximumMessageBytes)
        {
            encoded = Encoding.UTF8.GetBytes(success
                ? "Windows Firewall transaction completed."
                : "Windows Firewall transaction failed; review the local Peldedex Service log.");
        }

        // Example: success with "ok" writes 'S', then 00 00 00 02, then the two bytes of "ok".
        var header = new byte[1 + sizeof(int)];
        header[0] = success ? Succeeded : Failed;
        BinaryPrimitives.WriteInt32BigEndian(
            header.AsSpan(1),
            encoded.Length);

        await stream
            .WriteAsync(header, cancellationToken)
            .ConfigureAwait(false);

        await stream
            .WriteAsync(encoded, cancellationToken)
            .ConfigureAwait(false);

        // Flushes so the whole frame reaches the peer before the method returns.
        await stream
            .FlushAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<(bool Success, string Message)> ReadResponseAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var header = new byte[1 + sizeof(int)];

        await ReadExactlyAsync(
                stream,
                header,
                cancellationToken)
            .ConfigureAwait(false);

        // Any status byte other than 'S' or 'F' makes the whole response invalid.
        if (header[0] is not Failed and not Succeeded)
        {
            throw new InvalidDataException(
                "The elevated firewall broker returned an invalid response.");
        }

        var length = BinaryPrimitives.ReadInt32BigEndian(
            header.AsSpan(1));

        // A length of zero, a negative length or one above 2048 is rejected before allocating, so
        // a corrupted header cannot force a large buffer.
        if (length is < 1 or > MaximumMessageBytes)
        {
            throw new InvalidDataException(
                "The elevated firewall broker response is outside its bound.");
        }

        var message = new byte[length];

        await ReadExactlyAsync(
                stream,
                message,
                cancellationToken)
            .ConfigureAwait(false);

        return (
            header[0] == Succeeded,
            Encoding.UTF8.GetString(message));
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than requested. A zero-byte read before
    /// the buffer is full means the stream ended, and it throws EndOfStreamException.
    /// </summary>
    public static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        var offset = 0;

        while (offset < destination.Length)
        {
            var read = await stream
                .ReadAsync(
                    destination[offset..],
                    cancellationToken)
                .ConfigureAwait(false);

            if (read == 0)
            {
                throw new EndOfStreamException(
                    "The elevated firewall broker disconnected.");
            }

            offset += read;
        }
    }
}
