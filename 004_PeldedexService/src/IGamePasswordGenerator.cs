/*
 * Declares a generator that returns a temporary password as a string.
 */
using System.Buffers;
using System.Security.Cryptography;

namespace Peldedex.Service;

internal interface IGamePasswordGenerator
{
    string CreateTemporaryPassword();
}
