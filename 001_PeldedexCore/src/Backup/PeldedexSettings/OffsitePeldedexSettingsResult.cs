/*
 * Immutable record that groups the listed offsite backups with any problem messages.
 */
using System.Collections.Generic;

namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record OffsitePeldedexSettingsResult(
    IReadOnlyList<OffsitePeldedexSettingsBackup> Backups,
    IReadOnlyList<string> Problems);
