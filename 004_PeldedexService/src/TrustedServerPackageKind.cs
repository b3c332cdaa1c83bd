/*
 * Lists the four server package kinds, with CoreKeeper as the zero value.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Service;

internal enum TrustedServerPackageKind
{
    CoreKeeper,
    WindRose,
    Valheim,
    Icarus,
}
