/*
 * Router candidate states and Auto or Manual selection; the zero defaults are Supported and Auto.
 */
namespace Peldedex.Core.ManagedPorts;

public enum ManagedPortsRouterCandidateState
{
    Supported,
    Testing,
    Rejected,
    Matched,
    AlsoAnswered
}

public enum ManagedPortsRouterSelectionMode
{
    Auto,
    Manual
}
