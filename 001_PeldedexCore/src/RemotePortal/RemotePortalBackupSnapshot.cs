/*
 * Holds one backup entry for JSON exchange; each property's JSON name is fixed explicitly, so
 * renaming a parameter leaves the serialized names unchanged.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

public sealed record RemotePortalBackupSnapshot(
    [property: JsonPropertyName("BackupNumber")] int BackupNumber,
    [property: JsonPropertyName("Kind")] string Kind,
    [property: JsonPropertyName("CreatedAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("SizeMB")] double SizeMB,
    [property: JsonPropertyName("Valid")] bool Valid,
    [property: JsonPropertyName("RelativePath")] string RelativePath
);
