/*
 * Frames request and response messages on a stream as a 4-byte little-endian length followed by
 * that many bytes of UTF-8 JSON, serialized with the shared options. The public methods check a
 * message against the pipe contract before it is written and again after it is read, so both ends
 * reject contract violations. WriteAsync and ReadAsync hold the framing itself. Because the stream
 * carries no other delimiter, each frame must be written or read in full before the next one
 * starts.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace Peldedex.Core.Ipc;

public static class PipeJsonProtocol
{
    /// <summary>
    /// Limits the JSON body only, not the header: 1024 * 1024 = 1,048,576 bytes. The limit is
    /// enforced both on write and on read.
    /// </summary>
    public const int MaximumPayloadBytes = 1024 * 1024;
    private const int HeaderSize = 4;

    public static Task WriteRequestAsync(
        Stream stream,
        PipeRequest request,
        CancellationToken cancellationToken = default)
    {
        PipeContractValidator.Validate(request);
        return WriteAsync(stream, request, cancellationToken);
    }

    public static Task WriteResponseAsync(
        Stream stream,
        PipeResponse response,
        CancellationToken cancellationToken = default)
    {
        PipeContractValidator.Validate(response);
        return WriteAsync(stream, response, cancellationToken);
    }

    public static async Task<PipeRequest> ReadRequestAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        var request = await ReadAsync<PipeRequest>(stream, cancellationToken)
            .ConfigureAwait(false);
        PipeContractValidator.Validate(request);
        return request;
    }

    public static async Task<PipeResponse> ReadResponseAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        var response = await ReadAsync<PipeResponse>(stream, cancellationToken)
            .ConfigureAwait(false);
        PipeContractValidator.Validate(response);
        return response;
    }

    private static async Task WriteAsync<T>(
        Stream stream,
        T message,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            message,
            Serialization.PeldedexJson.Options);

        // The size is checked before anything is written, so an oversized message leaves the
        // stream untouched instead of sending a header with no body.
        if (payload.Length > MaximumPayloadBytes)
        {
            throw new InvalidDataException(
                $"Pipe payload exceeds {MaximumPayloadBytes} bytes.");
        }

        var header = new byte[HeaderSize];
        // A 300-byte payload gives the header bytes 2C 01 00 00.
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        await stream.WriteAsync(header, cancellationToken)
            .ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing after the body pushes the whole frame out, so a peer reading the exact length
        // isn't left waiting on buffered bytes.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<T> ReadAsync<T>(
        Stream stream,
        CancellationToken cancellationToken)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[HeaderSize];
        await stream.ReadExactlyAsync(header, cancellationToken)
            .ConfigureAwait(false);

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Rejects zero and negative values, which come from a header with the top bit set, before
        // any buffer is allocated. A bad header therefore can't request a huge allocation.
        if (length is <= 0 or > MaximumPayloadBytes)
        {
            throw new InvalidDataException("Pipe payload length is invalid.");
        }

        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // A payload holding the JSON literal null deserializes to null and is reported as
            // containing no object. That exception is not a JsonException, so it passes through
            // the catch below unchanged.
            return JsonSerializer.Deserialize<T>(
                payload,
                Serialization.PeldedexJson.Options)
                ?? throw new InvalidDataException("The pipe payload contains no object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The pipe payload is invalid JSON.",
                exception);
        }
    }
}
