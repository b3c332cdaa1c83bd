namespace Peldedex.Service.Backups;

/// <summary>Queries server executables launched from any Windows path.</summary>
internal sealed class SystemValheimProcessQuery : IValheimProcessQuery
{
    /// <summary>
    /// Matches by process name only, so any launch location counts.
    /// </summary>
    public bool IsAnyServerRunning() => SystemReviewedGameProcessQuery.IsAnyRunning(
        "Valheim",
        ["valheim_server"]);
}
