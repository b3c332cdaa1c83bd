/*
 * Builds an offsite target of the requested kind from a configuration, asynchronously.
 */
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Service.Backups;

internal interface IOffsiteTargetFactory
{
	Task<IOffsiteTarget> CreateAsync(OffsiteTargetKind kind, OffsiteBackupConfiguration configuration, CancellationToken cancellationToken);
}
