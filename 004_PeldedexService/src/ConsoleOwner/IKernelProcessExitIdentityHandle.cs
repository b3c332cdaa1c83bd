/*
 * Exposes a read of a process's exit identity snapshot.
 */
namespace Peldedex.Service.ConsoleOwner;

internal interface IKernelProcessExitIdentityHandle
{
	KernelProcessExitIdentitySnapshot ReadExitIdentity();
}
