/*
 * Defines two immutable ledger record shapes: an input row, and a fuller row that adds a title and
 * assurance.
 */
using System.Collections.Generic;

namespace Peldedex.GameAdapterSdk;

internal sealed record LedgerInputRow(string Id, string Status, string Reason, IReadOnlyList<string> Evidence, bool OperatorReviewed);
internal sealed record LedgerRow(string Id, string Title, string Status, string Reason, IReadOnlyList<string> Evidence, bool OperatorReviewed, string Assurance);
