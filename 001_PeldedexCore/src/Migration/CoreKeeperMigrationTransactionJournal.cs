/*
 * A record of one staged world import transaction. It holds a schema version, a transaction id,
 * the current phase, and two flags for the worlds and servermaps content.
 */
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using Peldedex.Core.Diagnostics;

namespace Peldedex.Core.Migration;

/// <summary>Records the recovery phase of a staged world import.</summary>
internal sealed record CoreKeeperMigrationTransactionJournal
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to the current schema version when an initializer leaves it unset.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid TransactionId { get; init; }
    public CoreKeeperMigrationTransactionPhase Phase { get; init; }
    public bool WorldsHadOriginal { get; init; }
    public bool ServerMapsHadOriginal { get; init; }
}
