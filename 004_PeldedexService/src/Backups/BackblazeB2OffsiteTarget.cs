/*
 * Adapts a Backblaze B2 client to the offsite target interface, keeping each profile's encrypted
 * backup copies and their settings files under a per-profile name prefix. Listing reads every name
 * under that prefix and turns each into an offsite object through the metadata helpers. It keeps
 * only encrypted copies and marks which ones have a settings file beside them. Uploads are checked
 * against the envelope's length and SHA-256 afterwards, and deleting a copy also removes every
 * version of its settings file, found by a fresh listing.
 */
using System.Security.Cryptography;
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Service.Backups;

internal sealed class BackblazeB2OffsiteTarget(BackblazeB2Client client) : IOffsiteTarget
{
    public OffsiteTargetKind Kind => OffsiteTargetKind.BackblazeB2;

    public async Task<IReadOnlyList<OffsiteObject>> ListAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var files = await client.ListFileNamesAsync(OffsiteObjectMetadata.Prefix(profileId), cancellationToken)
            .ConfigureAwait(false);
        // The set holds every listed name, settings files included, so HasSettings can be answered
        // by an ordinal lookup instead of a second listing.
        var names = files.Select(static file => file.FileName).ToHashSet(StringComparer.Ordinal);
        // TryRead yields null for names or metadata it cannot read; OfType drops those nulls
        // before the encrypted filter.
        return files.Select(file => OffsiteObjectMetadata.TryRead(
                Kind, profileId, file.FileName, file.FileInfo, file.ContentLength, file.FileId))
            .OfType<OffsiteObject>()
            .Where(static item => item.Encrypted)
            .Select(item => item with { HasSettings = names.Contains(OffsiteObjectMetadata.SettingsName(profileId, item.BackupId, true)) })
            .ToArray();
    }

    public async Task<OffsiteObject> UploadAsync(OffsiteUploadRequest request, CancellationToken cancellationToken)
    {
        // Copy and settings names are always built with the encrypted flag set, so an unencrypted
        // request is refused before anything is sent.
        if (!request.Encrypted)
        {
            throw new InvalidOperationException(
                "Backblaze B2 copies are always encrypted.");
        }

        var name = OffsiteObjectMetadata.ObjectName(request.ProfileId, request.BackupId, true);
        // The envelope's SHA-1 of the ciphertext goes with the upload, and the metadata built from
        // the request travels as the file's info.
        var file = await client.UploadFileAsync(
            name, request.StoredPath, request.Envelope.CipherSha1,
            OffsiteObjectMetadata.Create(request), cancellationToken).ConfigureAwait(false);
        // Either a length that differs from the envelope, a missing "peldedex-cipher-sha256"
        // entry, or a value that differs from the envelope's SHA-256 fails the upload.
        if (file.ContentLength != request.Envelope.CipherLength ||
            !file.FileInfo.TryGetValue("peldedex-cipher-sha256", out var checksum) ||
            checksum != request.Envelope.CipherSha256)
        {
            throw new OffsiteVerificationException(
                "Backblaze B2 did not record the copy's own checksum.");
        }
        // The result is read back from what B2 returned, not from the request, so a null here
        // means the stored metadata did not round-trip.
        return OffsiteObjectMetadata.TryRead(Kind, request.ProfileId, file.FileName, file.FileInfo, file.ContentLength, file.FileId) ??
               throw new InvalidDataException("Backblaze B2 did not keep the copy's metadata.");
    }

    public Task DownloadAsync(OffsiteObject item, Stream destination, CancellationToken cancellationToken) =>
        client.DownloadFileByNameAsync(item.ObjectName, destination, cancellationToken);

    public async Task DeleteAsync(OffsiteObject item, CancellationToken cancellationToken)
    {
        // B2 deletes by name plus file version, so an item without ObjectId throws before anything
        // is removed.
        await client.DeleteFileVersionAsync(
            item.ObjectName,
            item.ObjectId ?? throw new InvalidDataException("The B2 copy has no file version."),
            cancellationToken).ConfigureAwait(false);
        // HasSettings reflects the listing the item came from; without it no settings lookup is
        // made.
        if (!item.HasSettings)
        {
            return;
        }
        // The settings file goes with the copy; its versions are looked up fresh.
        var settingsName = OffsiteObjectMetadata.SettingsName(item.ProfileId, item.BackupId, true);
        var names = await client.ListFileNamesAsync(OffsiteObjectMetadata.Prefix(item.ProfileId), cancellationToken)
            .ConfigureAwait(false);
        // One name can hold several file versions, and each one matching the settings name exactly
        // is deleted in turn.
        foreach (var file in names.Where(file => file.FileName == settingsName))
        {
            await client.DeleteFileVersionAsync(file.FileName, file.FileId, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task UploadSettingsAsync(
        Guid profileId, string backupId, string path, CancellationToken cancellationToken)
    {
        // The whole file is read to hash it, while the upload itself reads from the path again.
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        var sha1 = Convert.ToHexStringLower(SHA1.HashData(bytes));
        var name = OffsiteObjectMetadata.SettingsName(profileId, backupId, true);
        var uploaded = await client.UploadFileAsync(
            name, path, sha1,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["peldedex-format"] = "settings",
            }, cancellationToken).ConfigureAwait(false);
        // Only the size is compared here; no checksum is recorded in the settings file's info to
        // check against.
        if (uploaded.ContentLength != bytes.Length)
        {
            throw new OffsiteVerificationException("Backblaze B2 did not keep the settings' size.");
        }
    }

    public async Task<IReadOnlyList<Guid>> ListServerIdsAsync(CancellationToken cancellationToken)
    {
        // Lists across every profile under the shared root prefix; ServerIds derives the distinct
        // ids from those names.
        var files = await client.ListFileNamesAsync("peldedex/", cancellationToken).ConfigureAwait(false);
        return OffsiteObjectMetadata.ServerIds(files.Select(static file => file.FileName));
    }

    /// <summary>
    /// The settings file is fetched by its derived name, whether or not HasSettings was set on the
    /// item.
    /// </summary>
    public Task DownloadSettingsAsync(
        OffsiteObject item, Stream destination, CancellationToken cancellationToken) =>
        client.DownloadFileByNameAsync(
            OffsiteObjectMetadata.SettingsName(item.ProfileId, item.BackupId, true), destination, cancellationToken);
}
