/*
 * Produces base64 PNG icon artwork for a game adapter package. The image comes either from a
 * verified package archive or from a PNG embedded in this assembly under a name built from the
 * package ID. Archive artwork is returned only after the manifest entry, the archive digest, the
 * zip entry length and the file digest all agree. Images over 32768 bytes and absent resources
 * yield null rather than an error.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Peldedex.Service;

internal static class GameAdapterArtworkProjection
{
    internal const int MaximumImageBytes = 32768;
    internal const int MaximumGalleryBase64Characters = 349536;

    /// <summary>
    /// Schema-2 profiles return the artwork the caller already has. Schema-1 profiles are validated
    /// and use the embedded resource for their package ID. Any other schema throws.
    /// </summary>
    internal static string? FromInstalledProfile(
        Peldedex.Core.Configuration.ServerProfile profile,
        string? exactPackageArtwork)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.SchemaVersion == 2) return exactPackageArtwork;
        if (profile.SchemaVersion != 1)
            throw new InvalidDataException(
                "Installed artwork requires a supported profile schema.");
        Peldedex.Core.Configuration.ServerProfileValidator.ValidateAndThrow(profile);
        TrustedServerProfile.Validate(profile);
        return FromTrustedApplicationResource(profile.Package.PackageId);
    }

    internal static string? FromVerifiedArchive(
        byte[] archive,
        Peldedex.Core.Packages.VerifiedGameAdapterPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(archive);
        ArgumentNullException.ThrowIfNull(package);
        // Incompatible or non-exact-replay packages yield no artwork instead of an error.
        if (!package.IsCompatible || !package.IsExactReplay) return null;
        if (package.Manifest.Presentation.IconPath is null)
            return FromTrustedApplicationResource(package.Manifest.PackageId);
        if (package.Manifest.Presentation.IconPath != "assets/icon.png")
            throw new InvalidDataException("The verified package artwork path is invalid.");
        // Single throws InvalidOperationException if the manifest lists assets/icon.png zero times
        // or more than once.
        var file = package.Manifest.Files.Single(static file =>
            file.Path == "assets/icon.png");
        // An oversized icon is skipped with null before any hashing. A 32769-byte icon returns
        // null, while a 32768-byte one becomes 43692 base64 characters.
        if (file.Length > MaximumImageBytes) return null;
        // Digests are compared as lowercase hex strings, so manifest values must be lowercase to
        // match.
        if (file.Length < 1 || file.MediaType != "image/png" ||
            Convert.ToHexStringLower(SHA256.HashData(archive)) != package.ArchiveSha256)
            throw new InvalidDataException("The verified package artwork identity changed.");
        using var opened = new MemoryStream(archive, writable: false);
        using var zip = new ZipArchive(opened, ZipArchiveMode.Read);
        var entry = zip.GetEntry("assets/icon.png") ??
            throw new InvalidDataException("The verified package artwork is absent.");
        if (entry.Length != file.Length)
            throw new InvalidDataException("The verified package artwork length changed.");
        var bytes = new byte[checked((int)entry.Length)];
        using var stream = entry.Open();
        stream.ReadExactly(bytes);
        if (Convert.ToHexStringLower(SHA256.HashData(bytes)) != file.Sha256)
            throw new InvalidDataException("The verified package artwork digest changed.");
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// The ID must be 1 to 64 characters of a-z, 0-9 or hyphen, or the result is null. For example,
    /// my-game looks up Peldedex.Artwork.my-game.assets.icon.png.
    /// </summary>
    internal static string? FromTrustedApplicationResource(string verifiedPackageId)
    {
        if (string.IsNullOrEmpty(verifiedPackageId) || verifiedPackageId.Length > 64 ||
            verifiedPackageId.Any(static c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')))
            return null;
        var resourceName = "Peldedex.Artwork." + verifiedPackageId + ".assets.icon.png";
        using var stream = typeof(GameAdapterArtworkProjection).Assembly
            .GetManifestResourceStream(resourceName);
        if (stream is null || stream.Length is < 1 or > MaximumImageBytes) return null;
        var bytes = new byte[checked((int)stream.Length)];
        stream.ReadExactly(bytes);
        return Convert.ToBase64String(bytes);
    }
}
