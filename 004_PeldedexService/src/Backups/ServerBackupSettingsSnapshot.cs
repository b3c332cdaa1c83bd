using Peldedex.Core.Configuration;

namespace Peldedex.Service.Backups;

/// <summary>The server's settings as saved beside one world backup (schema version 1).</summary>
internal sealed record ServerBackupSettingsSnapshot
{
    public int SchemaVersion { get; init; } = 1;
    public required string BackupId { get; init; }
    public DateTimeOffset SavedAtUtc { get; init; }
    public string? PeldedexVersion { get; init; }
    public required ServerProfile Profile { get; init; }
}
