using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;

namespace Peldedex.Service.Backups;

/// <summary>
/// The local half of offsite backup, everything it needs: which servers exist, their retained
/// backups, and the moves in and out of that retention area. The offsite queue will sit above
/// this surface, just as the backup retention policy does, so it grows the backups perform
/// (staging a download, accepting an upload) without reaching into retention.
/// </summary>
internal interface IOffsiteLocalBackups
{
    /// <summary>
    /// The servers offsite backup can work with. This hides retired profiles, because copying one
    /// up would mean restoring it first and the server's owner has turned that off on purpose.
    /// </summary>
    async Task<IReadOnlyList<OffsiteLocalServer>> ListLocalServersAsync(CancellationToken cancellationToken)
    {
        // The default builds the list from live profiles alone, so it never loads a catalogue and
        // never yields retired servers.
        IReadOnlyList<(Guid ProfileId, string DisplayName)> profiles = await ListProfilesAsync(cancellationToken).ConfigureAwait(false);

        // Every entry comes back unblocked and without a package name. An implementation that can
        // detect an unreadable catalogue or list retired servers has to override this method.
        return
        [
            .. profiles.Select(profile => new OffsiteLocalServer(
                ProfileId: profile.ProfileId,
                DisplayName: profile.DisplayName,
                PackageDisplayName: null,
                Blocked: false)),
        ];
    }

    /// <summary>
    /// The live profiles, which is all a settings snapshot needs to record about a server. This
    /// must not load that server's backup catalogue, because a damaged catalogue of an unrelated
    /// backup would otherwise stop the snapshot being taken and queued for the first upload.
    /// </summary>
    Task<IReadOnlyList<(Guid ProfileId, string DisplayName)>> ListProfilesAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The retained backups for one server, or <c>null</c> when that server has never taken one.
    /// These are the backups that still exist on this machine, which may be fewer than were ever
    /// uploaded when retention has deleted their local copies.
    /// </summary>
    Task<ServerBackupCatalogResult?> GetCatalogAsync(Guid profileId, CancellationToken cancellationToken);

    /// <summary>
    /// Where a retained backup lives on disk, for uploading it. This is a source read path, so it
    /// is only ever read from and, like the offsite catalogue, never validated as a destination.
    /// </summary>
    Task<string?> ResolveBackupPathAsync(Guid profileId, string backupId, CancellationToken cancellationToken);

    /// <summary>
    /// Restores a backup. This is the same restore a manager asks for, with the same safety checks
    /// and the same refusal to overwrite an unbacked file; each step is recorded by the restore itself.
    /// </summary>
    Task<RestoreServerBackupResult> RestoreAsync(RestoreServerBackupPayload payload, CancellationToken cancellationToken, IOperationSteps? steps = null);

    /// <summary>
    /// The captured settings file, when that backup has one. <c>null</c> when it does not, whether
    /// because the server never captured settings or because the backup predates that feature.
    /// </summary>
    string? SettingsPath(Guid profileId, string backupId);

    /// <summary>Overwrites a backup's captured settings from a downloaded copy.</summary>
    Task WriteSettingsAsync(Guid profileId, string backupId, byte[] snapshot, CancellationToken cancellationToken);
}
