namespace Peldedex.Service.Mods;

using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using System.Diagnostics.CodeAnalysis;

// Scope: the service's only general process/lifecycle boundary. Failure policy: a caller must hold the server lock; admission snapshots run before a real provider start. Redaction: never pass SteamCMD identity or raw logs here.
internal interface IServerModLifecycle
{
    /// <summary>
    /// Passing null clears the admission hook; when set, it gets the resolved profile before a
    /// provider start.
    /// </summary>
    void SetStartAdmission(Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, Task>? admission);
    bool ShutdownRequested { get; }
    Task<ServerStatus> GetStatusAsync(Guid profileId, CancellationToken cancellationToken);
    Task<ServerTelemetryResult> GetTelemetryAsync(Guid profileId, CancellationToken cancellationToken);
    Task<ServerStatus> StartAsync(Guid profileId, CancellationToken cancellationToken);
    Task StopAsync(Guid profileId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns the new backup id, the same string RestoreWorldBackupAsync takes.
    /// </summary>
    Task<string> CreateWorldBackupAsync(Guid profileId, CancellationToken cancellationToken);
    /// <summary>
    /// Restore takes an id that CreateWorldBackupAsync returned earlier for the same profile.
    /// </summary>
    Task RestoreWorldBackupAsync(Guid profileId, string backupId, CancellationToken cancellationToken);
    /// <summary>Runs one ignored world/ini operation exactly once, after any already-client-proven provider handshake but before first LaunchAsync, under the same per-game lock.</summary>
    Task<T> ExecuteWhileStoppedAsync<T>(Guid profileId, Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken);
}
