using System.Diagnostics;

namespace Peldedex.Desktop;

/// <summary>
/// Holds a still-verified operating-system process handle until the caller finishes waiting for it to
/// exit. Disposing the handle never requests termination; Peldedex first asks the Service to stop and only
/// uses this process handle for verified graceful-exit waiting.
/// </summary>
internal sealed class PeldedexCompanionProcess : IDisposable
{
    internal PeldedexCompanionProcess(Process process, PeldedexCompanionIdentity identity)
    {
        // This object owns the handle; disposing it disposes the Process.
        Process = process;
        Identity = identity;
    }

    internal Process Process { get; }

    internal PeldedexCompanionIdentity Identity { get; }

    /// <summary>
    /// Releases the handle only and never terminates the process.
    /// </summary>
    public void Dispose() => Process.Dispose();
}
