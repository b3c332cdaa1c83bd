/*
 * Reads the current session id and opens a disposable handle on a process id to read its identity
 * snapshot.
 */
namespace Peldedex.Service.Hosting;

internal interface IKernelProcessIdentityHandle : IDisposable
{
    KernelProcessIdentitySnapshot ReadIdentity();
}

internal interface IKernelProcessIdentityReader
{
    int GetCurrentSessionId();
    IKernelProcessIdentityHandle Open(uint processId);
}
