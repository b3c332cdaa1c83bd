/*
 * Lists the two settings documents that a reviewed import distinguishes.
 */
using System.Text.Json;

namespace Peldedex.Service;

internal enum ReviewedImportSettingsDocument
{
    WindRoseSelectedWorldDescription,
    WindRoseServerDescription,
}
