/*
 * Root record of the activity ledger, holding a schema version that defaults to 1 and an activity
 * list that defaults to empty.
 */
using System.Collections.Generic;
using System.Text.Json;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Activity;

/// <summary>Schema-versioned root of the activity ledger.</summary>
internal sealed record PeldedexActivityLedger
{
    public int SchemaVersion { get; init; } = 1;
    public IReadOnlyList<PeldedexActivityItem> Activities { get; init; } = [];
}
