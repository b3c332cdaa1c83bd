/*
 * Records for a settings rename transaction: a marker holds the original and intended world name,
 * description and profile hash strings and firewall flags, and a snapshot holds the intended JSON
 * objects and server profile. Both are keyed by transaction and profile IDs, which the handle also
 * pairs, and file deletion goes straight to the local file system.
 */
namespace Peldedex.Service;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;

/// <summary>Durable marker for exactly one /río settings rename; no bot commit token.</summary>
internal sealed record WindRoseSettingsTransactionMarker
{
    /// <summary>
    /// New markers get this version by default, and a stored SchemaVersion read back replaces it.
    /// </summary>
    internal const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public Guid TransactionId { get; init; }

    public Guid ProfileId { get; init; }

    public WindRoseSettingsTransactionPhase Phase { get; init; }

    public required string WorldIslandId { get; init; }

    public required string OriginalWorldName { get; init; }

    public required string IntendedWorldName { get; init; }

    /// <summary>
    /// Descriptions and profiles are kept here only as hash strings; the intended content itself is
    /// carried by the recovery snapshot.
    /// </summary>
    public required string OriginalWorldDescriptionSha256 { get; init; }

    public required string IntendedWorldDescriptionSha256 { get; init; }

    public required string OriginalServerDescriptionSha256 { get; init; }

    public required string IntendedServerDescriptionSha256 { get; init; }

    public required string OriginalServerProfileSha256 { get; init; }

    public required string IntendedServerProfileSha256 { get; init; }

    public bool OriginalAllowPublicFirewallProfile { get; init; }

    public bool IntendedAllowPublicFirewallProfile { get; init; }

    /// <summary>
    /// Omitted from JSON when null, so a marker without a signed declaration has no such key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SignedDeclarationSha256 { get; init; }
}

/// <summary>Detached semantic JSON content owned only by the committed transaction.</summary>
internal sealed record WindRoseSettingsRecoverySnapshot
{
    internal const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public Guid TransactionId { get; init; }

    public Guid ProfileId { get; init; }

    public required JsonObject IntendedServerDescription { get; init; }

    public required JsonObject IntendedWorldDescription { get; init; }

    public required ServerProfile IntendedServerProfile { get; init; }

    /// <summary>
    /// Same null omission as on the marker.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SignedDeclarationSha256 { get; init; }
}

/// <summary>Opaque handle returned only after settings + launcher State + remote firewall commit.</summary>
internal sealed record WindRoseSettingsTransactionHandle(Guid TransactionId, Guid ProfileId);

internal sealed class SystemWindRoseSettingsTransactionFileOperations : IWindRoseSettingsTransactionFileOperations
{
    /// <summary>
    /// File.Delete throws nothing when the file is missing but its directory exists.
    /// </summary>
    public void DeleteFile(string path)
    {
        File.Delete(path);
    }
}
