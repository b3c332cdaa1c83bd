/*
 * Nested helpers of the server mod coordinator turn history records into display items, run
 * workshop map searches and import an uploaded server pack. An import first enters the profile's
 * gate and requires the profile to be idle. It then checks the archive's size, scans and hashes
 * it, and builds a pack record. Finally it merges the pack into the staged mod set, validates that
 * set and writes it as staged.
 */
using System.Globalization;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    private sealed partial class HistoryView
    {
        /// <summary>
        /// When false, history entries still marked in progress are reported as interrupted.
        /// </summary>
        public bool running;

        internal ServerModHistoryItem ToItem(ModChangeRecord entry)
        {
            // An InProgress outcome becomes Interrupted only while running is false; every other
            // outcome passes through unchanged.
            return new ServerModHistoryItem(
                entry.Id,
                entry.StartedAtUtc,
                entry.CompletedAtUtc,
                entry.RequestedBy,
                entry.IsRollback,
                entry.Changes.Select(ModSetRules.Describe).ToArray(),
                entry.Outcome == ModChangeOutcome.InProgress && !running ? ModChangeOutcome.Interrupted : entry.Outcome,
                entry.Detail,
                entry.RestorePointId);
        }
    }

    private sealed class WorkshopMapQuery
    {
        public ServerModCoordinator owner;
        public uint appId;
        public FindWorkshopMapsPayload payload;
        public IReadOnlyList<string> tags;
        public CancellationToken cancellationToken;

        internal Task<IReadOnlyList<ModDirectoryItem>> ListAsync()
        {
            // A tag in the payload replaces the configured tags with a one-element list.
            IReadOnlyList<string> filter = payload.Tag is null ? tags : [payload.Tag];
            return owner.ModDirectory.ListWorkshopTaggedAsync(appId, payload.Query, payload.Sort, filter, cancellationToken);
        }
    }

    private sealed class PackImport
    {
        public ServerModCoordinator owner;
        public ImportServerModPackPayload payload;
        public ModContext context;
        public CancellationToken cancellationToken;

        internal async Task<bool> RunAsync()
        {
            // ImportAsync runs inside the profile's gate; its exceptions propagate, so true is
            // returned only after a completed import.
            await owner.WithGateAsync(payload.ProfileId, ImportAsync, cancellationToken).ConfigureAwait(false);
            return true;
        }

        internal async Task ImportAsync()
        {
            var document = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
            // The idle check uses the freshly read set before any file work is done.
            owner.RequireIdle(payload.ProfileId, document);
            var archivePath = Path.GetFullPath(payload.ArchivePath);
            var archive = new FileInfo(archivePath);
            if (!archive.Exists)
            {
                throw new InvalidOperationException("Peldedex cannot find that file.");
            }
            // The limit is 2147483648 bytes, so an archive of exactly 2 GiB is still accepted.
            if (archive.Length > 2147483648L)
            {
                throw new InvalidOperationException("The server pack is larger than 2 GB.");
            }
            var scan = await owner.ScanPackAsync(context, archivePath, cancellationToken).ConfigureAwait(false);
            var sha512 = await ModContentStore.HashFileAsync(archivePath, cancellationToken).ConfigureAwait(false);
            var fileName = Path.GetFileName(string.IsNullOrWhiteSpace(payload.FileName) ? archivePath : payload.FileName);
            var baseName = Path.GetFileNameWithoutExtension(fileName);
            // The Id takes the first 16 characters of the hash, so the same bytes always yield the
            // same Id. Without a scanned name, the title falls back to a base name of 1 to 100
            // characters, else "Server pack".
            var pack = new ModPackRecord
            {
                Id = "upload-" + sha512.Substring(0, 16),
                Origin = scan.IsModrinthPack ? ModPackOrigin.ModrinthPack : ModPackOrigin.UploadedServerPack,
                Title = scan.Name ?? (baseName.Length is > 0 and <= 100 ? baseName : "Server pack"),
                VersionNumber = scan.VersionText ?? archive.LastWriteTimeUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                FileName = fileName.Length <= 200 ? fileName : null,
                ArchiveSha512 = sha512,
                ArchiveSize = archive.Length,
            };
            // Mods build on the pending staged set when there is one, otherwise on the active
            // mods.
            var (mods, packs) = await owner.BuildPackStageAsync(context, document.Staged ?? document.Mods, pack, scan, archivePath, cancellationToken).ConfigureAwait(false);
            ModSetRules.Validate(mods, context.Declaration.FileExtension);
            await WriteStagedAsync(context, document, mods, packs, cancellationToken).ConfigureAwait(false);
        }
    }
}
