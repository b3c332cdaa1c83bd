/*
 * Root record of the activity ledger, whose schema version comes from
 * SchemaVersions.PeldedexActivity and whose activity list starts empty.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Activity;

internal sealed record PeldedexActivityLedger
{
    public int SchemaVersion { get; init; } = SchemaVersions.PeldedexActivity;
    public IReadOnlyList<PeldedexActivityItem> Activities { get; init; } = [];
}
