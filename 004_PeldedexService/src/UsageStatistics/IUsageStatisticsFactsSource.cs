namespace Peldedex.Service.UsageStatistics;

using Peldedex.Core.UsageStatistics;
using System.Diagnostics.CodeAnalysis;

/// <summary>Server-side aggregate facts provider. Production v1 reads Peldedex's read-only public observations; metric creation, storage, and sending remain unavailable.</summary>
internal interface IUsageStatisticsFactsSource
{
    /// <summary>
    /// Returns one aggregate snapshot per call; nothing here stores or sends it.
    /// </summary>
    Task<UsageStatisticsFacts> ReadAsync(CancellationToken cancellationToken);
}
