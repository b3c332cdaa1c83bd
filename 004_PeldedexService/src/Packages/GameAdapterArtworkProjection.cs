/*
 * Produces Base64 PNG artwork for game packages and limits how much artwork a single reply
 * carries. Artwork comes from one of two sources. The first is a verified package archive, which
 * is rechecked against its manifest and digests before the icon is decoded. The second is an image
 * embedded in this assembly and selected by package ID. Both sources cap image size at
 * MaximumImageBytes. SelectReply then packs the per-package strings in request order under a total
 * character budget.
 */
using System.IO.Compression;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

/// <summary>
/// Preserves Service-owned artwork provenance without wire DTO source coupling.
/// </summary>
internal static class GameAdapterArtworkProjection
{
    /// <summary>
    /// 32 × 1024 = 32,768 bytes; encoded as Base64, such an image is at most 43,692 characters.
    /// </summary>
    internal const int MaximumImageBytes = 32 * 1024;
    internal const int MaximumArtworkReplyBase64Characters = 699_072;

    /// <summary>
    /// Walks the package IDs in request order. An ID that is missing from the dictionary or mapped
    /// to null still yields an item with null artwork, which costs nothing while budget remains.
    /// </summary>
    internal static GamePackageArtworkResult SelectReply(
        IReadOnlyList<string> packageIds,
        IReadOnlyDictionary<string, string?> artworkByPackageId)
    {
        ArgumentNullException.ThrowIfNull(packageIds);
        ArgumentNullException.ThrowIfNull(artworkByPackageId);
        var items = new List<GamePackageArtworkItem>();
        int remainingBudget = MaximumArtworkReplyBase64Characters;
        foreach (string packageId in packageIds)
        {
            string? imageBase64 = artworkByPackageId.TryGetValue(
                packageId, out string? candidate) ? candidate : null;
            int candidateLength = imageBase64?.Length ?? 0;
            // For example, with the full 699,072 characters budgeted, a first image of 700,000
            // characters is added and leaves -928. The next item then stops the loop even if it
            // has no artwork, because 0 > -928.
            if (items.Count > 0 && candidateLength > remainingBudget)
            {
                // A first large item is retained alone; all subsequent ones are
                // omitted and remain eligible for a narrow bounded follow-up
                // request with fewer packages.
                break;
            }
            remainingBudget -= candidateLength;
            items.Add(new GamePackageArtworkItem(packageId, imageBase64));
        }
        return new GamePackageArtworkResult(items);
    }

    internal static string? FromInstalledProfile(
        ServerProfile profile,
        string? exactPackageArtwork)
    {
        // Rejects a null profile; the result is the given artwork string unchanged.
        ArgumentNullException.ThrowIfNull(profile);
        return exactPackageArtwork;
    }

    internal static string? FromVerifiedArchive(
        byte[] archive,
        VerifiedGameAdapterPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(package);
        // A package that is not both compatible and an exact replay yields no artwork rather than
        // an error.
        if (!package.IsCompatible || !package.IsExactReplay)
        {
            return null;
        }
        if (package.Manifest.Presentation.IconPath is null)
        {
            // A manifest without an icon falls back to the embedded image for the package ID.
            return FromTrustedApplicationResource(package.Manifest.PackageId);
        }
        // Only the one fixed icon path is accepted; any other declared path throws instead of
        // being read.
        if (package.Manifest.Presentation.IconPath != "assets/icon.png")
        {
            throw new InvalidDataException("The verified package artwork path is invalid.");
        }
        // Single throws if the manifest lists that path zero times or more than once.
        var entry = package.Manifest.Files.Single(file => file.Path == "assets/icon.png");
        // An oversized icon gives null rather than an error.
        if (entry.Length > MaximumImageBytes)
        {
            return null;
        }
        // The whole archive is hashed again and compared, as lowercase hex, with the verified
        // digest, so bytes altered since verification throw before the zip is opened.
        if (entry.Length < 1
            || entry.MediaType != "image/png"
            || Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(archive))
                != package.ArchiveSha256)
        {
            throw new InvalidDataException("The verified package artwork identity changed.");
        }
        using var stream = new MemoryStream(archive, writable: false);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
        var artwork = zip.GetEntry("assets/icon.png")
            ?? throw new InvalidDataException("The verified package artwork is absent.");
        // The entry's uncompressed length must equal the manifest length, which has already been
        // held to at most 32,768 bytes, and that keeps the buffer small.
        if (artwork.Length != entry.Length)
        {
            throw new InvalidDataException("The verified package artwork length changed.");
        }
        byte[] bytes = new byte[checked((int)artwork.Length)];
        using var source = artwork.Open();
        // ReadExactly throws if the stream ends before the buffer is filled.
        source.ReadExactly(bytes);
        // The decompressed bytes must hash to the manifest's per-file digest before they are
        // encoded.
        if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes))
            != entry.Sha256)
        {
            throw new InvalidDataException("The verified package artwork digest changed.");
        }
        return Convert.ToBase64String(bytes);
    }

    internal static string? FromTrustedApplicationResource(string verifiedPackageId)
    {
        // Local identifier syntax only selects a reviewed embedded resource.
        if (string.IsNullOrEmpty(verifiedPackageId) || verifiedPackageId.Length > 64
            || verifiedPackageId.Any(c => c is not
                (>= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
        {
            return null;
        }
        // The ID rules above keep dots out of the name, so an ID such as abc-1 can only form a
        // name shaped like Peldedex.Artwork.abc-1.assets.icon.png.
        using var stream = typeof(GameAdapterArtworkProjection).Assembly.GetManifestResourceStream(
            "Peldedex.Artwork." + verifiedPackageId + ".assets.icon.png");
        // A missing resource, an empty one or one over 32,768 bytes gives null.
        if (stream is null
            || stream.Length is < 1 or > MaximumImageBytes)
        {
            return null;
        }
        byte[] bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return Convert.ToBase64String(bytes);
    }
}
