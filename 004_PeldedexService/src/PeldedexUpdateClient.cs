/*
 * Declares a source for the current version and an update checker whose preparation step takes an
 * expected apply token.
 */
using System.Buffers;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Security;
using Peldedex.Core.Updates;

namespace Peldedex.Service;

internal interface ICurrentPeldedexVersion
{
    /// <summary>
    /// This is a System.Version, so comparisons follow its component order.
    /// </summary>
    Version Version { get; }
}

internal interface IPeldedexUpdateChecker
{
    Task<PeldedexUpdateCheckResult> CheckAsync(CancellationToken cancellationToken);
    Task<PeldedexUpdatePreparationResult> PrepareAsync(string expectedApplyToken, CancellationToken cancellationToken);
}
