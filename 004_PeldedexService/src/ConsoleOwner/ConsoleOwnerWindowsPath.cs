namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Extended-length form of a full Windows path, so CreateFileW and MoveFileExW take it without
/// the MAX_PATH limit or any further normalization.
/// </summary>
internal static class ConsoleOwnerWindowsPath
{
    internal static string ToExtended(this string path)
    {
        if (path.StartsWith("\\\\?\\", StringComparison.Ordinal)) return path;
        var full = Path.GetFullPath(path);
        return full.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\?\\UNC\\" + full[2..] : "\\\\?\\" + full;
    }
}
