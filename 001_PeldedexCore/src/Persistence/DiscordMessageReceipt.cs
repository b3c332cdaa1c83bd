namespace Peldedex.Core.Persistence;

/// <summary>
/// One chat message in the receipt ledger: which message, digests of its channel and command,
/// the instance acting on it, how far it got, and the reply once one is prepared.
/// </summary>
public sealed record DiscordMessageReceipt
{
    public string MessageId { get; init; } = string.Empty;

    public string ChannelDigest { get; init; } = string.Empty;

    public string CommandDigest { get; init; } = string.Empty;

    public Guid OwnerInstanceId { get; init; }

    public DiscordMessageReceiptStatus Status { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }

    public string? ResponseContent { get; init; }

    public string? ResponseNonce { get; init; }
}

/// <summary>The receipt ledger file.</summary>
public sealed record DiscordMessageReceiptDocument
{
    public int SchemaVersion { get; init; } = 1;

    public IReadOnlyList<DiscordMessageReceipt> Receipts { get; init; } = [];
}
