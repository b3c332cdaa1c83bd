/*
 * Pairs an operating-system Process with the identity it was verified against; disposing releases
 * only the Process handle and does nothing else.
 */
using System;
using System.Diagnostics;

namespace Peldedex.Desktop;

internal sealed class PeldedexCompanionProcess : IDisposable
{
    internal PeldedexCompanionProcess(Process process, PeldedexCompanionIdentity identity)
    {
        Process = process;
        Identity = identity;
    }

    internal Process Process { get; }

    internal PeldedexCompanionIdentity Identity { get; }

    public void Dispose()
    {
        Process.Dispose();
    }
}
