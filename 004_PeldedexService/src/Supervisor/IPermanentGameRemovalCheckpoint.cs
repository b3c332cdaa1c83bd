namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

/// <summary>Test-only, service-internal seam. The product supporter does not implement it itself until separately proven.</summary>
[ExcludeFromCodeCoverage(Justification = "Test-only internal removal seam; v1 clearing and recovery reconciliation are covered.")]
internal interface IPermanentGameRemovalCheckpoint
{
    /// <summary>
    /// Called after a path is staged, in PathsStaged, before the secret is cleared.
    /// </summary>
    Task PathStagedAsync(PermanentGameRemovalPath path, CancellationToken cancellationToken);
}
