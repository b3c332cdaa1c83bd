/*
 * Frames request and response messages on a stream as a four-byte little-endian length followed by
 * UTF-8 JSON produced with the shared PeldedexJson options. The public methods validate the
 * contract before writing and after reading, so neither side sends or returns a message that
 * PipeContractValidator rejects. Both directions enforce the same 1 MiB payload limit. Readers
 * wrap JSON parse failures in InvalidDataException, so callers handle one error type for malformed
 * input.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Ipc;

public static class PipeJsonProtocol
{
    public const int MaximumPayloadBytes = 1024 * 1024;
    private const int HeaderSize = sizeof(int);

    public static Task WriteRequestAsync(Stream stream, PipeRequest request, CancellationToken cancellationToken = default)
    {
        PipeContractValidator.Validate(request);
        return WriteAsync(stream, request, cancellationToken);
    }

    public static Task WriteResponseAsync(Stream stream, PipeResponse response, CancellationToken cancellationToken = default)
    {
        PipeContractValidator.Validate(response);
        return WriteAsync(stream, response, cancellationToken);
    }

    public static async Task<PipeRequest> ReadRequestAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var request = await ReadAsync<PipeRequest>(stream, cancellationToken).ConfigureAwait(false);
        PipeContractValidator.Validate(request);
        return request;
    }

    public static async Task<PipeResponse> ReadResponseAsync(Stream stream, CancellationToken cancellationToken = default)
    {
        var response = await ReadAsync<PipeResponse>(stream, cancellationToken).ConfigureAwait(false);
        PipeContractValidator.Validate(response);
        return response;
    }

    private static async Task WriteAsync<T>(
        Stream stream,
        T message,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // The whole message is serialized before anything is written, so an oversize message
        // throws without leaving a partial frame on the stream.
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, PeldedexJson.Options);
        if (payload.Length > MaximumPayloadBytes)
            throw new InvalidDataException($"Pipe payload exceeds {MaximumPayloadBytes} bytes.");
        var header = new byte[HeaderSize];
        // The header holds only the payload length, e.g. a 300-byte payload is preceded by the
        // bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing after each frame pushes it to the peer, so a reader waiting in ReadExactlyAsync
        // can proceed.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[HeaderSize];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends before the buffer fills,
        // so a truncated header or body surfaces as that exception rather than as a short read.
        await stream.ReadExactlyAsync(header, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before allocating, so a corrupt or negative header cannot request
        // a huge buffer. Zero is rejected because an empty payload cannot hold a JSON object.
        if (length <= 0 || length > MaximumPayloadBytes)
            throw new InvalidDataException("Pipe payload length is invalid.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        try
        {
            // A literal JSON null deserializes to null and is rejected here.
            return JsonSerializer.Deserialize<T>(payload, PeldedexJson.Options)
                ?? throw new InvalidDataException("The pipe payload contains no object.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The pipe payload is invalid JSON.", ex);
        }
    }
}
