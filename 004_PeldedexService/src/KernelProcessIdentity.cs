/*
 * Declares reads of kernel process identity; Open returns a disposable handle, so the caller holds
 * a resource that it must release.
 */
namespace Peldedex.Service;

internal interface IKernelProcessExitIdentityHandle
{
    KernelProcessExitIdentitySnapshot ReadExitIdentity();
}

internal interface IKernelProcessIdentityHandle : IDisposable
{
    KernelProcessIdentitySnapshot ReadIdentity();
}

internal interface IKernelProcessIdentityReader
{
    int GetCurrentSessionId();
    IKernelProcessIdentityHandle Open(uint processId);
}
