using System.Security.Cryptography;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Packages;

/// <summary>
/// A binary generation on disk checked against its signed file list: each listed file holds
/// exactly its signed length and digest, and deletion takes only files that still do.
/// </summary>
internal static class HttpsZipPayloadTree
{
    private const string ChangedPathKey = "HttpsZipPayloadTree.ChangedPath";

    /// <summary>
    /// With allowMissing, a listed file that is absent passes; a present one must still match.
    /// </summary>
    internal static async Task VerifyAsync(
        string rootDirectory,
        string root,
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> files,
        bool allowMissing,
        CancellationToken token)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(rootDirectory, root);
        if (!Directory.Exists(root))
            throw Changed("The binary generation folder is missing.", root);
        foreach (GameAdapterHttpsZipFileDefinition file in files)
        {
            token.ThrowIfCancellationRequested();
            string path = PathSafety.ResolveUnder(root, file.DestinationRelativePath);
            FirewallCommand.EnsureNoReparsePointTraversal(rootDirectory, path);
            if (!File.Exists(path))
            {
                if (allowMissing && !Path.Exists(path)) continue;
                throw Changed("A signed game file is missing: " + file.DestinationRelativePath, path);
            }
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            if (stream.Length != file.Length)
                throw Changed("A signed game file changed length: " + file.DestinationRelativePath, path);
            byte[] digest = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
            if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(file.Sha256)))
                throw Changed("A signed game file changed content: " + file.DestinationRelativePath, path);
        }
    }

    /// <summary>
    /// Every listed file still present is verified first, then deleted; folders left empty go with
    /// them, and the root too once empty. Anything not listed stays where it is.
    /// </summary>
    internal static async Task DeleteVerifiedAsync(
        string rootDirectory,
        string root,
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> files,
        CancellationToken token)
    {
        FirewallCommand.EnsureNoReparsePointTraversal(rootDirectory, root);
        if (!Path.Exists(root)) return;
        await VerifyAsync(rootDirectory, root, files, allowMissing: true, token).ConfigureAwait(false);
        string full = Path.GetFullPath(root);
        var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (GameAdapterHttpsZipFileDefinition file in files)
        {
            string path = PathSafety.ResolveUnder(root, file.DestinationRelativePath);
            if (File.Exists(path)) File.Delete(path);
            for (string? parent = Path.GetDirectoryName(path);
                 parent is not null && parent.Length > full.TrimEnd(Path.DirectorySeparatorChar).Length;
                 parent = Path.GetDirectoryName(parent))
                folders.Add(parent);
        }
        foreach (string folder in folders.OrderByDescending(folder => folder.Length))
        {
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                Directory.Delete(folder);
        }
        if (!Directory.EnumerateFileSystemEntries(root).Any())
            Directory.Delete(root);
    }

    /// <summary>
    /// The path a verification found changed, or null when the exception came from elsewhere.
    /// </summary>
    internal static string? ChangedPath(Exception exception) =>
        exception.Data[ChangedPathKey] as string;

    private static InvalidDataException Changed(string message, string path)
    {
        var exception = new InvalidDataException(message);
        exception.Data[ChangedPathKey] = path;
        return exception;
    }
}
