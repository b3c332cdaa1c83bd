using Peldedex.Core.Ipc;

namespace Peldedex.Core.Backup.Offsite;

/// <summary>One of this game's copies found offsite, with the destinations holding it.</summary>
public sealed record OffsiteFoundBackup(
    string BackupId,
    ServerBackupKind Kind,
    DateTimeOffset CreatedAtUtc,
    long SizeBytes,
    bool HasSettings,
    IReadOnlyList<OffsiteTargetKind> Targets);

/// <summary>How many copies one destination holds.</summary>
public sealed record OffsitePlaceCount(OffsiteTargetKind Target, int Count);
