namespace Peldedex.Core.Packages;

/// <summary>
/// Payload of the signed game list: one presentation entry per catalog entry, in catalog order,
/// bound to that catalog by its sequence and unsigned-envelope hash.
/// </summary>
public sealed record GameGalleryIndexV1
{
    public required long CatalogSequence { get; init; }

    public required string CatalogUnsignedEnvelopeSha256 { get; init; }

    public required IReadOnlyList<GameGalleryIndexV1Entry> Entries { get; init; }
}

/// <summary>
/// Provider is "SteamCmd" or "HttpsZip"; SteamAppId is absent for an HTTPS ZIP game.
/// </summary>
public sealed record GameGalleryIndexV1Entry
{
    public required string PackageId { get; init; }

    public required string PackageVersion { get; init; }

    public required string DisplayName { get; init; }

    public required string Description { get; init; }

    public required string TileColor { get; init; }

    public required string Provider { get; init; }

    public uint? SteamAppId { get; init; }

    public long? EstimatedRequiredDiskBytes { get; init; }

    public string? StoreUrl { get; init; }

    public string? ArtworkPngBase64 { get; init; }
}
