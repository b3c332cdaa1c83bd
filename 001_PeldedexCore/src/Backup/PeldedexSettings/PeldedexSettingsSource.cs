/*
 * Immutable record whose three parameters all default to null, so a source can be built from any
 * subset of them.
 */
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Core.Backup.PeldedexSettings;

public sealed record PeldedexSettingsSource(
    string BackupId = null,
    string FileText = null,
    OffsiteTargetKind? OffsiteTarget = null);
