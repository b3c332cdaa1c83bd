using Peldedex.Service.Backups;

namespace Peldedex.Service;

internal static partial class WorldImportSettingsInspector {
    /// <summary>
    /// Reads the server description that came with the source: from the archive, or for a
    /// folder from <c>R5/ServerDescription.json</c> two levels above <c>R5/Saved/SaveProfiles</c>.
    /// Returns null, offering nothing, for a missing, linked or oversized document.
    /// </summary>
    private static Task<WindRoseNativeImportSettings?> TryReadWindRoseServerSettingsAsync(
        WorldImportSourceFormat sourceFormat,
        string sourcePath,
        CancellationToken cancellationToken) =>
        sourceFormat == WorldImportSourceFormat.Directory
            ? TryReadWindRoseDirectoryServerSettingsAsync(sourcePath, cancellationToken)
            : TryReadWindRoseArchiveServerSettingsAsync(sourcePath, cancellationToken);

    private static async Task<WindRoseNativeImportSettings?> TryReadWindRoseDirectoryServerSettingsAsync(
        string saveProfilesDirectory,
        CancellationToken cancellationToken) {
        string? saved = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(saveProfilesDirectory)));
        string? r5 = saved is null ? null : Path.GetDirectoryName(saved);
        if (r5 is null) return null;
        var file = new FileInfo(Path.Combine(r5, "ServerDescription.json"));
        if (!file.Exists || (file.Attributes & FileAttributes.ReparsePoint) != 0 ||
            file.Length is <= 0 or > MaximumServerDescriptionBytes) {
            return null;
        }
        byte[] bytes = await File.ReadAllBytesAsync(file.FullName, cancellationToken).ConfigureAwait(false);
        return bytes.Length is <= 0 or > MaximumServerDescriptionBytes ? null : ParseWindRoseNativeImportSettings(bytes);
    }
}
