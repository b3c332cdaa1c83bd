namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

/// <summary>Test-only, service-internal seam. The product supporter does not implement it itself until separately proven.</summary>
internal interface IPermanentGameRemovalCheckpoint
{
    /// <summary>
    /// Called after a path is staged, in PathsStaged, before the secret is cleared.
    /// </summary>
    Task PathStagedAsync(PermanentGameRemovalPath path, CancellationToken cancellationToken);
}
