using Peldedex.Core.GameServers;
using Peldedex.Core.Ipc;
using Peldedex.Core.Resolver;

namespace Peldedex.Service;

internal enum TrustedServerPackageKind
{
    /// <summary>
    /// CoreKeeper is the default value of an unset kind.
    /// </summary>
    CoreKeeper,
    WindRose,
    Valheim,
    Icarus,
}
