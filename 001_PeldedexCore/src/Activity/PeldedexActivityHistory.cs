/*
 * Pages through a retained activity report. It optionally drops running items, orders the newest
 * update first with the activity id breaking ties, clamps the requested index into range, and
 * returns one 25-item page with its totals. Page and the result record both use PageCount, so they
 * agree on how many pages exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Activity;

/// <summary>The requested historical page. <c>RetentionDays</c> lets the screen state the boundary honestly.</summary>
public sealed record PeldedexActivityHistoryPageResult(
    DateTimeOffset GeneratedAtUtc,
    int PageIndex,
    int PageSize,
    int TotalCount,
    IReadOnlyList<PeldedexActivityItem> Activities)
{
    public int PageCount => PeldedexActivityHistory.PageCount(TotalCount, PageSize);
    /// <summary>
    /// Whole days of the store's retention window, truncated, which a caller may override through
    /// init.
    /// </summary>
    public int RetentionDays { get; init; } = (int)PeldedexActivityStore.Retention.TotalDays;
}

/// <summary>
/// Reads retained activity one page at a time.
/// </summary>
public static class PeldedexActivityHistory
{
    public const int PageSize = 25;
    public const int MaximumPageIndex = 9_999;

    /// <summary>
    /// Ceiling division with a floor of one page: 51 items at 25 per page give (51+24)/25 = 3, and
    /// a count of 0 or less gives 1.
    /// </summary>
    public static int PageCount(int totalCount, int pageSize = PageSize)
        => Math.Max(1, (Math.Max(0, totalCount) + pageSize - 1) / pageSize);

    public static PeldedexActivityHistoryPageResult Page(
        PeldedexActivityReportResult retained,
        int pageIndex,
        bool includeRunning = true)
    {
        ArgumentNullException.ThrowIfNull(retained);
        PeldedexActivityItem[] matching = retained.Activities
            .Where(activity => includeRunning || activity.Status != PeldedexActivityStatus.Running)
            .OrderByDescending(activity => activity.UpdatedAtUtc)
            .ThenBy(activity => activity.ActivityId)
            .ToArray();
        // With 30 matches there are 2 pages, so index 5 becomes 1 and -1 becomes 0; an empty list
        // still yields page 0 with no items.
        int safeIndex = Math.Clamp(pageIndex, 0, PageCount(matching.Length) - 1);
        return new PeldedexActivityHistoryPageResult(
            retained.GeneratedAtUtc,
            safeIndex,
            PageSize,
            matching.Length,
            matching.Skip(safeIndex * PageSize).Take(PageSize).ToArray());
    }
}
