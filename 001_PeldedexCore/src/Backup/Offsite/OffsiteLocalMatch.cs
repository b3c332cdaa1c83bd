using System;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>A server found off site that already has a copy on this PC.</summary>
public sealed record OffsiteLocalMatch(
    Guid ProfileId,
    string DisplayName,
    string PackageDisplayName,
    bool Blocked,
    bool SameServer,
    bool NewerBackupWithSettings);
