/*
 * Defines the persisted records for the remote portal's connection status and its command ledger,
 * plus the wire shapes of a command and its result. A command's payload goes through a custom
 * converter. On read it accepts a JSON object or an empty array and returns an ordinal-keyed
 * dictionary of cloned elements. On write it always emits an object, so an empty-array payload
 * comes back out as {}.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

public sealed record RemotePortalPersistentState
{
    public int SchemaVersion { get; init; } = 1;

    public RemotePortalConnectionState ConnectionState { get; init; } = RemotePortalConnectionState.NeverConnected;

    public string ConnectionDetail { get; init; } = "The remote portal has not been contacted yet.";

    public DateTimeOffset? LastAttemptAtUtc { get; init; }

    public DateTimeOffset? LastSuccessAtUtc { get; init; }

    public string? PortalVersion { get; init; }

    public int ActiveViewers { get; init; }

    public bool SyncRequested { get; init; }

    public DateTimeOffset? LastManualExternalTestAtUtc { get; init; }

    public ExternalConnectivityState ExternalConnectivity { get; init; } = ExternalConnectivityState.NotConfigured(null);
}

public sealed record RemotePortalCommandLedgerEntry
{
    public required string CommandId { get; init; }

    public required string Action { get; init; }

    public string PayloadDigest { get; init; } = string.Empty;

    public RemotePortalCommandExecutionStatus Status { get; init; }

    public required string Message { get; init; }

    public DateTimeOffset RecordedAtUtc { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }

    public bool ResultPending { get; init; }
}

public sealed record RemotePortalCommandLedgerDocument
{
    public int SchemaVersion { get; init; } = 1;

    /// <summary>
    /// Defaults to an empty array, so a ledger built in code or read without a commands property
    /// gives an empty list rather than null.
    /// </summary>
    public IReadOnlyList<RemotePortalCommandLedgerEntry> Commands { get; init; } = Array.Empty<RemotePortalCommandLedgerEntry>();
}

public sealed record RemotePortalCommand
{
    public string Id { get; init; } = string.Empty;

    public string Action { get; init; } = string.Empty;

    /// <summary>
    /// Keys use ordinal comparison, so "Id" and "id" are separate entries.
    /// </summary>
    [JsonConverter(typeof(RemotePortalCommandPayloadConverter))]
    public IReadOnlyDictionary<string, JsonElement> Payload { get; init; } =
        new Dictionary<string, JsonElement>(StringComparer.Ordinal);

    public DateTimeOffset? CreatedAt { get; init; }
}

public sealed record RemotePortalCommandResult
{
    public required string CommandId { get; init; }

    public required string Status { get; init; }

    public required string Message { get; init; }

    public DateTimeOffset CompletedAt { get; init; }
}

public sealed class RemotePortalCommandPayloadConverter : JsonConverter<IReadOnlyDictionary<string, JsonElement>>
{
    public override IReadOnlyDictionary<string, JsonElement> Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // ParseValue consumes the whole payload value and advances the reader past it. The
        // document is disposed when the method returns, which is why each element below is cloned.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // An empty array such as "payload": [] becomes an empty dictionary. A non-empty array
        // fails the object check below and throws.
        if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() == 0)
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException("A Remote Portal command payload must be an object or an empty array.");

        var payload = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in root.EnumerateObject())
        {
            // Clone keeps the value usable after the document is disposed. A repeated name such as
            // {"a":1,"a":2} throws instead of keeping one value, while "A" and "a" are both kept.
            if (!payload.TryAdd(property.Name, property.Value.Clone()))
                throw new JsonException("A Remote Portal command payload contains a duplicate property.");
        }

        return payload;
    }

    public override void Write(
        Utf8JsonWriter writer,
        IReadOnlyDictionary<string, JsonElement> value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        foreach (var property in value)
        {
            // Keys are written exactly as stored, in the dictionary's enumeration order.
            writer.WritePropertyName(property.Key);
            property.Value.WriteTo(writer);
        }

        writer.WriteEndObject();
    }
}
