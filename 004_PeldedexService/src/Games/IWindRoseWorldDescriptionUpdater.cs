namespace Peldedex.Service.Games;

/// <summary>
/// Provides only the existing bounded XML updater as an enumerated integration. It never
/// receives arbitrary executable or argument authority from callers.
/// </summary>
internal interface IWindRoseWorldDescriptionUpdater
{
    Task ApplyAsync(
        string worldDescriptionPath,
        CancellationToken cancellationToken);
}
