namespace Peldedex.Service.Backups;

/// <summary>
/// One manager's server, described the way the offsite backups page lists servers: by name, with
/// its backups underneath. Retired servers are included, because a restore is exactly what they
/// are kept for and their offsite copies are often the only ones that still exist.
/// </summary>
internal sealed record OffsiteLocalServer(
    Guid ProfileId,
    string DisplayName,
    string? PackageDisplayName,
    bool Blocked);
