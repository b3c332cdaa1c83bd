namespace Peldedex.Service;

/// <summary>
/// Lets a game adapter apply imported native settings to its own managed server
/// profile. The caller is responsible for confirming a stopped server state.
/// </summary>
internal interface IImportedWorldSettingsApplier
{
  Task<Core.Ipc.SaveServerSettingsResult> ApplyImportedWindRoseSettingsWhileStoppedAsync(
    Core.Configuration.ServerProfile profile,
    IReadOnlyDictionary<string, string> settings,
    CancellationToken cancellationToken);

  /// <summary>
  /// Default implementation: providers that do not override this fail with NotSupportedException
  /// through the returned task rather than by throwing synchronously.
  /// </summary>
  Task<Core.Ipc.SaveServerSettingsResult> ApplyImportedValheimWorldNameWhileStoppedAsync(
    Core.Configuration.ServerProfile profile,
    string worldName,
    CancellationToken cancellationToken) =>
    Task.FromException<Core.Ipc.SaveServerSettingsResult>(new NotSupportedException(
      "This imported-settings provider does not support Valheim world-name synchronization."));
}

/// <summary>
/// Signals that applying imported Wind Rose settings requires recovery.
/// </summary>
internal sealed class WindRoseSettingsRecoveryRequiredException : IOException
{
  /// <summary>
  /// Deriving from IOException lets callers that catch IOException also catch this recovery case.
  /// </summary>
  public WindRoseSettingsRecoveryRequiredException(string message, Exception innerException)
    : base(message, innerException)
  {
  }
}
