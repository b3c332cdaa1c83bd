/*
 * Enums naming world-import source formats and reviewed settings documents.
 */
namespace Peldedex.Service.Backups;
internal enum WorldImportSourceFormat
{
	Directory,
	Archive
}
internal enum ReviewedImportSettingsDocument
{
	WindRoseSelectedWorldDescription,
	WindRoseServerDescription
}
