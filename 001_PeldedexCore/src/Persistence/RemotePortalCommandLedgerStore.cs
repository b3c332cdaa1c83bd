/*
 * Keeps a bounded JSON ledger of remote commands keyed by command ID, so a repeated ID returns its
 * recorded entry instead of being run again. The caller records a command with TryBeginAsync
 * before dispatching it, stores the outcome with CompleteAsync, and clears the pending-result flag
 * with AcknowledgePendingResultsAsync once that result has been delivered.
 * ReconcileInterruptedAsync turns entries left Executing into Failed. Each public method holds one
 * semaphore for its whole read-modify-write of the file, so within one instance no two updates
 * interleave.
 */
using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Persistence;

/// <summary>
/// Durable serialization and idempotency ledger for Manager->Service commands.
/// Every operation uses the same gate to serialize lookup, dispatch
/// and completion, so a command can never execute twice after a dropped response.
/// </summary>
public sealed class RemotePortalCommandLedgerStore(PeldedexPaths paths)
{
    private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// One slot, held from the read to the write of each operation, so two calls cannot both read
    /// the same document and then overwrite each other's changes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// ReadCoreAsync rejects a file holding more than this many entries, and TryBeginAsync evicts
    /// old entries to stay within it.
    /// </summary>
    public const int MaximumEntries = 500;

