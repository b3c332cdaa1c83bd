namespace Peldedex.Core.Activity;

/// <summary>
/// The activities of a report, with the instant the report was generated.
/// </summary>
public sealed record PeldedexActivityReportResult(
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<PeldedexActivityItem> Activities);
