namespace Peldedex.Service.Backups;

/// <summary>Queries server executables launched from any Windows path.</summary>
internal sealed class SystemIcarusProcessQuery : IIcarusProcessQuery
{
    /// <summary>
    /// Either executable name counts as a running Icarus server.
    /// </summary>
    public bool IsAnyServerRunning() => SystemReviewedGameProcessQuery.IsAnyRunning(
        "Icarus",
        ["IcarusServer", "IcarusServer-Win64-Shipping"]);
}
