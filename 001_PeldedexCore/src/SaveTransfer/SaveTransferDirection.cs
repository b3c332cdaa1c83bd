/*
 * Direction of a save copy: from client to server, or back.
 */
namespace Peldedex.Core.SaveTransfer;

public enum SaveTransferDirection
{
    ClientToServer,
    ServerToClient,
}
