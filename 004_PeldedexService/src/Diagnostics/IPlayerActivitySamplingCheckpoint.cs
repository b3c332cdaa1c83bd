/*
 * One async, cancellable checkpoint per profile id, named for the point before a mutation lease.
 */
namespace Peldedex.Service.Diagnostics;

internal interface IPlayerActivitySamplingCheckpoint
{
    Task BeforeMutationLeaseAsync(Guid profileId, CancellationToken cancellationToken);
}
