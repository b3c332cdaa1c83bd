/*
 * Pairs a generation time with a read-only list of activity items.
 */
namespace Peldedex.Core.Activity;

public sealed record PeldedexActivityReportResult(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<PeldedexActivityItem> Activities);
