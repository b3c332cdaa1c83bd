/*
 * Sends one command to a console port with a password and a caller-chosen newline, returning one
 * string.
 */
using System.Net.Security;
using System.Net.Sockets;

namespace Peldedex.Service.GameAdapters;

internal interface IGameConsoleQueryClient
{
    Task<string> QueryLineAsync(
        int port,
        string password,
        string command,
        string newline,
        CancellationToken cancellationToken);
}
