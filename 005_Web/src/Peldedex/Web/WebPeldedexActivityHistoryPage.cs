#nullable enable

using System;
using System.Collections.Generic;

namespace Peldedex.Web;

/// <summary>
/// İdari işlem geçmişinin disk-backed carousel penceresi.
/// </summary>
internal sealed record WebPeldedexActivityHistoryPage(
    bool Success,
    int PageIndex,
    int PageSize,
    int PageCount,
    int TotalCount,
    int RetentionDays,
    DateTimeOffset GeneratedAtUtc,
    IReadOnlyList<WebPeldedexActivity> Activities);
