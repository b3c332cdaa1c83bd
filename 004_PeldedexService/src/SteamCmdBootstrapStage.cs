/*
 * Enumerates bootstrap stages in declared order, from Downloading through Publishing to Ready.
 */
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Peldedex.Service;

internal enum SteamCmdBootstrapStage
{
    Downloading,
    Validating,
    Extracting,
    Publishing,
    Ready,
}
