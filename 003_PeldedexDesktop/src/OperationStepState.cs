/*
 * Operation step states; public, while the enums around it are internal.
 */
namespace Peldedex.Desktop;

public enum OperationStepState
{
    Done,
    Current,
    Pending
}
