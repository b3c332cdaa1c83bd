/*
 * Declares an app-info reader that takes an executable path, a working directory and a numeric app
 * id, along with a nullable per-line callback.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal interface ISteamAppInfoReader
{
    Task<string> ReadAppInfoAsync(string steamCmdExecutable, string workingDirectory, uint appId, Action<string>? line, CancellationToken cancellationToken);
}

