/*
 * Which provisioning step a server needs, with explicit values; None is zero.
 */
namespace Peldedex.Core.Runtime;

public enum ServerProvisioningKind
{
    None = 0,
    WindRoseFirstRun = 1,
    ManagedServerStart = 2
}