    /// <summary>
    /// IsNew is true with a fresh Executing entry that the caller should then dispatch, or false
    /// with the stored entry when the ID is already in the ledger.
    /// </summary>
    public async Task<(bool IsNew, RemotePortalCommandLedgerEntry Entry)> TryBeginAsync(
        string commandId,
        string action,
        string payloadDigest,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is taken, so a malformed identity fails without reading
        // or writing the file.
        ValidateIdentity(commandId, action, payloadDigest);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            var existing = document.Commands.FirstOrDefault(row => string.Equals(
                row.CommandId,
                commandId,
                StringComparison.Ordinal));
            // A repeated ID must carry the same action and digest; a mismatch throws instead of
            // returning the earlier result.
            if (existing is not null)
            {
                if (!string.Equals(existing.Action, action, StringComparison.Ordinal) ||
                    !string.Equals(existing.PayloadDigest, payloadDigest, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "A repeated remote command ID has different action or payload data.");
                }
                return (false, existing);
            }

            // The entry is written as Executing before the method returns, so if the process stops
            // before CompleteAsync, ReconcileInterruptedAsync still finds it; ResultPending stays
            // false because there is no result yet.
            var entry = new RemotePortalCommandLedgerEntry
            {
                CommandId = commandId,
                Action = action,
                PayloadDigest = payloadDigest,
                Status = RemotePortalCommandExecutionStatus.Executing,
                Message = "Remote command execution was recorded before dispatch.",
                RecordedAtUtc = nowUtc.ToUniversalTime(),
                UpdatedAtUtc = nowUtc.ToUniversalTime(),
                ResultPending = false
            };
            var commands = document.Commands.ToList();
            // Only entries that are neither Executing nor awaiting acknowledgement may go, oldest
            // UpdatedAtUtc first, enough to free one slot: with 500 entries, Take(1) drops the
            // single oldest removable row.
            if (commands.Count >= MaximumEntries)
            {
                HashSet<string> removable = commands
                    .Where(row => row.Status is not RemotePortalCommandExecutionStatus.Executing &&
                        !row.ResultPending)
                    .OrderBy(row => row.UpdatedAtUtc)
                    .Take(commands.Count - MaximumEntries + 1)
                    .Select(row => row.CommandId)
                    .ToHashSet(StringComparer.Ordinal);
                // Removes every row whose ID was selected.
                commands.RemoveAll(row => removable.Contains(row.CommandId));
            }
            var updated = commands.Append(entry).ToArray();
            // When too few rows were removable, the list is still at the cap and the append
            // overflows it; the throw comes before any write, so nothing is recorded.
            if (updated.Length > MaximumEntries)
            {
                throw new InvalidOperationException(
                    "The remote command ledger is full of unacknowledged state; no command was executed.");
            }
            await _json.WriteAsync(paths.RemotePortalCommandLedgerPath, document with { Commands = updated }, cancellationToken)
                .ConfigureAwait(false);
            return (true, entry);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sets ResultPending, so the result stays in the ledger until acknowledged and cannot be
    /// evicted by TryBeginAsync.
    /// </summary>
    public async Task<RemotePortalCommandLedgerEntry> CompleteAsync(
        string commandId,
        RemotePortalCommandExecutionStatus status,
        string message,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        // Executing is refused because it would leave the entry looking as if it were still
        // running.
        if (status is RemotePortalCommandExecutionStatus.Executing)
            throw new ArgumentException(
                "A completed ledger result must be Completed or Failed.",
                nameof(status));
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            var commands = document.Commands.ToList();
            var index = commands.FindIndex(row => string.Equals(
                row.CommandId,
                commandId,
                StringComparison.Ordinal));
            // Completion requires an earlier TryBeginAsync for the same ID.
            if (index < 0)
                throw new KeyNotFoundException(
                    "The remote command was not durably recorded before completion.");
            var boundedMessage = BoundMessage(message);
            var updated = commands.ToArray();
            updated[index] = updated[index] with
            {
                Status = status,
                Message = boundedMessage,
                UpdatedAtUtc = nowUtc.ToUniversalTime(),
                ResultPending = true
            };
            await _json.WriteAsync(paths.RemotePortalCommandLedgerPath, document with { Commands = updated }, cancellationToken)
                .ConfigureAwait(false);
            return updated[index];
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<RemotePortalCommandLedgerDocument> GetAsync(
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Clears ResultPending only on listed rows that still have it; unknown IDs are ignored. An
    /// empty list returns without taking the gate or writing, but any other list rewrites the file
    /// even when nothing matched.
    /// </summary>
    public async Task AcknowledgePendingResultsAsync(
        IReadOnlyCollection<string> acknowledgedCommandIds,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(acknowledgedCommandIds);
        if (acknowledgedCommandIds.Count == 0) return;
        var acknowledged = acknowledgedCommandIds.ToHashSet(StringComparer.Ordinal);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            var updated = document.Commands.Select(row =>
                row.ResultPending && acknowledged.Contains(row.CommandId)
                    ? row with { ResultPending = false }
                    : row).ToArray();
            await _json.WriteAsync(paths.RemotePortalCommandLedgerPath, document with { Commands = updated }, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Every entry still Executing is marked Failed with its result pending; returns how many
    /// changed.
    /// </summary>
    public async Task<int> ReconcileInterruptedAsync(
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await ReadCoreAsync(cancellationToken).ConfigureAwait(false);
            var reconciled = 0;
            var updated = document.Commands.Select(row =>
            {
                if (row.Status != RemotePortalCommandExecutionStatus.Executing) return row;
                // The counter is updated inside the Select lambda, and ToArray forces that
                // evaluation before the check below.
                reconciled++;
                return row with
                {
                    Status = RemotePortalCommandExecutionStatus.Failed,
                    Message = "The service stopped while this command was executing; " +
                        "it may have taken effect. Review local state before issuing another command.",
                    UpdatedAtUtc = nowUtc.ToUniversalTime(),
                    ResultPending = true
                };
            }).ToArray();
            // The file is rewritten only when at least one entry changed.
            if (reconciled > 0)
                await _json.WriteAsync(paths.RemotePortalCommandLedgerPath, document with { Commands = updated }, cancellationToken)
                    .ConfigureAwait(false);
            return reconciled;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// When the read yields null, a default document is used; a schema version other than 1 or more
    /// than MaximumEntries rows throws.
    /// </summary>
    private async Task<RemotePortalCommandLedgerDocument> ReadCoreAsync(
        CancellationToken cancellationToken)
    {
        var document = await _json.ReadAsync<RemotePortalCommandLedgerDocument>(
                paths.RemotePortalCommandLedgerPath,
                cancellationToken)
            .ConfigureAwait(false)
            ?? new RemotePortalCommandLedgerDocument();
        if (document.SchemaVersion != 1 || document.Commands.Count > MaximumEntries)
            throw new InvalidDataException("The remote command ledger is invalid or unsupported.");
        return document;
    }

    /// <summary>
    /// The ID must be 1 to 128 ASCII hex characters, the action 1 to 64 ASCII letters, digits or
    /// underscores, and the digest exactly 64 hex characters; an action of "run-now" fails because
    /// of the hyphen.
    /// </summary>
    private static void ValidateIdentity(string commandId, string action, string payloadDigest)
    {
        if (string.IsNullOrWhiteSpace(commandId) || commandId.Length > 128 ||
            commandId.Any(value => !char.IsAsciiHexDigit(value)) ||
            string.IsNullOrWhiteSpace(action) || action.Length > 64 ||
            action.Any(value => !char.IsAsciiLetterOrDigit(value) && value != '_') ||
            payloadDigest.Length != 64 || payloadDigest.Any(value => !char.IsAsciiHexDigit(value)))
            throw new ArgumentException("The remote command identity is invalid.");
    }

    /// <summary>
    /// A blank message becomes the default text; otherwise it is trimmed, stripped of control
    /// characters and cut to its first 1000 characters, so a 1500-character message keeps only
    /// 1000.
    /// </summary>
    private static string BoundMessage(string message)
    {
        var value = string.IsNullOrWhiteSpace(message) ? "Remote command completed." : message.Trim();
        value = new string(value.Where(character => !char.IsControl(character) || character == ' ').ToArray());
        return value.Length <= 1000 ? value : value[..1000];
    }
}
