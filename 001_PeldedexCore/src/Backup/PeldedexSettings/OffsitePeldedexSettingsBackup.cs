/*
 * Immutable record identifying one offsite backup by its target kind, identifier and creation
 * time.
 */
using System;

using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record OffsitePeldedexSettingsBackup(
    OffsiteTargetKind Target,
    string BackupId,
    DateTimeOffset CreatedUtc);
