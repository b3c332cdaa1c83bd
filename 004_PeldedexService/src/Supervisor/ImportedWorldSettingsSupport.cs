/*
 * Declares a contract for applying imported settings to a server profile, where each call yields a
 * save result, plus an IOException subtype that carries an underlying cause.
 */
namespace Peldedex.Service.Supervisor;

internal interface IImportedWorldSettingsApplier
{
    Task<Peldedex.Core.Ipc.SaveServerSettingsResult> ApplyImportedWindRoseSettingsWhileStoppedAsync(
        Peldedex.Core.Configuration.ServerProfile profile,
        IReadOnlyDictionary<string, string> settings,
        CancellationToken cancellationToken);

    /// <summary>
    /// Implementers that don't override this get a faulted task rather than a synchronous throw, so
    /// callers only see the NotSupportedException when they await it.
    /// </summary>
    Task<Peldedex.Core.Ipc.SaveServerSettingsResult> ApplyImportedValheimWorldNameWhileStoppedAsync(
        Peldedex.Core.Configuration.ServerProfile profile,
        string worldName,
        CancellationToken cancellationToken)
        => Task.FromException<Peldedex.Core.Ipc.SaveServerSettingsResult>(
            new NotSupportedException("This imported-settings provider does not support Valheim world-name synchronization."));
}

/// <summary>
/// Because it derives from IOException, existing IOException catch blocks also catch it.
/// </summary>
internal sealed class WindRoseSettingsRecoveryRequiredException : IOException
{
    public WindRoseSettingsRecoveryRequiredException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
