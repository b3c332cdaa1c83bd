/*
 * Stores encrypted backup copies and their settings files in S3-compatible storage through a
 * shared S3CompatibleClient. Listing reads every key under a profile's prefix and keeps only
 * backup objects that are not settings files. It sends a HEAD request for each one to read its
 * metadata, and flags whether a matching settings object appears in the same listing. Uploads of
 * backups and settings are both followed by a HEAD request that checks what the storage kept.
 * Deletes and settings downloads rebuild the settings key from profile and backup id with
 * OffsiteObjectMetadata.SettingsName.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Service.Backups;

internal sealed class S3OffsiteTarget:IOffsiteTarget
{
    /// <summary>
    /// Set once by the constructor and used by every operation; this class keeps no other state
    /// between calls.
    /// </summary>
    private S3CompatibleClient client;

    public S3OffsiteTarget(S3CompatibleClient client) => this.client=client;

    public OffsiteTargetKind Kind=>OffsiteTargetKind.S3;

    public async Task<IReadOnlyList<OffsiteObject>> ListAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        List<OffsiteObject> items=[];
        var objects=await client
            .ListAsync(OffsiteObjectMetadata.Prefix(profileId),cancellationToken)
            .ConfigureAwait(false);
        // Collects all listed keys into an ordinal set up front, so the settings check for each
        // backup is a set lookup rather than another listing.
        var keys=objects.Select(static entry=>entry.Key).ToHashSet(StringComparer.Ordinal);
        foreach(var (key,size) in objects)
        {
            // Settings files also end in ".kenc", so they need their own test: "x.settings.kenc"
            // passes the first check, matches the second and is skipped.
            if(!key.EndsWith(".kenc",StringComparison.Ordinal)||
                key.EndsWith(".settings.kenc",StringComparison.Ordinal))
                continue;
            // The listing returns only key and size, so one HEAD request per candidate is needed
            // to read its metadata.
            var info=await client.HeadAsync(key,cancellationToken).ConfigureAwait(false);
            var item=OffsiteObjectMetadata.TryRead(Kind,profileId,key,info.Metadata,size,key);
            // TryRead can return null; null results and copies not marked encrypted are both left
            // out of the list.
            if(item?.Encrypted is true)
                items.Add(item with{
                    HasSettings=keys.Contains(
                        OffsiteObjectMetadata.SettingsName(profileId,item.BackupId,true))});
        }
        return items;
    }

    public async Task<OffsiteObject> UploadAsync(
        OffsiteUploadRequest request,
        CancellationToken cancellationToken)
    {
        if(!request.Encrypted)
            throw new InvalidOperationException("S3 copies are always encrypted.");
        var key=OffsiteObjectMetadata.ObjectName(request.ProfileId,request.BackupId,true);
        var metadata=OffsiteObjectMetadata.Create(request);
        await client.UploadFileAsync(
            key,request.StoredPath,request.Envelope.CipherSha256,metadata,cancellationToken)
            .ConfigureAwait(false);
        // Re-reads the stored object and compares its size with the envelope's cipher length and
        // its stored digest with the envelope's SHA-256; a missing digest entry also throws.
        var info=await client.HeadAsync(key,cancellationToken).ConfigureAwait(false);
        if(info.Size!=request.Envelope.CipherLength||
            !info.Metadata.TryGetValue("peldedex-cipher-sha256",out var uploadedDigest)||
            uploadedDigest!=request.Envelope.CipherSha256)
            throw new OffsiteVerificationException("The S3 storage did not keep the copy's size or checksum.");
        // The returned object is built from what the storage reports rather than from the request,
        // and a null parse throws.
        return OffsiteObjectMetadata.TryRead(
            Kind,request.ProfileId,key,info.Metadata,info.Size,key)
            ?? throw new InvalidDataException("The S3 storage did not keep the copy's metadata.");
    }

    public Task DownloadAsync(
        OffsiteObject item,
        Stream destination,
        CancellationToken cancellationToken)=>
        client.DownloadAsync(item.ObjectName,destination,cancellationToken);

    public async Task DeleteAsync(
        OffsiteObject item,
        CancellationToken cancellationToken)
    {
        await client.DeleteAsync(item.ObjectName,cancellationToken).ConfigureAwait(false);
        // The backup object is deleted first, so if the settings delete then fails, the backup is
        // already gone; HasSettings comes from the listing.
        if(item.HasSettings)
            await client.DeleteAsync(
                OffsiteObjectMetadata.SettingsName(item.ProfileId,item.BackupId,true),
                cancellationToken).ConfigureAwait(false);
    }

    public async Task UploadSettingsAsync(
        Guid profileId,
        string backupId,
        string path,
        CancellationToken cancellationToken)
    {
        // The whole settings file is read into memory to hash it; the upload itself is still given
        // the path.
        var bytes=await File.ReadAllBytesAsync(path,cancellationToken).ConfigureAwait(false);
        var key=OffsiteObjectMetadata.SettingsName(profileId,backupId,true);
        // The lowercase hex SHA-256 of the file bytes is passed to the client as the upload
        // checksum.
        var sha256=Convert.ToHexStringLower(SHA256.HashData(bytes));
        var metadata=new Dictionary<string,string>(StringComparer.Ordinal)
        {
            ["peldedex-format"]="settings"
        };
        await client.UploadFileAsync(key,path,sha256,metadata,cancellationToken)
            .ConfigureAwait(false);
        var info=await client.HeadAsync(key,cancellationToken).ConfigureAwait(false);
        // For settings only the stored size is compared with the bytes read; no digest is read
        // back.
        if (info.Size!=bytes.Length) throw new OffsiteVerificationException("The S3 storage did not keep the settings' size.");
    }

    /// <summary>
    /// Lists every key under "peldedex/" across all profiles and leaves it to ServerIds to derive
    /// the ids.
    /// </summary>
    public async Task<IReadOnlyList<Guid>> ListServerIdsAsync(CancellationToken cancellationToken)=>
        OffsiteObjectMetadata.ServerIds((await client.ListAsync("peldedex/",cancellationToken).ConfigureAwait(false)).Select(entry=>entry.Key));

    public Task DownloadSettingsAsync(
        OffsiteObject item,
        Stream destination,
        CancellationToken cancellationToken)=>client.DownloadAsync(
        OffsiteObjectMetadata.SettingsName(item.ProfileId,item.BackupId,true),
        destination,
        cancellationToken);
}
