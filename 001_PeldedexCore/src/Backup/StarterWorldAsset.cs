using System.IO.Compression;
using System.Text;

namespace Peldedex.Core.Backup;

/// The starter world archive every new campaign starts from, and the bounds
/// it is checked against.
public static class StarterWorldAsset
{
    public const string ArchivePath = "assets/starter-world.zip";
    public const string MediaType = "application/zip";
    public const int MaximumEntries = 16;
    public const long MaximumExpandedBytes = 8L * 1024 * 1024;

    /// The archive's entries in canonical order, or an
    /// <see cref="InvalidDataException"/>. Every entry is a plain relative
    /// file path, nothing is duplicated, the whole adds up, and it is a ZIP
    /// at all - so a hostile or corrupt asset can never land a file outside
    /// the world, or balloon the start of a campaign.
    public static IReadOnlyList<string> Validate(ReadOnlySpan<byte> bytes)
    {
        // ZipArchive below takes ownership (leaveOpen false); the using here is a harmless second
        // dispose.
        using var stream = new MemoryStream(bytes.ToArray(), false);
        ZipArchive archive;
        try
        {
            archive = new ZipArchive(
                stream,
                ZipArchiveMode.Read,
                false,
                new UTF8Encoding(false, true));
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException(
                "The starter world is not a readable ZIP file.");
        }
        using (archive)
        {
            if (archive.Entries.Count is < 1 or > MaximumEntries)
            {
                throw new InvalidDataException(
                    "The starter world holds 1 to 16 files.");
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var expanded = 0L;
            foreach (var entry in archive.Entries)
            {
                var path = entry.FullName;
                // Backslashes, trailing-slash directory entries and more than three segments are
                // refused. The normalizer must return the path unchanged, so anything it would
                // rewrite is rejected.
                if (path.Contains('\\') || path.EndsWith('/') ||
                    path.Split('/').Length > 3 ||
                    !Peldedex.Core.IO.PathSafety.TryNormalizeRelativePath(
                        path,
                        out var normalized,
                        out _) ||
                    !string.Equals(path, normalized, StringComparison.Ordinal) ||
                    !names.Add(path))
                {
                    throw new InvalidDataException(
                        "A starter world entry is not a plain relative file path, or is listed twice.");
                }
                // The stored length is a checkable claim, not a defence: the
                // archive is read in memory, so count what actually comes out
                // and require it to match.
                if (entry.Length is < 0 or > MaximumExpandedBytes ||
                    (expanded += entry.Length) > MaximumExpandedBytes)
                {
                    throw new InvalidDataException(
                        "The starter world expands to more than 8 MB.");
                }
                using var content = entry.Open();
                var buffer = new byte[81920];
                var expandedBytes = 0L;
                int read;
                // Stops as soon as output exceeds the claim, so a false length costs at most one
                // extra buffer.
                while ((read = content.Read(buffer)) > 0)
                {
                    expandedBytes += read;
                    if (expandedBytes > entry.Length)
                    {
                        break;
                    }
                }
                if (expandedBytes != entry.Length)
                {
                    throw new InvalidDataException(
                        "A starter world entry's length does not match its content.");
                }
            }
            // Ordinal sort makes the result independent of the archive's entry order.
            return [.. names.Order(StringComparer.Ordinal)];
        }
    }
}
