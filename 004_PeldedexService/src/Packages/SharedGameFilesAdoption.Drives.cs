namespace Peldedex.Service.Packages;

internal static partial class SharedGameFilesAdoption
{
    /// <summary>
    /// Whether the drive holding the path can take directory junctions: NTFS and ReFS can, FAT and
    /// exFAT drives cannot. A drive that cannot be read counts as unable.
    /// </summary>
    internal static bool DriveHasJunctions(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root))
            {
                return false;
            }
            var format = new DriveInfo(root).DriveFormat;
            return string.Equals(format, "NTFS", StringComparison.OrdinalIgnoreCase)
                || string.Equals(format, "ReFS", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
