using System.Net.Http.Headers;
using System.Security.Cryptography;
using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// It is deliberately small: Download writes only the exact expected bytes into the caller's
/// fresh destination file, Verify performs only the recipe's trust assertion, and Run starts
/// only its exact argv. Any exception from any method is rejected and never becomes success.
/// </summary>
internal interface IGameLibraryInstallerTransport
{
    /// <summary>
    /// destination must be a fresh file on every attempt. Reusing a path from an earlier attempt
    /// breaks the contract in the summary.
    /// </summary>
    Task DownloadAsync(ReviewedGameLibraryInstaller recipe, string destination, CancellationToken token);
    /// <summary>
    /// Verify returns nothing, so a failed check can only surface as an exception.
    /// </summary>
    void Verify(string path, GameAdapterPrerequisiteKind kind);
    Task<int> RunAsync(ReviewedGameLibraryInstaller recipe, string path, CancellationToken token);
}
