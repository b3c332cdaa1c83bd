/*
 * Gives one staging run a fresh folder under the portable root and turns relative paths into full
 * paths that stay below it. Files are written at paths handed out by File and Directory, and
 * callers record each checked file's length and digest with RecordVerified. VerifyPayloadAsync
 * later demands that record for each signed file under payload/ and rehashes the file on disk.
 * HttpsZipPinnedFile adds a check that an open handle still matches its path, and a retrying
 * folder move.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;
using Peldedex.Core.IO;

namespace Peldedex.Service.Packages;

/// <summary>
/// One staging run's own folder under the portable root: the paths it hands out stay inside it,
/// the files it created and verified are recorded, and cleaning removes the whole folder.
/// </summary>
internal sealed class HttpsZipStageOwnership
{
    private readonly string _rootDirectory;
    private readonly object _sync = new();
    private readonly HashSet<string> _created = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by full path, case-insensitively, to match Resolve's comparison; the _sync lock lets
    /// recording and verifying run on different threads.
    /// </summary>
    private readonly Dictionary<string, (long Length, string Sha256)> _verified = new(StringComparer.OrdinalIgnoreCase);

    private HttpsZipStageOwnership(string rootDirectory, string root)
    {
        _rootDirectory = rootDirectory;
        Root = root;
    }

    internal string Root { get; }

    internal static HttpsZipStageOwnership Create(string rootDirectory, string stageDirectory)
    {
        string root = Path.GetFullPath(stageDirectory);
        // The first check runs before the folder exists and the second after creating it, so the
        // created folder itself is checked against the root and for reparse points.
        EnsureInsideRoot(rootDirectory, root);
        // A fresh name per run: an existing folder is never taken over.
        if (Path.Exists(root))
            throw new IOException("The HTTPS ZIP staging folder already exists.");
        System.IO.Directory.CreateDirectory(root);
        EnsureInsideRoot(rootDirectory, root);
        return new HttpsZipStageOwnership(rootDirectory, root);
    }

    internal string File(string relativePath)
    {
        string path = Resolve(relativePath);
        // Resolve always yields a path strictly below Root, so there is always a parent folder to
        // create.
        string parent = Path.GetDirectoryName(path)!;
        System.IO.Directory.CreateDirectory(parent);
        // Only the parent is checked, since the file itself has not been created yet.
        EnsureInsideRoot(_rootDirectory, parent);
        return path;
    }

    internal string Directory(string relativePath)
    {
        string path = Resolve(relativePath);
        System.IO.Directory.CreateDirectory(path);
        EnsureInsideRoot(_rootDirectory, path);
        return path;
    }

    internal void OwnCreatedFile(string path)
    {
        lock (_sync)
            _created.Add(Path.GetFullPath(path));
    }

    internal void RecordVerified(string path, long length, string sha256)
    {
        lock (_sync)
            _verified[Path.GetFullPath(path)] = (length, sha256);
    }

    /// <summary>
    /// Each signed file must have been recorded as verified with its signed length and digest,
    /// and still hold exactly those bytes on disk.
    /// </summary>
    internal async Task VerifyPayloadAsync(IReadOnlyList<GameAdapterHttpsZipFileDefinition> files, CancellationToken token)
    {
        foreach (GameAdapterHttpsZipFileDefinition file in files)
        {
            token.ThrowIfCancellationRequested();
            // The path is built through Resolve, so a definition whose relative path escapes the
            // stage throws here; it matches a RecordVerified key only if that call used the same
            // full path.
            string path = Resolve("payload/" + file.DestinationRelativePath);
            (long Length, string Sha256) recorded;
            lock (_sync)
            {
                if (!_verified.TryGetValue(path, out recorded))
                    throw new InvalidDataException("A staged file was never verified: " + file.DestinationRelativePath);
            }
            // The recorded length and digest must equal the definition's; the digest comparison
            // ignores case, since hex may be written either way.
            if (recorded.Length != file.Length || !string.Equals(recorded.Sha256, file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("A staged file was verified against another definition: " + file.DestinationRelativePath);
            EnsureInsideRoot(_rootDirectory, path);
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous);
            // The file is reopened so that a change after recording is caught: first by a length
            // check, then by the SHA-256 of the whole file.
            if (stream.Length != file.Length)
                throw new InvalidDataException("A staged file changed length: " + file.DestinationRelativePath);
            byte[] digest = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
            // Convert.FromHexString throws FormatException on a digest that is not even-length
            // hex; FixedTimeEquals returns false when the lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(file.Sha256)))
                throw new InvalidDataException("A staged file changed content: " + file.DestinationRelativePath);
        }
    }

    internal bool TryClean()
    {
        try
        {
            // A stage that is already gone counts as cleaned; IO and access errors return false
            // instead of throwing.
            if (System.IO.Directory.Exists(Root))
                System.IO.Directory.Delete(Root, recursive: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void EnsureInsideRoot(string rootDirectory, string path)
    {
        // Results other than OutsideRoot and ReparsePoint pass without throwing.
        switch (PathSafety.CheckUnderRoot(rootDirectory, path, ReparseWalk.SkipMissing, null))
        {
            case PathCheck.OutsideRoot:
                throw new InvalidDataException("The HTTPS ZIP stage must remain inside the portable Peldedex root.");
            case PathCheck.ReparsePoint:
                throw new InvalidDataException("Peldedex refused an HTTPS ZIP stage path that traverses a reparse point.");
        }
    }

    private string Resolve(string relativePath)
    {
        if (Path.IsPathRooted(relativePath))
            throw new InvalidDataException("A staged path must be relative to its stage.");
        // GetFullPath collapses .. segments before the prefix test, so with Root C:\r\s a relative
        // path ..\x resolves to C:\r\x and fails. The trailing separator in the prefix stops a
        // sibling such as C:\r\s2 from passing; Root itself also fails, since it lacks the
        // separator.
        string path = Path.GetFullPath(Path.Combine(Root, relativePath));
        string prefix = Root.EndsWith(Path.DirectorySeparatorChar) ? Root : Root + Path.DirectorySeparatorChar;
        if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A staged path left its stage.");
        return path;
    }
}

/// <summary>
/// Checks that an open staged file still is the file at its expected path, and moves a staged
/// folder into place with a few retries while another process briefly holds it.
/// </summary>
internal static class HttpsZipPinnedFile
{
    internal static void Verify(Stream stream, string expectedPath)
    {
        if (stream is not FileStream file)
            throw new InvalidDataException("A staged file must be an open file.");
        string expected = Path.GetFullPath(expectedPath);
        // The handle's own name must resolve to the same full path, compared case-insensitively.
        if (!string.Equals(Path.GetFullPath(file.Name), expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A staged file handle no longer matches its path.");
        var info = new FileInfo(expected);
        // The path must still name an existing file that is not a reparse point.
        if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("A staged file was replaced at its path.");
    }

    internal static void MoveDirectory(string source, string destination, int attempts, int delayMilliseconds)
    {
        // attempts counts tries, not retries. With 3 attempts and 200 ms, up to two sleeps of 200
        // ms come before the third try, whose failure propagates; with 1 or fewer, the first
        // failure propagates at once.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                Directory.Move(source, destination);
                return;
            }
            catch (Exception exception) when (attempt < attempts && exception is IOException or UnauthorizedAccessException)
            {
                // Thread.Sleep blocks the calling thread for the whole delay.
                Thread.Sleep(delayMilliseconds);
            }
        }
    }
}
