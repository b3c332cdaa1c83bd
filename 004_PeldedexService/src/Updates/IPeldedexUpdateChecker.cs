namespace Peldedex.Service.Updates;

using Peldedex.Core.Updates;
using System.Diagnostics.CodeAnalysis;

/// <summary>Network-facing coarse metadata seam. Adds no filesystem, power, process, IPC or GUI authority.</summary>
internal interface IPeldedexUpdateChecker
{
    Task<PeldedexUpdateCheckResult> CheckAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Preparation takes the apply token the caller expects, which ties it to one earlier check
    /// result.
    /// </summary>
    Task<PeldedexUpdatePreparationResult> PrepareAsync(string expectedApplyToken, CancellationToken cancellationToken);
}
