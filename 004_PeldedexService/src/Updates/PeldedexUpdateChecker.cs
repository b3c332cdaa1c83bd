/*
 * Checks a signed release manifest over HTTPS and, when a newer release may be installed, keeps it
 * as a candidate together with a random apply token. PrepareAsync later redeems that token: it
 * downloads the package into staging, checks its SHA-256 against the manifest, writes an apply
 * request JSON and copies the updater runner beside it. CheckAsync and PrepareAsync share
 * _candidate and LastDownloadMark, and a single-permit semaphore keeps them from overlapping. A
 * successful check must come first, and its token must be used within the candidate lifetime. When
 * the configured endpoint has no usable value, CreateDefault returns a fallback checker that sends
 * no request and always reports the feed as unavailable.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using Peldedex.Core.Serialization;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Peldedex.Core.Licensing;

namespace Peldedex.Service.Updates;

/// <summary>Checks and prepares Peldedex updates over bounded HTTPS.</summary>
internal sealed class PeldedexUpdateChecker : IPeldedexUpdateChecker
{
    /// <summary>
    /// Manifest cap of 65,536 bytes, enforced against the declared Content-Length and again while
    /// the body is read.
    /// </summary>
    internal const int MaximumManifestBytes = 64 * 1024;
    /// <summary>
    /// Package cap of 536,870,912 bytes, enforced against Content-Length and again on the bytes
    /// actually streamed.
    /// </summary>
    internal const long MaximumPackageBytes = 512L * 1024 * 1024;
    internal static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// A candidate older than this is refused by PrepareAsync, so its token is only good for 15
    /// minutes after the check.
    /// </summary>
    private static readonly TimeSpan CandidateLifetime = TimeSpan.FromMinutes(15);
    internal const string UpdateRefusedMessage =
        "peldedex.example did not let this PC download the update. " +
        "Updating the full Peldedex needs a valid licence. Nothing was changed.";
    // The opaque mark read off the last successfully downloaded update.
    internal string? LastDownloadMark { get; private set; }
    /// <summary>
    /// One permit, so a check and a preparation never run at the same time and cannot race on
    /// _candidate or LastDownloadMark.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HttpClient _httpClient;
    private readonly TimeProvider _timeProvider;
    private readonly string _currentVersion;
    private readonly Version _parsedCurrentVersion;
    private readonly PeldedexUpdateEndpoint _endpoint;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Dispose releases the HttpClient only when this is true; CreateDefault passes true because it
    /// built the client itself.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly PeldedexPaths? _paths;
    private readonly IPeldedexUpdateManifestTrust _trust;
    private readonly IPeldedexCaRequestSigner? _licenceProof;
    private readonly Func<bool>? _hasLicence;
    /// <summary>
    /// Set only by a check that found a downloadable newer release. It is cleared when the feed is
    /// current, when a licence is missing, or after a successful preparation; a failed preparation
    /// leaves it in place.
    /// </summary>
    private CheckedCandidate? _candidate;

    internal PeldedexUpdateChecker(
        HttpClient httpClient,
        TimeProvider timeProvider,
        string currentVersion,
        TimeSpan? timeout = null,
        bool ownsHttpClient = false,
        PeldedexUpdateEndpoint? endpoint = null,
        PeldedexPaths? paths = null,
        IPeldedexUpdateManifestTrust? trust = null,
        IPeldedexCaRequestSigner? licenceProof = null,
        Func<bool>? hasLicence = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(timeProvider);
        _httpClient = httpClient;
        _timeProvider = timeProvider;
        // The parsed value is used for version comparison, and the three-part string for the
        // User-Agent and every result.
        _parsedCurrentVersion = PeldedexUpdateManifestValidator.ParseReleaseVersion(currentVersion);
        _currentVersion = _parsedCurrentVersion.ToString(3);
        _endpoint = endpoint ?? PeldedexUpdateEndpoint.CreateDefault();
        _timeout = timeout ?? DefaultTimeout;
        _ownsHttpClient = ownsHttpClient;
        _paths = paths;
        _trust = trust ?? PeldedexNativeUpdateManifestTrust.Instance;
        _licenceProof = licenceProof;
        _hasLicence = hasLicence;
        // Runs after the fields are assigned; the allowed range excludes zero and includes 15
        // seconds, so the 5-second default passes.
        if (_timeout <= TimeSpan.Zero || _timeout > TimeSpan.FromSeconds(15)) throw new ArgumentOutOfRangeException(nameof(timeout), "The update check timeout must be between zero and 15 seconds.");
    }

    /// <summary>Creates the production HTTPS checker.</summary>
    public static IPeldedexUpdateChecker CreateDefault(
        TimeProvider timeProvider,
        IPeldedexUpdateEndpoint? configuredEndpoint = null,
        PeldedexPaths? paths = null,
        IPeldedexCaRequestSigner? licenceProof = null,
        Func<bool>? hasLicence = null)
    {
        // An endpoint that is configured but has no value gets the network-free fallback instead
        // of an HTTP checker.
        if (configuredEndpoint is not null && configuredEndpoint.Value is null)
            return new InvalidConfiguredPeldedexUpdateChecker(timeProvider, configuredEndpoint.DisplayUri);
        // Redirects are off, and both request paths also compare the final request URI with the
        // one they asked for. The client timeout is infinite because CheckCoreAsync applies its
        // own per-call timeout through a linked token.
        HttpClient client = new(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(3),
            MaxConnectionsPerServer = 1,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            UseCookies = false
        }) { Timeout = Timeout.InfiniteTimeSpan };
        // Only done when a portable root is given, since the mark needs a place on disk.
        if (paths is not null) PeldedexDownloadMark.KeepBesideApp(paths);
        // An assembly with no version falls back to "0.0.0", which is then parsed like any other
        // release version.
        string version = typeof(PeldedexUpdateChecker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        return new PeldedexUpdateChecker(client, timeProvider, version, ownsHttpClient: true, endpoint: configuredEndpoint?.Value, paths: paths, trust: null, licenceProof: licenceProof, hasLicence: hasLicence);
    }

    /// <summary>Fetches, signature-validates, compares, and records the latest release.</summary>
    public async Task<PeldedexUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // If cancellation happens while waiting, the exception is raised before the try block, so
        // no permit is released that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return await CheckCoreAsync(cancellationToken).ConfigureAwait(false); }
        finally { _gate.Release(); }
    }

    private async Task<PeldedexUpdateCheckResult> CheckCoreAsync(CancellationToken cancellationToken)
    {
        // Taken before any network work, so failures and timeouts report when the check started.
        DateTimeOffset checkedAtUtc = _timeProvider.GetUtcNow();
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, _endpoint.ManifestUri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // No-cache headers ask intermediaries not to serve a stale manifest.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true, MaxAge = TimeSpan.Zero };
            request.Headers.Pragma.ParseAdd("no-cache");
            request.Headers.UserAgent.ParseAdd("Peldedex/" + _currentVersion);

            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked token fires on caller cancellation or after _timeout; the catch filters
            // below tell the two apart.
            timeout.CancelAfter(_timeout);
            using HttpResponseMessage response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Compares the URI the response actually came from with the pinned manifest address.
            if (!PeldedexUpdateManifestValidator.IsExactManifestUri(response.RequestMessage?.RequestUri, _endpoint))
                return Unavailable(checkedAtUtc, "The update feed redirected away from its pinned manifest address. No package was downloaded or applied.");
            if (response.StatusCode != HttpStatusCode.OK)
                return Unavailable(checkedAtUtc, "The Peldedex update feed is unavailable. No package was downloaded or applied.");
            if (!IsJsonMediaType(response.Content.Headers.ContentType?.MediaType))
                return Unavailable(checkedAtUtc, "The update feed did not return a JSON manifest. No package was downloaded or applied.");
            // The body is read with the same timeout token, so a slow body also ends in the
            // timeout result.
            byte[] manifest = await ReadBoundedContentAsync(response.Content, timeout.Token).ConfigureAwait(false);
            // A failure here that throws one of the exception types caught below becomes an
            // Unavailable result; other exception types propagate.
            PeldedexVerifiedUpdateManifest verified = PeldedexUpdateManifestCodec.VerifyAndParse(manifest, _trust, _endpoint);
            string available = verified.Version.ToString(3);
            // An equal or older feed version counts as current, e.g. running 2.1.0 and a feed of
            // 2.1.0 gives CompareTo 0. Any earlier candidate is dropped.
            if (verified.Version.CompareTo(_parsedCurrentVersion) <= 0)
            {
                _candidate = null;
                return new(PeldedexUpdateAvailability.Current, _currentVersion, available, _endpoint.ManifestUri.AbsoluteUri, checkedAtUtc, "Peldedex " + _currentVersion + " is current according to the signed update feed.", false, null);
            }
            // A newer release exists, but a full install may not apply it without a valid licence:
            // say so, and keep nothing to apply, rather than offering a download that would be refused.
            if (_endpoint.RequiresLicence && !HasLicence)
            {
                _candidate = null;
                return new(PeldedexUpdateAvailability.Available, _currentVersion, available, _endpoint.ManifestUri.AbsoluteUri, checkedAtUtc, NeedsLicenceSummary(available), false, null);
            }
            // 32 random bytes become a 64-character lowercase hex token.
            string applyToken = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
            // Replacing the candidate makes any token from an earlier check stop working.
            _candidate = new(verified, applyToken, checkedAtUtc);
            return new(PeldedexUpdateAvailability.Available, _currentVersion, available, _endpoint.ManifestUri.AbsoluteUri, checkedAtUtc, "Signed Peldedex " + available + " is available and ready to download.", true, applyToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation that the caller did not request can only come from the linked timeout,
            // so it is reported as Unavailable; the caller's own cancellation is rethrown.
            return Unavailable(checkedAtUtc, "The Peldedex update feed did not respond before the short safety timeout. No package was downloaded or applied.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception) when (exception is HttpRequestException or IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Only these four exception types are turned into an Unavailable result; anything else
            // escapes to the caller.
            return Unavailable(checkedAtUtc, "The Peldedex update manifest could not be safely validated. No package was downloaded or applied.");
        }
    }

    /// <summary>
    /// A licence counts only when a signer exists and the callback returns true; a missing callback
    /// means no licence.
    /// </summary>
    private bool HasLicence => _licenceProof is not null && (_hasLicence?.Invoke() ?? false);

    internal static string NeedsLicenceSummary(string version) =>
        "Peldedex " + version + " is available. Updating the full Peldedex needs a licence: enter your licence code, then check again.";

    /// <summary>Downloads, hash-verifies, stages, and returns an opaque apply token.</summary>
    public async Task<PeldedexUpdatePreparationResult> PrepareAsync(string expectedApplyToken, CancellationToken cancellationToken)
    {
        // Thrown before the gate is taken, so nothing needs releasing.
        if (_paths is null) throw new InvalidOperationException("This update checker has no portable staging root.");
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CheckedCandidate? candidate = _candidate;
            // Example: a check at 10:00 and a prepare at 10:16 is 16 minutes, which is over 15, so
            // it is refused; exactly 15 minutes still passes. The token comparison takes fixed
            // time, and a null token never matches.
            if (candidate is null || _timeProvider.GetUtcNow() - candidate.CheckedAtUtc > CandidateLifetime || !FixedTimeEquals(expectedApplyToken, candidate.ApplyToken))
                throw new InvalidOperationException("The checked Peldedex update expired or changed. Check for updates again.");
            // One id ties together the package file name, the apply request file and the runner
            // directory.
            Guid requestId = Guid.NewGuid();
            string staging = _paths.ResolveRootRelative("Updates/Staging");
            Directory.CreateDirectory(staging);
            // The staging directory is created first, then rejected if its path goes through
            // links.
            EnsurePlainDirectory(staging);
            string packagePath = Path.Combine(staging, $"Peldedex-{candidate.Verified.Version.ToString(3)}-{requestId:N}.zip");
            // The package is written under a .tmp name and renamed only after its hash matches.
            // The finally below removes the temporary file whenever the work stops early.
            string temporaryPackage = packagePath + ".tmp";
            try
            {
                (long size, string hash) = await DownloadPackageAsync(candidate.Verified.PackageUri, temporaryPackage, cancellationToken).ConfigureAwait(false);
                // The computed hash is lowercase hex and compared ordinally, so the manifest's
                // hash must also be lowercase hex to match.
                if (!string.Equals(hash, candidate.Verified.Manifest.PackageSha256, StringComparison.Ordinal)) throw new InvalidDataException("The downloaded Peldedex package hash did not match its signed manifest.");
                File.Move(temporaryPackage, packagePath);
                // The mark read during the download is kept on disk only after the package has
                // passed its hash check.
                if (LastDownloadMark is not null) PeldedexDownloadMark.Keep(_paths, LastDownloadMark);
                PeldedexUpdateApplyRequest applyRequest = new(
                    3,
                    requestId,
                    _timeProvider.GetUtcNow(),
                    candidate.Verified.Manifest,
                    packagePath,
                    _endpoint.ManifestUri.AbsoluteUri,
                    _endpoint.PackageBaseUri.AbsoluteUri,
                    _currentVersion,
                    size);
                // The request JSON is written to a .tmp file and moved into place, so the final
                // name never holds a partly written file.
                string requestPath = Path.Combine(staging, $"apply-{requestId:N}.json");
                byte[] requestBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(applyRequest, PeldedexJson.Options);
                string temporaryRequest = requestPath + ".tmp";
                try { await File.WriteAllBytesAsync(temporaryRequest, requestBytes, cancellationToken).ConfigureAwait(false); File.Move(temporaryRequest, requestPath); }
                finally { TryDelete(temporaryRequest); }
                // The runner is copied only after the package and the request are both in place.
                string runner = CopyUpdaterRunner(requestId);
                // Clearing the candidate after full success makes each apply token single-use.
                _candidate = null;
                return new(candidate.Verified.Version.ToString(3), runner, requestPath);
            }
            finally { TryDelete(temporaryPackage); }
        }
        finally { _gate.Release(); }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing the semaphore makes later CheckAsync or PrepareAsync calls on this instance
        // fail.
        _gate.Dispose();
        if (_ownsHttpClient) _httpClient.Dispose();
    }

    private PeldedexUpdateCheckResult Unavailable(DateTimeOffset checkedAtUtc, string summary) =>
        new(PeldedexUpdateAvailability.Unavailable, _currentVersion, null, _endpoint.ManifestUri.AbsoluteUri, checkedAtUtc, summary, false, null);

    /// <summary>
    /// Accepts application/json or any application/...+json type, ignoring case; e.g.
    /// application/vnd.feed+json passes, while text/json and a missing type fail. &amp;&amp; binds
    /// tighter than ||.
    /// </summary>
    private static bool IsJsonMediaType(string? mediaType) =>
        string.Equals(mediaType, "application/json", StringComparison.OrdinalIgnoreCase) ||
        mediaType?.StartsWith("application/", StringComparison.OrdinalIgnoreCase) == true &&
        mediaType.EndsWith("+json", StringComparison.OrdinalIgnoreCase);

    private static async Task<byte[]> ReadBoundedContentAsync(HttpContent content, CancellationToken cancellationToken)
    {
        // With no Content-Length the pattern is false, so the body is still read and the loop
        // below enforces the cap.
        if (content.Headers.ContentLength is < 0 or > MaximumManifestBytes) throw new InvalidDataException("The update manifest is too large.");
        await using Stream input = await content.ReadAsStreamAsync(cancellationToken);
        using MemoryStream output = new();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            // Checked before writing; e.g. 65,000 bytes held plus an 8,192-byte read gives 73,192,
            // which is over 65,536, so it throws.
            if (output.Length + read > MaximumManifestBytes) throw new InvalidDataException("The update manifest is too large.");
            output.Write(buffer, 0, read);
        }
        // A body of zero bytes is rejected rather than handed to the parser.
        if (output.Length == 0) throw new InvalidDataException("The update manifest is empty.");
        return output.ToArray();
    }

    internal async Task<(long Size, string Sha256)> DownloadPackageAsync(Uri packageUri, string destination, CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await SendPackageRequestAsync(packageUri, cancellationToken).ConfigureAwait(false);
        // On a licensed endpoint, 401 or 403 becomes the refusal message; PrepareAsync does not
        // catch it, so it reaches its caller.
        if (_endpoint.RequiresLicence &&
            (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden))
        {
            throw new InvalidOperationException(UpdateRefusedMessage);
        }
        // Reset on every download so a mark from an earlier response is never persisted by
        // PrepareAsync.
        LastDownloadMark = _endpoint.RequiresLicence && response.StatusCode == HttpStatusCode.OK
            ? PeldedexDownloadMark.Read(response)
            : null;
        // Requires 200, the exact requested URI, and a declared length from 1 byte to the cap. A
        // missing Content-Length passes this test but fails the length check after streaming,
        // because a long never equals null.
        if (response.StatusCode != HttpStatusCode.OK ||
            !string.Equals(response.RequestMessage?.RequestUri?.AbsoluteUri, packageUri.AbsoluteUri, StringComparison.Ordinal) ||
            response.Content.Headers.ContentLength is < 1 or > MaximumPackageBytes)
            throw new InvalidDataException("The signed Peldedex package endpoint did not return an approved bounded file.");
        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // CreateNew fails if the file already exists; WriteThrough asks for writes to reach the
        // disk.
        await using FileStream output = new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[128 * 1024];
        long length = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            length += read;
            // The running total is checked before hashing and writing, so no bytes beyond the cap
            // are stored.
            if (length > MaximumPackageBytes) throw new InvalidDataException("The Peldedex update package is too large.");
            hash.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        // Flushed before the length check and before the caller renames the file.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // The streamed byte count must equal the declared Content-Length exactly.
        if (length != response.Content.Headers.ContentLength) throw new InvalidDataException("The Peldedex update package length changed during download.");
        return (length, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }

    private async Task<HttpResponseMessage> SendPackageRequestAsync(Uri packageUri, CancellationToken cancellationToken)
    {
        // Makes at most two attempts: only attempt 0 can retry, and any response to attempt 1 is
        // returned as it is.
        for (int attempt = 0; ; attempt++)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, packageUri);
            request.Headers.Accept.ParseAdd("application/zip");
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            request.Headers.UserAgent.ParseAdd("Peldedex/" + _currentVersion);
            // Each attempt builds and signs a fresh request; on a licensed endpoint, a missing
            // signer or a failed signature ends with the refusal message.
            if (_endpoint.RequiresLicence &&
                (_licenceProof is null ||
                !await _licenceProof.SignAsync(request, cancellationToken).ConfigureAwait(false)))
                throw new InvalidOperationException(UpdateRefusedMessage);
            HttpResponseMessage response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // Retries only a first 401 whose declared body is 1 to 4,096 bytes and that the signer
            // accepts for a retry. _licenceProof is non-null here, because the check above would
            // already have thrown.
            if (attempt == 0 && _endpoint.RequiresLicence &&
                response.StatusCode == HttpStatusCode.Unauthorized &&
                response.Content.Headers.ContentLength is > 0 and <= 4096 &&
                _licenceProof!.ShouldRetry(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)))
            {
                // The first response is disposed before the retry; the request is disposed by its
                // using when the iteration ends.
                response.Dispose();
                continue;
            }
            return response;
        }
    }

    private string CopyUpdaterRunner(Guid requestId)
    {
        // Copies App/Updater into a fresh Updates/Runner/{id} directory, so a running updater
        // never runs from the installed app folder.
        string source = _paths!.ResolveRootRelative("App/Updater");
        EnsurePlainDirectory(source);
        string destination = _paths.ResolveRootRelative($"Updates/Runner/{requestId:N}");
        // An existing destination is an error rather than being merged into.
        if (Directory.Exists(destination)) throw new IOException("The updater runner destination already exists.");
        Directory.CreateDirectory(destination);
        int files = 0;
        long total = 0;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            FileInfo info = new(file);
            // Rejects any reparse point, a 129th file, or a running total over 134,217,728 bytes.
            // The counters grow before they are compared.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || ++files > 128 || (total += info.Length) > 128L * 1024 * 1024)
                throw new InvalidDataException("The updater runner payload is invalid.");
            string relative = Path.GetRelativePath(source, file);
            string target = Path.GetFullPath(Path.Combine(destination, relative));
            // Each resolved target must lie inside the destination directory; the prefix test
            // ignores case.
            if (!target.StartsWith(destination + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The updater runner path escaped staging.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // overwrite: false means a clash fails instead of replacing a file.
            File.Copy(file, target, overwrite: false);
        }
        string runner = Path.Combine(destination, "Peldedex.Updater.exe");
        // The copy counts as valid only if it contains the updater executable.
        if (!File.Exists(runner)) throw new FileNotFoundException("The packaged updater executable is missing.");
        return runner;
    }

    private static void EnsurePlainDirectory(string path)
    {
        // The path is normalised to a full path before its existence and link checks.
        DirectoryInfo info = new(Path.GetFullPath(path));
        if (!info.Exists) throw new DirectoryNotFoundException("The updater directory is missing.");
        // Any result other than PathCheck.Plain is rejected.
        if (PathSafety.CheckAncestry(info.FullName, MissingPathComponent.Skip, true, FileAttributes.ReparsePoint) != PathCheck.Plain)
            throw new InvalidDataException("Updater paths must not traverse links.");
    }

    /// <summary>
    /// CryptographicOperations.FixedTimeEquals returns false when the lengths differ; equal-length
    /// inputs are compared without an early exit.
    /// </summary>
    private static bool FixedTimeEquals(string? left, string right) =>
        left is not null && CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(left), System.Text.Encoding.UTF8.GetBytes(right));
    /// <summary>
    /// Used in finally blocks; I/O and access errors are swallowed so cleanup cannot hide the
    /// original exception. File.Delete does not throw when the file is already gone.
    /// </summary>
    private static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    /// <summary>
    /// The verified manifest, its single-use token and the time it was checked, kept together so
    /// PrepareAsync can test the lifetime and the token.
    /// </summary>
    private sealed record CheckedCandidate(PeldedexVerifiedUpdateManifest Verified, string ApplyToken, DateTimeOffset CheckedAtUtc);
}

/// <summary>Stable non-HTTP checker used only when the compiled feed endpoint is invalid.</summary>
internal sealed class InvalidConfiguredPeldedexUpdateChecker(TimeProvider timeProvider, string displayUri) : IPeldedexUpdateChecker
{
    private readonly TimeProvider _timeProvider = timeProvider;
    private readonly string _displayUri = displayUri;
    /// <summary>
    /// The version is derived the same way CreateDefault derives it, so both checkers report the
    /// same current version.
    /// </summary>
    private readonly string _currentVersion = PeldedexUpdateManifestValidator.ParseReleaseVersion(typeof(PeldedexUpdateChecker).Assembly.GetName().Version?.ToString(3) ?? "0.0.0").ToString(3);
    public Task<PeldedexUpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
    {
        // Still honours cancellation, even though no work is done.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new PeldedexUpdateCheckResult(PeldedexUpdateAvailability.Unavailable, _currentVersion, null, _displayUri, _timeProvider.GetUtcNow(), "The configured Peldedex update endpoint is invalid. No network request was sent and no package was downloaded or applied.", false, null));
    }
    /// <summary>
    /// Returns a faulted task instead of throwing synchronously, so callers see the failure when
    /// they await.
    /// </summary>
    public Task<PeldedexUpdatePreparationResult> PrepareAsync(string expectedApplyToken, CancellationToken cancellationToken) =>
        Task.FromException<PeldedexUpdatePreparationResult>(new InvalidOperationException("The configured Peldedex update endpoint is invalid."));
}
