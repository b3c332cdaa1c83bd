namespace Peldedex.Service.Supervisor;

using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

/// <summary>Cleans a process the Service alone holds only until a compatible helper supplies a stronger proven identity.</summary>
internal interface IPartialStartProcessCleanup
{
    /// <summary>
    /// True only once the process is confirmed exited within the timeout; false means it may still
    /// be running.
    /// </summary>
    Task<bool> TryStopAndConfirmExitedAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken);
}
