/*
 * Bundles a schema version, an input hash string and read-only ledger rows into one immutable
 * value.
 */
using System.Collections.Generic;

namespace Peldedex.GameAdapterSdk;

/// <summary>
/// Record equality compares Rows by list reference, not by element contents.
/// </summary>
internal sealed record LedgerInput(
    int SchemaVersion,
    string InputSha256,
    IReadOnlyList<LedgerInputRow> Rows);
