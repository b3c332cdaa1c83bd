using Peldedex.Core.IO;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Backup;

/// <summary>
/// The declaration checks of the portable-directory save store that the package codec calls; the
/// store's archive operations join this class as further parts.
/// </summary>
public sealed partial class PortableDirectorySaveBackupStore
{
    public const int MaximumRequiredFiles = 32;

    internal static void ValidateCanonicalRelativePath(string? value)
    {
        if (value is null || !SafeRelativePath.TryNormalize(value, out string normalized, out _)
            || !string.Equals(value, normalized, StringComparison.Ordinal))
            throw new InvalidDataException("A portable save path is not a canonical relative path.");
    }

    /// <summary>
    /// Required members are distinct canonical paths inside the root, each with a non-negative
    /// minimum size.
    /// </summary>
    internal static void ValidateRequiredFilesDeclaration(GameAdapterSaveRootDefinition root)
    {
        ArgumentNullException.ThrowIfNull(root);
        var files = root.RequiredFiles;
        if (files is null) return;
        if (files.Count is < 1 or > MaximumRequiredFiles)
            throw new InvalidDataException("A portable save root declares too few or too many required files.");
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            if (file is null || file.MinimumBytes < 0)
                throw new InvalidDataException("A required save file declaration is invalid.");
            ValidateCanonicalRelativePath(file.RelativePath);
            if (!seen.Add(file.RelativePath))
                throw new InvalidDataException("A required save file is declared twice.");
        }
    }
}
