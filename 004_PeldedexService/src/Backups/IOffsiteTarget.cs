/*
 * One offsite storage location of a given kind. It lists, uploads, downloads and deletes backup
 * objects by profile id. It uploads a backup's settings from a local path and downloads them into
 * a stream. It also lists server ids.
 */
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Service.Backups;

internal interface IOffsiteTarget
{
	OffsiteTargetKind Kind { get; }
	Task<IReadOnlyList<OffsiteObject>> ListAsync(Guid profileId, CancellationToken cancellationToken);
	Task<OffsiteObject> UploadAsync(OffsiteUploadRequest request, CancellationToken cancellationToken);
	Task DownloadAsync(OffsiteObject item, Stream destination, CancellationToken cancellationToken);
	Task DeleteAsync(OffsiteObject item, CancellationToken cancellationToken);
	Task UploadSettingsAsync(Guid profileId, string backupId, string path, CancellationToken cancellationToken);
	Task DownloadSettingsAsync(OffsiteObject item, Stream destination, CancellationToken cancellationToken);
	Task<IReadOnlyList<Guid>> ListServerIdsAsync(CancellationToken cancellationToken);
}
