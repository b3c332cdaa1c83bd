/*
 * Chooses which settings documents a world import may read: none for any package other than
 * windrose, and for windrose both the selected-world and server descriptions, whatever the source
 * format.
 */
using System.Collections.ObjectModel;
using Peldedex.Service.Backups;

namespace Peldedex.Service;

internal static class WorldImportSettingsSourcePolicy {
    private static readonly IReadOnlyList<ReviewedImportSettingsDocument> NoDocuments = [];

    /// <summary>
    /// Directory and every other format get separate read-only lists with identical contents.
    /// </summary>
    private static readonly IReadOnlyList<ReviewedImportSettingsDocument> WindRoseDirectory =
        new ReadOnlyCollection<ReviewedImportSettingsDocument>([
            ReviewedImportSettingsDocument.WindRoseSelectedWorldDescription,
            ReviewedImportSettingsDocument.WindRoseServerDescription
        ]);
    private static readonly IReadOnlyList<ReviewedImportSettingsDocument> WindRoseArchive =
        new ReadOnlyCollection<ReviewedImportSettingsDocument>([
            ReviewedImportSettingsDocument.WindRoseSelectedWorldDescription,
            ReviewedImportSettingsDocument.WindRoseServerDescription
        ]);

    /// <summary>
    /// Throws on a null or whitespace package ID; the match is ordinal, so "WindRose" gets no
    /// documents.
    /// </summary>
    internal static IReadOnlyList<ReviewedImportSettingsDocument> GetDocuments(string packageId, WorldImportSourceFormat format) {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageId);
        if (!packageId.Equals("windrose", StringComparison.Ordinal)) return NoDocuments;
        return format switch {
            WorldImportSourceFormat.Directory => WindRoseDirectory,
            _ => WindRoseArchive
        };
    }
}
