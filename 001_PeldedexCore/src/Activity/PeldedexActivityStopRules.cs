namespace Peldedex.Core.Activity;

/// <summary>
/// Which operations Peldedex can stop once they've started. Peldedex only offers a stop where stopping
/// is safe — and always says, per operation, why it can't otherwise.
/// </summary>
public static class PeldedexActivityStopRules
{
    /// <summary>What a stop requested by the user is called in the history.</summary>
    public const string StoppedBySuffix = "at your request";

    /// <summary>
    /// The default reason an operation can't be stopped once it has started. Most Peldedex operations
    /// finish as one unit; stopping them partway would leave Peldedex's own bookkeeping — or a game's
    /// files — inconsistent, so the stop is withheld rather than offered and abandoned.
    /// </summary>
    public static string DefaultUnavailableReason(PeldedexActivityOperation operation) => operation switch
    {
        PeldedexActivityOperation.ServerRestore =>
            "Restoring replaces the world files. Stopping partway could leave a broken save, so a restore always finishes.",
        PeldedexActivityOperation.WorldImport =>
            "Importing replaces the world files. Stopping partway could leave a broken save, so an import always finishes.",
        PeldedexActivityOperation.ServerRemove =>
            "Removing a server can't be stopped partway without leaving some of its files behind.",
        PeldedexActivityOperation.ServerStart or PeldedexActivityOperation.ServerStop or PeldedexActivityOperation.ServerRestart =>
            "Starting and stopping a game server finish on their own; Peldedex doesn't interrupt them partway.",
        PeldedexActivityOperation.PeldedexUpdate =>
            "A Peldedex update can't be stopped once it is installing.",
        _ => "This operation finishes on its own and can't be stopped partway.",
    };
}
