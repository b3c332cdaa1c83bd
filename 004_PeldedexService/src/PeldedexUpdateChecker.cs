/*
 * Checks a remote update manifest and, on a later confirmed call, downloads and stages the package
 * it names together with a copy of the updater runner. CheckAsync fetches the manifest from the
 * pinned endpoint under a short timeout and a size cap, then verifies and parses it through the
 * trust object. If the feed version is newer, it stores a candidate holding a random apply token
 * and the check time. PrepareAsync accepts that token for up to 15 minutes, downloads and hashes
 * the package, writes an apply request file and copies the runner, then clears the candidate. Both
 * calls run one at a time under a single semaphore that guards the candidate. When a configured
 * endpoint has no usable value, CreateDefault returns a stub whose checks always report the feed
 * as unavailable.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;
using Peldedex.Core.Updates;

namespace Peldedex.Service;

/// <summary>
/// Checks the signed update manifest on request and stages a verified package together with
/// the updater runner. Nothing is downloaded until the operator checks for updates and confirms.
/// </summary>
internal sealed class PeldedexUpdateChecker : IPeldedexUpdateChecker, IDisposable
{
    /// <summary>
    /// The constructor accepts only timeouts above zero and up to 15 seconds inclusive, so 15 s
    /// passes and 15.001 s throws.
    /// </summary>
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// 64 KiB is 65,536 bytes. The cap is checked against the declared Content-Length and again
    /// against the bytes actually read.
    /// </summary>
    internal const int MaximumManifestBytes = 64 * 1024;
    /// <summary>
    /// 512 MiB is 536,870,912 bytes. The cap is checked against the header and against the running
    /// byte count of the download.
    /// </summary>
    internal const long MaximumPackageBytes = 512L * 1024L * 1024L;

    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;
    private readonly string _currentVersion;
    private readonly Version _parsedCurrentVersion;
    private readonly PeldedexUpdateEndpoint _endpoint;
    private readonly TimeSpan _timeout;
    private readonly bool _ownsHttpClient;
    private readonly PeldedexPaths? _paths;
    private readonly IPeldedexUpdateManifestTrust _trust;
    /// <summary>
    /// One permit serializes CheckAsync and PrepareAsync, so the candidate is read and replaced by
    /// one call at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set when a check finds a newer version. Cleared when a check finds the client up to date, or
    /// after a successful preparation. Checks that return Unavailable leave it unchanged.
    /// </summary>
    private CheckedCandidate? _candidate;
    /// <summary>
    /// Measured from the check's timestamp. A candidate checked at 10:00:00 is still accepted at
    /// 10:15:00 but rejected at 10:15:01.
    /// </summary>
    private static readonly TimeSpan CandidateLifetime = TimeSpan.FromMinutes(15);

    internal PeldedexUpdateChecker(
        HttpClient httpClient,
        TimeProvider timeProvider,
        string currentVersion,
        TimeSpan? timeout = null,
        bool ownsHttpClient = false,
        PeldedexUpdateEndpoint? endpoint = null,
        PeldedexPaths? paths = null,
        IPeldedexUpdateManifestTrust? trust = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _httpClient = httpClient;
        _timeProvider = timeProvider;
        _parsedCurrentVersion = PeldedexUpdateManifestValidator.ParseReleaseVersion(currentVersion);
        // Holds only the first three fields of the parsed version. It is used in results, in the
        // User-Agent header and in the apply request.
        _currentVersion = _parsedCurrentVersion.ToString(3);
        _endpoint = endpoint ?? PeldedexUpdateEndpoint.CreateDefault();
        _timeout = timeout ?? DefaultTimeout;
        _ownsHttpClient = ownsHttpClient;
        _paths = paths;
        _trust = trust ?? PeldedexNativeUpdateManifestTrust.Instance;
        // The fields are already assigned when this throws, but the instance is never returned to
        // the caller.
        if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromSeconds(15))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "The update check timeout must be between zero and 15 seconds.");
        }
    }

    public static IPeldedexUpdateChecker CreateDefault(
        TimeProvider timeProvider,
        IPeldedexUpdateEndpoint? configuredEndpoint = null,
        PeldedexPaths? paths = null)
    {
        if (configuredEndpoint is not null && configuredEndpoint.Value is null)
        {
            // Return an explicit failure result every time the Service checks.
            // Building an HttpClient for a known-bad configuration is unnecessary.
            return new InvalidConfiguredPeldedexUpdateChecker(timeProvider, configuredEndpoint.DisplayUri);
        }

        // With redirects disabled, a 3xx reply fails the status check, and the response's
        // RequestUri stays the URI that was sent. Both URI checks below depend on that.
        var httpClient = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            MaxConnectionsPerServer = 1,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            UseCookies = false
        }, disposeHandler: true);
        // The client-wide timeout is turned off. The manifest check enforces its own limit through
        // a linked token, while the package download runs only on the caller's token.
        httpClient.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

        // Falls back to "0.0.0" when the assembly carries no version.
        string version = typeof(PeldedexUpdateChecker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        return new PeldedexUpdateChecker(
            httpClient,
            timeProvider,
            version,
            ownsHttpClient: true,
            endpoint: configuredEndpoint?.Value,
            paths: paths);
    }

    public async Task<PeldedexUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // If cancellation fires while waiting, WaitAsync throws before the try, so Release is
        // never called for a permit that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await CheckCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<PeldedexUpdateCheckResult> CheckCoreAsync(CancellationToken cancellationToken)
    {
        // Captured before the request. It is the timestamp in every result and the start of the
        // candidate's lifetime.
        DateTimeOffset checkedAt = _timeProvider.GetUtcNow();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _endpoint.ManifestUri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
            request.Headers.Pragma.ParseAdd("no-cache");
            request.Headers.UserAgent.ParseAdd("Peldedex/" + _currentVersion);

            // This token fires on caller cancellation or after _timeout. It covers sending the
            // request and reading the body, but not the synchronous verification.
            using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutSource.CancelAfter(_timeout);
            // Reading headers first lets the address, status, media type and length checks reject
            // a response before its body is read.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeoutSource.Token);

            // The response must come from exactly the pinned manifest address.
            if (!PeldedexUpdateManifestValidator.IsExactManifestUri(response.RequestMessage?.RequestUri, _endpoint))
            {
                return Unavailable(checkedAt, "The update feed redirected away from its pinned manifest address. No package was downloaded or applied.");
            }
            // Any status other than 200 is refused, including 3xx replies that arrive because
            // redirects are disabled.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Unavailable(checkedAt, "The Peldedex update feed is unavailable. No package was downloaded or applied.");
            }
            if (!IsJsonMediaType(response.Content.Headers.ContentType?.MediaType))
            {
                return Unavailable(checkedAt, "The update feed did not return a JSON manifest. No package was downloaded or applied.");
            }
            PeldedexVerifiedUpdateManifest verified;
            {
            byte[] manifestBytes = await ReadBoundedContentAsync(response.Content, timeoutSource.Token).ConfigureAwait(false);
            // Verification happens inside VerifyAndParse against _trust and _endpoint. Failures of
            // the exception types caught below turn into an Unavailable result.
            verified = PeldedexUpdateManifestCodec.VerifyAndParse(manifestBytes, _trust, _endpoint);
            }
            string availableVersion = verified.Version.ToString(3);

            // A feed version equal to or older than the running version counts as up to date. For
            // example, running 1.4.0 with the feed at 1.3.9 or 1.4.0 reports UpToDate and drops
            // any earlier candidate.
            if (verified.Version.CompareTo(_parsedCurrentVersion) <= 0)
            {
                _candidate = null;
                return new PeldedexUpdateCheckResult(
                    PeldedexUpdateAvailability.UpToDate,
                    _currentVersion,
                    availableVersion,
                    _endpoint.ManifestUri.AbsoluteUri,
                    checkedAt,
                    "Peldedex " + _currentVersion + " is current according to the signed update feed.",
                    false,
                    null);
            }

            // 32 random bytes give 64 lower-case hex characters. Each newer-version check replaces
            // the candidate, so a token from an earlier check stops matching.
            string applyToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            _candidate = new CheckedCandidate(verified, applyToken, checkedAt);
            return new PeldedexUpdateCheckResult(
                PeldedexUpdateAvailability.UpdateAvailable,
                _currentVersion,
                availableVersion,
                _endpoint.ManifestUri.AbsoluteUri,
                checkedAt,
                "Signed Peldedex " + availableVersion + " is available and ready to download.",
                true,
                applyToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return Unavailable(checkedAt, "The Peldedex update feed did not respond before the short safety timeout. No package was downloaded or applied.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or IOException or JsonException or InvalidDataException)
        {
            return Unavailable(checkedAt, "The Peldedex update manifest could not be safely validated. No package was downloaded or applied.");
        }
    }

    public async Task<PeldedexUpdatePreparationResult> PrepareAsync(string expectedApplyToken, CancellationToken cancellationToken)
    {
        // Checked before taking the gate, so a checker without paths fails at once and never
        // blocks a concurrent check.
        if (_paths is null)
        {
            throw new InvalidOperationException("This update checker has no portable staging root.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CheckedCandidate? candidate = _candidate;
            // A preparation fails when no candidate exists, when more than 15 minutes have passed
            // since the check, or when the token differs. A null token fails the comparison.
            if (candidate is null ||
                _timeProvider.GetUtcNow() - candidate.CheckedAtUtc > CandidateLifetime ||
                !FixedTimeEquals(expectedApplyToken, candidate.ApplyToken))
            {
                throw new InvalidOperationException("The checked Peldedex update expired or changed. Check for updates again.");
            }

            // One identifier names the package file, the apply request file and the runner
            // directory, so the three artifacts of a preparation can be matched.
            Guid requestId = Guid.NewGuid();
            string staging = _paths.ResolveRootRelative("Updates/Staging");
            Directory.CreateDirectory(staging);
            // The staging directory is checked after creation, so the check sees the real
            // directory. The walk rejects a reparse point anywhere from staging up to the root.
            EnsurePlainDirectory(staging);
            string packagePath = Path.Combine(staging,
                $"Peldedex-{candidate.Verified.Version.ToString(3)}-{requestId:N}.zip");
            // The package is written under a .tmp name and gets its final name only after the hash
            // matches. The finally block then removes the temporary file whether the download
            // failed or the move already took it.
            string temporaryPackage = packagePath + ".tmp";
            long packageBytes;
            try
            {
                (packageBytes, string actualHash) = await DownloadPackageAsync(
                    candidate.Verified.PackageUri,
                    temporaryPackage,
                    cancellationToken).ConfigureAwait(false);
                // The computed hash is lower-case hex and compared ordinally, so the manifest
                // value matches only if it is in the same lower-case form.
                if (!string.Equals(actualHash, candidate.Verified.Manifest.PackageSha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The downloaded Peldedex package hash did not match its signed manifest.");
                }
                // The move does not overwrite, and the name includes the request GUID, so an
                // existing file with that name makes it throw instead of being replaced.
                File.Move(temporaryPackage, packagePath);
            }
            finally
            {
                TryDelete(temporaryPackage);
            }

            var request = new PeldedexUpdateApplyRequest(
                3,
                requestId,
                _timeProvider.GetUtcNow(),
                candidate.Verified.Manifest,
                packagePath,
                _endpoint.ManifestUri.AbsoluteUri,
                _endpoint.PackageBaseUri.AbsoluteUri,
                _currentVersion,
                packageBytes);
            string requestPath = Path.Combine(staging, $"apply-{requestId:N}.json");
            byte[] requestBytes = JsonSerializer.SerializeToUtf8Bytes(request, PeldedexJson.Options);
            // The same write-then-rename pattern applies here: the request file appears under its
            // final name only when fully written.
            string temporaryRequest = requestPath + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(temporaryRequest, requestBytes, cancellationToken).ConfigureAwait(false);
                File.Move(temporaryRequest, requestPath);
            }
            finally { TryDelete(temporaryRequest); }

            // The runner is copied last. If the copy throws, the package and request file stay in
            // staging and the candidate is kept, so a retry with the same token downloads again
            // under a new identifier.
            string runnerPath = CopyUpdaterRunner(requestId);
            // Clearing the candidate makes each apply token usable for at most one successful
            // preparation.
            _candidate = null;
            return new PeldedexUpdatePreparationResult(candidate.Verified.Version.ToString(3), runnerPath, requestPath);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The HttpClient is disposed only when this instance created it, as CreateDefault does.
    /// </summary>
    public void Dispose()
    {
        _gate.Dispose();
        if (_ownsHttpClient) { _httpClient.Dispose(); }
    }

    private PeldedexUpdateCheckResult Unavailable(DateTimeOffset checkedAtUtc, string summary) =>
        new(PeldedexUpdateAvailability.Unavailable, _currentVersion, null, _endpoint.ManifestUri.AbsoluteUri, checkedAtUtc, summary, false, null);

    private static bool IsJsonMediaType(string? mediaType) =>
        string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
        mediaType?.StartsWith("application/", StringComparison.OrdinalIgnoreCase) == true &&
        mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The declared length rejects an oversized body before any read. The running count catches
    /// bodies without a length header or with one that understates the size. For example, a
    /// declared length of 70,000 bytes throws at once.
    /// </summary>
    private static async Task<byte[]> ReadBoundedContentAsync(HttpContent content, CancellationToken cancellationToken)
    {
        long? declaredLength = content.Headers.ContentLength;
        if (declaredLength is < 0 or > MaximumManifestBytes)
        {
            throw new InvalidDataException("The update manifest is too large.");
        }

        await using Stream input = await content.ReadAsStreamAsync(cancellationToken);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) { break; }
            // The check runs before writing, so the buffer never holds more than 65,536 bytes.
            if (output.Length + read > MaximumManifestBytes)
            {
                throw new InvalidDataException("The update manifest is too large.");
            }
            output.Write(buffer, 0, read);
        }
        if (output.Length == 0)
        {
            throw new InvalidDataException("The update manifest is empty.");
        }
        return output.ToArray();
    }

    /// <summary>
    /// Streams the package straight to disk while computing SHA-256 over the same bytes. Returns
    /// the byte count and the lower-case hex hash.
    /// </summary>
    private async Task<(long PackageBytes, string PackageSha256)> DownloadPackageAsync(
        Uri packageUri,
        string destination,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, packageUri);
        request.Headers.Accept.ParseAdd("application/zip");
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.UserAgent.ParseAdd("Peldedex/" + _currentVersion);

        using HttpResponseMessage response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        Uri? finalUri = response.RequestMessage?.RequestUri;
        // A null Content-Length matches neither pattern, so a missing length passes here and the
        // loop enforces the cap instead. A declared 0 or anything over 512 MiB is refused.
        if (response.StatusCode != HttpStatusCode.OK ||
            finalUri is null ||
            !string.Equals(finalUri.AbsoluteUri, packageUri.AbsoluteUri, StringComparison.Ordinal) ||
            response.Content.Headers.ContentLength is < 1 or > MaximumPackageBytes)
        {
            throw new InvalidDataException("The signed Peldedex package endpoint did not return an approved bounded file.");
        }

        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // CreateNew throws if the file already exists. WriteThrough asks the OS to write each
        // block to disk without lazy caching.
        await using FileStream output = new(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            128 * 1024,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[128 * 1024];
        long total = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) { break; }
            total += read;
            // The total is checked before hashing and writing, so no chunk beyond the cap reaches
            // the file.
            if (total > MaximumPackageBytes)
            {
                throw new InvalidDataException("The Peldedex update package is too large.");
            }
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // A declared length must equal the bytes received. For example, 1,000 declared but 900
        // read throws even though the stream ended normally.
        if (response.Content.Headers.ContentLength is long declaredLength && total != declaredLength)
        {
            throw new InvalidDataException("The Peldedex update package length changed during download.");
        }
        return (total, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    /// <summary>
    /// Copies the App/Updater tree into a fresh per-request runner directory. It rejects linked
    /// files, more than 128 files, or more than 128 MiB in total, and returns the path of the
    /// copied updater executable.
    /// </summary>
    private string CopyUpdaterRunner(Guid requestId)
    {
        string source = _paths!.ResolveRootRelative("App/Updater");
        EnsurePlainDirectory(source);
        string destination = _paths.ResolveRootRelative($"Updates/Runner/{requestId:N}");
        if (Directory.Exists(destination))
        {
            throw new IOException("The updater runner destination already exists.");
        }

        Directory.CreateDirectory(destination);
        int fileCount = 0;
        long totalBytes = 0;
        foreach (string path in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var info = new FileInfo(path);
            // The counters grow before they are compared, so the 129th file, or the file that
            // pushes the total past 134,217,728 bytes, throws. A reparse-point file throws before
            // it is counted.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                ++fileCount > 128 ||
                (totalBytes += info.Length) > 128L * 1024L * 1024L)
            {
                throw new InvalidDataException("The updater runner payload is invalid.");
            }
            string relative = Path.GetRelativePath(source, path);
            string target = Path.GetFullPath(Path.Combine(destination, relative));
            // Appending the separator stops a sibling such as "{id}x" from passing the prefix
            // test. The comparison ignores case.
            if (!target.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The updater runner path escaped staging.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(path, target, overwrite: false);
        }
        string executable = Path.Combine(destination, "Peldedex.Updater.exe");
        // The executable must be at the top of the copied tree. Its absence is found only after
        // all files have been copied.
        if (!File.Exists(executable)) { throw new FileNotFoundException("The packaged updater executable is missing."); }
        return executable;
    }

    /// <summary>
    /// Walks from the resolved directory through every parent up to the root, rejecting a reparse
    /// point at any level.
    /// </summary>
    private static void EnsurePlainDirectory(string path)
    {
        var info = new DirectoryInfo(Path.GetFullPath(path));
        if (!info.Exists) { throw new DirectoryNotFoundException("The updater directory is missing."); }
        while (info is not null)
        {
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Updater paths must not traverse links.");
            }
            info = info.Parent;
        }
    }

    /// <summary>
    /// A null left side returns false. Otherwise the byte comparison takes the same time wherever
    /// the inputs first differ, and inputs of different lengths compare unequal.
    /// </summary>
    private static bool FixedTimeEquals(string left, string right) =>
        left is not null && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(left),
            System.Text.Encoding.UTF8.GetBytes(right));

    /// <summary>
    /// Cleanup runs inside finally blocks. Swallowing these errors keeps a failed delete from
    /// replacing the exception that is already propagating.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The single pending update from the last successful check: the verified manifest, the token
    /// the caller must return and the check time the lifetime is measured from.
    /// </summary>
    private sealed record CheckedCandidate(
        PeldedexVerifiedUpdateManifest Verified,
        string ApplyToken,
        DateTimeOffset CheckedAtUtc);
}

/// <summary>
/// Stands in for the real checker when the configured endpoint has no value. It sends no requests,
/// reports the configured display URI, and works out the current version the same way CreateDefault
/// does.
/// </summary>
internal sealed class InvalidConfiguredPeldedexUpdateChecker : IPeldedexUpdateChecker
{
    private readonly TimeProvider _timeProvider;
    private readonly string _displayUri;
    private readonly string _currentVersion;

    public InvalidConfiguredPeldedexUpdateChecker(TimeProvider timeProvider, string displayUri)
    {
        _timeProvider = timeProvider;
        _displayUri = displayUri;
        _currentVersion = PeldedexUpdateManifestValidator
            .ParseReleaseVersion(typeof(PeldedexUpdateChecker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0")
            .ToString(3);
    }

    public Task<PeldedexUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // Honors cancellation before building the result, matching how the real checker throws on
        // a cancelled caller.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new PeldedexUpdateCheckResult(
            PeldedexUpdateAvailability.Unavailable,
            _currentVersion,
            null,
            _displayUri,
            _timeProvider.GetUtcNow(),
            "The configured Peldedex update endpoint is invalid. No network request was sent and no package was downloaded or applied.",
            false,
            null));
    }

    /// <summary>
    /// Returns a faulted task instead of throwing, so the exception surfaces when the caller
    /// awaits, as it would from the asynchronous checker.
    /// </summary>
    public Task<PeldedexUpdatePreparationResult> PrepareAsync(string expectedApplyToken, CancellationToken cancellationToken) =>
        Task.FromException<PeldedexUpdatePreparationResult>(new InvalidOperationException("The configured Peldedex update endpoint is invalid."));
}
