using System;
using System.Collections.Generic;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>A server found in offsite copies, with its backups and any match on this PC.</summary>
public sealed record OffsiteFoundServer(
    Guid SourceProfileId,
    string DisplayName,
    string PackageId,
    string PackageDisplayName,
    bool ExistsOnThisPc,
    IReadOnlyList<OffsitePlaceCount> Places,
    IReadOnlyList<OffsiteFoundBackup> Backups,
    OffsiteLocalMatch? Local = null,
    OffsiteRemovedServer? Removed = null,
    string? BackupPackageId = null);
