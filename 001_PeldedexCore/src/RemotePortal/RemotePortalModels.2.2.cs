using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// JSON names are pinned explicitly, so renaming a C# property does not change the serialized field
/// names.
/// </summary>
public sealed record RemotePortalBackupSnapshot(
    [property: JsonPropertyName("BackupNumber")] int BackupNumber,
    [property: JsonPropertyName("Kind")] string Kind,
    [property: JsonPropertyName("CreatedAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("SizeMB")] double SizeMB,
    [property: JsonPropertyName("Valid")] bool Valid,
    [property: JsonPropertyName("RelativePath")] string RelativePath
);

/// <summary>
/// Progress and CompletedAt are nullable and serialize as null when unset; the other fields are
/// always written.
/// </summary>
public sealed record RemotePortalJobSnapshot(
    [property: JsonPropertyName("JobId")] string JobId,
    [property: JsonPropertyName("Type")] string Type,
    [property: JsonPropertyName("Title")] string Title,
    [property: JsonPropertyName("Status")] string Status,
    [property: JsonPropertyName("Phase")] string Phase,
    [property: JsonPropertyName("Message")] string Message,
    [property: JsonPropertyName("Progress")] int? Progress,
    [property: JsonPropertyName("ServerId")] string ServerId,
    [property: JsonPropertyName("CreatedAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("UpdatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("CompletedAt")] DateTimeOffset? CompletedAt
);

/// <summary>
/// Holds only ciphertext strings. Each Guid key maps to exactly one remote-start password
/// ciphertext.
/// </summary>
public sealed record RemotePortalEncryptedSecretDocument
{
    public int SchemaVersion { get; init; } = 1;

    public string? ApiKeyCiphertext { get; init; }

    /// <summary>
    /// An empty dictionary by default, so documents without this field deserialize to no entries
    /// rather than null.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> RemoteStartPasswordCiphertexts { get; init; } =
        new Dictionary<Guid, string>();
}
