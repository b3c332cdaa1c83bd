/*
 * Keeps a JSON ledger of Discord message receipts so that a message seen again is recognised
 * instead of run twice, and an unsent reply can be resent after a restart. TryBeginAsync records a
 * message as Executing or reports how an earlier attempt stands. PrepareReplyAsync saves the reply
 * text and nonce and moves the receipt to Responding. MarkRespondedAsync then moves it to
 * Responded once the reply is delivered. Each public operation reads the whole ledger, validates
 * it, changes it in memory and writes it back while holding one semaphore, so calls on the same
 * object never interleave; GetPendingAsync lists unfinished receipts for recovery.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Persistence;

public sealed class DiscordMessageReceiptStore
{
    private readonly AtomicJsonStore _json = new();
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Serialises each read-modify-write of the ledger file within this object; separate store
    /// objects each have their own semaphore and are not coordinated by it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Upper bound on stored receipts: ReadCoreAsync rejects a ledger with more, and TryBeginAsync
    /// evicts rows to stay within it.
    /// </summary>
    public const int MaximumEntries = 500;

    public DiscordMessageReceiptStore(PeldedexPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// Claims a message for execution or reports the state of an earlier claim. The identity is
    /// checked before the gate is taken, so invalid input never reads or writes the file.
    /// </summary>
    public async Task<(DiscordMessageBeginResult Result, DiscordMessageReceipt Receipt)> TryBeginAsync(
        string messageId,
        string channelId,
        string commandDigest,
        Guid ownerInstanceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        ValidateIdentity(messageId, channelId, commandDigest, ownerInstanceId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            // At most one match can exist, because ReadCoreAsync rejects duplicate message IDs.
            var existing = document.Receipts.SingleOrDefault(row => row.MessageId == messageId);
            if (existing is not null)
            {
                // A repeated message ID must arrive with the same channel and exactly the same
                // command digest string; the comparison is ordinal, so a digest differing only in
                // letter case counts as different data.
                if (existing.ChannelDigest != CreateChannelDigest(channelId)
                    || existing.CommandDigest != commandDigest)
                {
                    throw new InvalidDataException(
                        "A Discord message ID was reused with different command data.");
                }

                if (existing.Status == DiscordMessageReceiptStatus.Responded)
                    return (DiscordMessageBeginResult.AlreadyResponded, existing);
                if (existing.Status == DiscordMessageReceiptStatus.Responding)
                    return (DiscordMessageBeginResult.ResumeReply, existing);

                // An Executing receipt owned by the calling instance is still running; one owned
                // by another instance is reported as ResumeReply instead.
                return existing.OwnerInstanceId == ownerInstanceId
                    ? (DiscordMessageBeginResult.InProgress, existing)
                    : (DiscordMessageBeginResult.ResumeReply, existing);
            }

            // Pruning happens only when a new receipt is written. Rows last updated more than
            // seven days ago are dropped whatever their status, and the rest are sorted oldest
            // first so the eviction below picks the oldest finished row.
            var retained = document.Receipts
                .Where(row => nowUtc.ToUniversalTime() - row.UpdatedAtUtc <= TimeSpan.FromDays(7))
                .OrderBy(row => row.UpdatedAtUtc)
                .ToList();
            // The >= leaves room for the receipt added below. For example, with 500 retained rows
            // one Responded row is removed, and the addition brings the count back to 500, which
            // ReadCoreAsync still accepts.
            while (retained.Count >= MaximumEntries)
            {
                var removable = retained.FindIndex(row =>
                    row.Status == DiscordMessageReceiptStatus.Responded);
                // If every remaining row is Executing or Responding, nothing can be evicted and
                // the call fails without writing anything.
                if (removable < 0)
                {
                    throw new InvalidOperationException(
                        "Discord message receipts are full of unfinished work.");
                }

                retained.RemoveAt(removable);
            }

            // Only a digest of the channel ID is stored; the raw channel ID is never written to
            // the ledger.
            var receipt = new DiscordMessageReceipt
            {
                MessageId = messageId,
                ChannelDigest = CreateChannelDigest(channelId),
                CommandDigest = commandDigest,
                OwnerInstanceId = ownerInstanceId,
                Status = DiscordMessageReceiptStatus.Executing,
                UpdatedAtUtc = nowUtc.ToUniversalTime()
            };
            retained.Add(receipt);
            await WriteAsync(document with { Receipts = retained },
                cancellationToken).ConfigureAwait(false);
            return (DiscordMessageBeginResult.Execute, receipt);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stores the reply before it is sent, so a restart can resend the same content and nonce. If
    /// the receipt is already Responding or Responded, the stored reply is returned unchanged, and
    /// the new content and owner are ignored.
    /// </summary>
    public async Task<DiscordMessageReceipt> PrepareReplyAsync(
        string messageId,
        string responseContent,
        string responseNonce,
        Guid ownerInstanceId,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Content must be 1 to 2000 characters and not all whitespace. The nonce may have at most
        // 25 characters, each an ASCII letter, a digit, '-' or '_'. These match the limits IsValid
        // enforces when the ledger is read back.
        if (string.IsNullOrWhiteSpace(responseContent)
            || responseContent.Length > 2000
            || string.IsNullOrWhiteSpace(responseNonce)
            || responseNonce.Length > 25
            || responseNonce.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            throw new ArgumentException("The Discord reply receipt is invalid.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            var receipts = document.Receipts.ToArray();
            var index = Array.FindIndex(receipts, row => row.MessageId == messageId);
            if (index < 0)
                throw new KeyNotFoundException(
                    "The Discord message was not recorded before reply preparation.");

            var current = receipts[index];
            if (current.Status == DiscordMessageReceiptStatus.Responded)
                return current;
            if (current.Status == DiscordMessageReceiptStatus.Responding)
                return current;

            // Moving from Executing to Responding also hands ownership to the calling instance.
            receipts[index] = current with
            {
                OwnerInstanceId = ownerInstanceId,
                Status = DiscordMessageReceiptStatus.Responding,
                ResponseContent = responseContent,
                ResponseNonce = responseNonce,
                UpdatedAtUtc = nowUtc.ToUniversalTime()
            };
            await WriteAsync(document with { Receipts = receipts }, cancellationToken)
                .ConfigureAwait(false);
            return receipts[index];
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Final step after the reply is delivered. Calling it again for a Responded receipt does
    /// nothing. An Executing receipt is refused because no reply was prepared. The stored reply
    /// fields are kept.
    /// </summary>
    public async Task MarkRespondedAsync(string messageId, DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            var receipts = document.Receipts.ToArray();
            var index = Array.FindIndex(receipts, row => row.MessageId == messageId);
            if (index < 0)
                throw new KeyNotFoundException("The Discord message receipt is missing.");
            if (receipts[index].Status == DiscordMessageReceiptStatus.Responded)
                return;
            if (receipts[index].Status != DiscordMessageReceiptStatus.Responding)
                throw new InvalidOperationException(
                    "A Discord reply cannot be acknowledged before it is prepared.");

            receipts[index] = receipts[index] with
            {
                Status = DiscordMessageReceiptStatus.Responded,
                UpdatedAtUtc = nowUtc.ToUniversalTime()
            };
            await WriteAsync(document with { Receipts = receipts }, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns Executing and Responding receipts ordered by last update, oldest first. Rows past
    /// the seven-day window still appear until a later TryBeginAsync prunes them.
    /// </summary>
    public async Task<IReadOnlyList<DiscordMessageReceipt>> GetPendingAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            return document.Receipts
                .Where(receipt => receipt.Status != DiscordMessageReceiptStatus.Responded)
                .OrderBy(receipt => receipt.UpdatedAtUtc)
                .ToArray();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A missing file yields a fresh document, which must pass the same checks. Any invalid ledger
    /// throws, and nothing is repaired or dropped. That covers a wrong schema version, a null list,
    /// more than 500 rows, an invalid row, or a duplicate message ID compared ordinally.
    /// </summary>
    private async Task<DiscordMessageReceiptDocument> ReadCoreAsync(
        CancellationToken cancellationToken)
    {
        var document = await _json.ReadAsync<DiscordMessageReceiptDocument>(
            _paths.DiscordMessageReceiptPath, cancellationToken).ConfigureAwait(false)
            ?? new DiscordMessageReceiptDocument();
        if (document.SchemaVersion != 1
            || document.Receipts is null
            || document.Receipts.Count > MaximumEntries
            || document.Receipts.Any(row => !IsValid(row))
            || document.Receipts.Select(row => row.MessageId)
                .Distinct(StringComparer.Ordinal).Count() != document.Receipts.Count)
        {
            throw new InvalidDataException(
                "The Discord message receipt ledger is invalid or unsupported.");
        }

        return document;
    }

    private Task WriteAsync(DiscordMessageReceiptDocument document,
        CancellationToken cancellationToken) =>
        _json.WriteAsync(_paths.DiscordMessageReceiptPath, document, cancellationToken);

    /// <summary>
    /// Message and channel IDs must be 16 to 24 ASCII digits, the command digest exactly 64 hex
    /// characters in either case, and the owner a non-empty GUID.
    /// </summary>
    private static void ValidateIdentity(string messageId, string channelId,
        string commandDigest, Guid ownerInstanceId)
    {
        if (!IsSnowflake(messageId)
            || !IsSnowflake(channelId)
            || commandDigest.Length != 64
            || commandDigest.Any(value => !char.IsAsciiHexDigit(value))
            || ownerInstanceId == Guid.Empty)
        {
            throw new ArgumentException("The Discord message receipt identity is invalid.");
        }
    }

    public static string CreateChannelDigest(string channelId)
    {
        if (!IsSnowflake(channelId))
            throw new ArgumentException("The Discord channel identity is invalid.",
                nameof(channelId));
        // SHA-256 yields 32 bytes, which Convert.ToHexString renders as 64 uppercase hex
        // characters, the shape IsHexDigest expects.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(channelId)));
    }

    /// <summary>
    /// Row check applied on every read. Executing rows must carry no reply, while Responding and
    /// Responded rows need the same content and nonce limits PrepareReplyAsync enforces. The
    /// timestamp must be set and have a zero offset, which is why each write stores
    /// nowUtc.ToUniversalTime().
    /// </summary>
    private static bool IsValid(DiscordMessageReceipt row) =>
        row is not null
        && IsSnowflake(row.MessageId)
        && IsHexDigest(row.ChannelDigest)
        && IsHexDigest(row.CommandDigest)
        && row.OwnerInstanceId != Guid.Empty
        && Enum.IsDefined(row.Status)
        && row.UpdatedAtUtc != default
        && row.UpdatedAtUtc.Offset == TimeSpan.Zero
        && (row.Status == DiscordMessageReceiptStatus.Executing
            ? row.ResponseContent is null && row.ResponseNonce is null
            : !string.IsNullOrWhiteSpace(row.ResponseContent)
                && row.ResponseContent.Length <= 2000
                && !string.IsNullOrWhiteSpace(row.ResponseNonce)
                && row.ResponseNonce.Length <= 25
                && row.ResponseNonce.All(character =>
                    char.IsAsciiLetterOrDigit(character) || character is '-' or '_'));

    private static bool IsHexDigest(string value) =>
        value.Length == 64 && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// For example, an 18-digit ID passes, while a 15-digit one or one containing a letter fails.
    /// </summary>
    private static bool IsSnowflake(string value) =>
        value.Length is >= 16 and <= 24 && value.All(char.IsAsciiDigit);
}
