/*
 * Returns a new UTF-16 little-endian byte array holding the console commands save and exit, each
 * ending in CRLF.
 */
using Peldedex.Core.Packages;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service;

internal static class TerrariaConsoleSaveExitProvider
{
    internal static byte[] CopyFixedBytes()
    {
        return Encoding.Unicode.GetBytes("save\r\nexit\r\n");
    }
}
