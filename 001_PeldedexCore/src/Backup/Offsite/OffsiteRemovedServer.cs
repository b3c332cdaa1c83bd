using System;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>A server that was removed, but whose settings are still in an offsite copy.</summary>
public sealed record OffsiteRemovedServer(
    string DisplayName,
    string PackageId,
    string PackageDisplayName,
    DateTimeOffset RemovedAtUtc,
    bool CopiesDeleted = false);
