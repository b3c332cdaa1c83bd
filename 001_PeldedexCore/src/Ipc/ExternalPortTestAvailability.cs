/*
 * Result of checking whether an external port test can run; Ready is 0.
 */
namespace Peldedex.Core.Ipc;

public enum ExternalPortTestAvailability
{
    Ready = 0,
    PortalUnavailable = 1,
    PackageNotInstalled = 2,
    NoFixedExternalPorts = 3,
    ServerMustBeStopped = 4,
    OperationInProgress = 5
}
