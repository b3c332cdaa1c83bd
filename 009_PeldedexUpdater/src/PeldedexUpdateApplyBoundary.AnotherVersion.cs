/*
 * Verifies a staged, signed update request, then replaces the App, Docs and Tools directories and
 * the top-level files of a portable installation, or puts a retained rollback copy back in their
 * place. InspectAsync and ApplyAsync share LoadVerifiedRequestAsync, which finds the portable root
 * and checks the request path, the envelope, the signature, the package length and SHA-256, and
 * the installed Desktop version. ApplyAsync and RollbackAsync then hold a retention lease and wait
 * for this installation's Desktop, Service and Web processes to exit. Next they move the current
 * content aside, move the replacement in, check the Desktop file version and start Desktop. If a
 * step fails after the moves begin, the recorded moves are undone in reverse order and the
 * exception is rethrown, so the entry points return an unsuccessful result and write a line to
 * Logs/Peldedex.Updater.log.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Updates;

namespace Peldedex.Updater;

internal static class PeldedexUpdateApplyBoundary
{
    /// <summary>
    /// Upper bound, in bytes, on the request JSON file that ReadRequestAsync accepts. 65536 bytes
    /// is 64 KiB; a file of 65537 bytes is rejected before any of it is read.
    /// </summary>
    internal const int MaximumRequestBytes = 65536;
    /// <summary>
    /// A request whose CreatedAtUtc is more than 15 minutes older than the TimeProvider's current
    /// time is rejected by ValidateRequest as expired.
    /// </summary>
    internal static readonly TimeSpan MaximumRequestAge = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Runs the same verification as ApplyAsync without taking a lease, waiting for processes or
    /// moving files, and reports the outcome as flags rather than throwing.
    /// </summary>
    internal static async Task<PeldedexUpdateApplyInspection> InspectAsync(
        string requestPath,
        TimeProvider timeProvider,
        CancellationToken cancellationToken,
        string? trustedPortableRoot = null)
    {
        // Checked outside the try, so a null provider throws to the caller instead of being
        // reported as an invalid request.
        ArgumentNullException.ThrowIfNull(timeProvider);
        try
        {
            // The validated value is discarded, because reaching the next line without an
            // exception is the whole result.
            await LoadVerifiedRequestAsync(requestPath, timeProvider, cancellationToken, trustedPortableRoot).ConfigureAwait(false);
            return new PeldedexUpdateApplyInspection(
                IsValid: true,
                SignatureAndHashVerified: true,
                ApplyBoundaryReady: true,
                Summary: "The update request, publisher signature, package hash, and installed-version boundary are valid. No files were changed during inspection.");
        }
        catch (Exception exception) when (
            exception is ArgumentException or IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Only the listed exception types become an invalid result. FileNotFoundException
            // counts here because it derives from IOException. Any other type, including
            // OperationCanceledException and UnauthorizedAccessException, propagates to the
            // caller.
            return new PeldedexUpdateApplyInspection(
                IsValid: false,
                SignatureAndHashVerified: false,
                ApplyBoundaryReady: false,
                Summary: "The update request is invalid or unsafe. No package was trusted and no files were changed.");
        }
    }

    /// <summary>
    /// The entry point for a full update. A failure other than cancellation is logged when possible
    /// and returned as IsCompleted false, so a caller sees cancellation only as an exception.
    /// </summary>
    internal static async Task<PeldedexUpdateApplyResult> ApplyAsync(
        string requestPath,
        TimeProvider timeProvider,
        CancellationToken cancellationToken,
        string? trustedPortableRoot = null,
        Action<PeldedexUpdaterProgress>? progress = null)
    {
        // Stays null until the portable root is known, so a failure during verification returns a
        // result without trying to write a log.
        string? logPath = null;
        try
        {
            var validated = await LoadVerifiedRequestAsync(requestPath, timeProvider, cancellationToken, trustedPortableRoot).ConfigureAwait(false);
            // ToString(3) gives major.minor.build, the same form that ReadCompanionVersion
            // produces; for example, version 2.4.1 prints as "2.4.1".
            Report(progress, 5, "Preparing signed update", $"Updating Peldedex {validated.Request.ExpectedCurrentVersion} → {validated.VerifiedManifest.Version.ToString(3)}.");
            logPath = Path.Combine(validated.PortableRoot, "Logs", "Peldedex.Updater.log");
            // The lease is taken before anything is written under the root and, through using var,
            // is held until the method returns, so it also covers the prune step at the end.
            using var applyLease = PeldedexUpdateRetention.AcquireLease(validated.PortableRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            await AppendLogAsync(logPath, "Preparing Peldedex " + validated.VerifiedManifest.Version.ToString(3) + " update.").ConfigureAwait(false);

            Report(progress, 10, "Closing Peldedex components", "Waiting for Peldedex Desktop, Service, and Web to close safely…");
            // Runs before any move, because Directory.Move on App fails or misbehaves while
            // executables under it are still running. A TimeoutException from the wait becomes a
            // failed result in the catch below.
            await WaitForCompanionsAsync(validated.PortableRoot, cancellationToken, progress).ConfigureAwait(false);
            var result = await ApplyPackageAsync(validated, logPath, cancellationToken, progress).ConfigureAwait(false);
            // Pruning runs only after a successful apply, because ApplyPackageAsync rethrows on
            // failure. The request id in "N" form is passed as the id to keep; it is the same name
            // used for Updates/Apply/<id> and Updates/Rollback/<id>.
            TryPruneUpdates(validated.PortableRoot, timeProvider, validated.Request.RequestId.ToString("N"));
            Report(progress, 100, "Peldedex restarted", result.Summary);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // If the log path is known, the failure is appended to the log. Errors while writing
            // that line are swallowed, so the original failure still reaches the returned summary.
            if (logPath is not null)
            {
                try
                {
                    await AppendLogAsync(logPath, "Update failed (" + exception.GetType().Name + "): " + exception.Message).ConfigureAwait(false);
                }
                catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
            }
            // Only the exception's type name is placed in the summary; the message is written to
            // the log alone.
            return new PeldedexUpdateApplyResult(
                IsCompleted: false,
                Summary: "The signed Peldedex update could not be applied (" + exception.GetType().Name + "). Existing application data was retained or restored; review Logs/Peldedex.Updater.log.");
        }
    }

    /// <summary>
    /// Restores a directory previously kept under Updates/Rollback by ApplyPackageAsync. It follows
    /// the same lease, log, wait, restore and prune sequence as ApplyAsync, but without a signed
    /// request.
    /// </summary>
    internal static async Task<PeldedexUpdateApplyResult> RollbackAsync(
        string rollbackDirectory,
        TimeProvider timeProvider,
        CancellationToken cancellationToken,
        string? trustedPortableRoot = null,
        Action<PeldedexUpdaterProgress>? progress = null)
    {
        ArgumentNullException.ThrowIfNull(timeProvider);
        string? logPath = null;
        try
        {
            // The root comes from the updater's own location or the supplied root, never from the
            // rollback path, so the rollback directory is then checked against an independently
            // established root.
            string portableRoot = ResolveTrustedPortableRoot(trustedPortableRoot);
            string validatedRollbackDirectory = ValidateRollbackDirectory(rollbackDirectory, portableRoot);
            using var rollbackLease = PeldedexUpdateRetention.AcquireLease(portableRoot);
            string desktopPath = Path.Combine(validatedRollbackDirectory, "App", "Desktop", "Peldedex.Desktop.exe");
            // The version is read from the retained copy before anything moves.
            // RestoreRollbackAsync later compares the restored Desktop against this value, and a
            // missing executable stops the rollback here.
            string rollbackVersion = ReadCompanionVersion(desktopPath);

            Report(progress, 5, "Preparing rollback", "Restoring Peldedex " + rollbackVersion + ".");
            logPath = Path.Combine(portableRoot, "Logs", "Peldedex.Updater.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            await AppendLogAsync(logPath, "Preparing Peldedex rollback to " + rollbackVersion + ".").ConfigureAwait(false);
            Report(progress, 10, "Closing Peldedex components", "Waiting for Peldedex Desktop, Service, and Web to close safely…");
            await WaitForCompanionsAsync(portableRoot, cancellationToken, progress).ConfigureAwait(false);

            var result = await RestoreRollbackAsync(portableRoot, validatedRollbackDirectory, rollbackVersion, logPath, cancellationToken, progress).ConfigureAwait(false);
            // The rollback directory's name, which is the original request id, is passed as the id
            // to keep, so pruning does not remove the snapshot that was just used.
            TryPruneUpdates(portableRoot, timeProvider, Path.GetFileName(validatedRollbackDirectory));
            Report(progress, 100, "Peldedex restarted", result.Summary);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (logPath is not null)
            {
                try { await AppendLogAsync(logPath, "Rollback failed (" + exception.GetType().Name + "): " + exception.Message).ConfigureAwait(false); }
                catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
            }
            // Unlike ApplyAsync, the summary omits the exception type; the type and message go
            // only to the log.
            return new PeldedexUpdateApplyResult(
                IsCompleted: false,
                Summary: "The retained Peldedex rollback could not be applied. Existing application files were retained or restored; review Logs/Peldedex.Updater.log.");
        }
    }

    /// <summary>
    /// Accepts only a request file sitting directly in &lt;root&gt;/Updates/Staging. A path made of
    /// whitespace, longer than 32767 characters, containing control characters or relative is
    /// rejected before the file system is touched.
    /// </summary>
    private static string ValidateRequestPath(string requestPath, string trustedPortableRoot)
    {
        if (string.IsNullOrWhiteSpace(requestPath) || requestPath.Length > 32767 ||
            requestPath.Any(char.IsControl) || !Path.IsPathFullyQualified(requestPath))
        {
            throw new InvalidDataException("The updater request path must be a bounded absolute path.");
        }

        // The path must already be in canonical form, compared case-insensitively. For example,
        // "C:\P\Updates\Staging\..\Staging\r.json" normalizes to a different string and is
        // rejected, even though it names the same file.
        string fullPath = Path.GetFullPath(requestPath);
        if (!string.Equals(fullPath, requestPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(fullPath), ".json", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The updater request path must be a canonical JSON file path.");
        }

        // GetAttributes throws FileNotFoundException for a missing file; callers treat that as an
        // IOException.
        if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The updater request must not be a reparse point.");
        }
        EnsureNoReparseTraversal(fullPath);

        // The staging directory is built from the trusted root, not from the request path, so a
        // request in any other Staging folder fails the parent comparison.
        string stagingRoot = Path.GetFullPath(Path.Combine(trustedPortableRoot, "Updates", "Staging"));
        if (!string.Equals(Path.GetDirectoryName(fullPath), stagingRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The updater request is outside this updater's portable Updates/Staging directory.");
        }
        return fullPath;
    }

    /// <summary>
    /// Applies the same absolute, canonical and no-reparse rules to a rollback directory. The
    /// directory must exist and its immediate parent must be &lt;root&gt;/Updates/Rollback; a
    /// deeper nested folder is rejected.
    /// </summary>
    private static string ValidateRollbackDirectory(string rollbackDirectory, string portableRoot)
    {
        if (string.IsNullOrWhiteSpace(rollbackDirectory) || rollbackDirectory.Length > 32767 ||
            rollbackDirectory.Any(char.IsControl) || !Path.IsPathFullyQualified(rollbackDirectory))
        {
            throw new InvalidDataException("The rollback directory must be a bounded absolute path.");
        }
        string fullPath = Path.GetFullPath(rollbackDirectory);
        if (!string.Equals(fullPath, rollbackDirectory, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(fullPath) ||
            (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The retained rollback directory is invalid.");
        }
        EnsureNoReparseTraversal(fullPath);
        string expectedParent = Path.GetFullPath(Path.Combine(portableRoot, "Updates", "Rollback"));
        // GetParent returns null for a drive root, which never equals the expected parent, so a
        // drive root is rejected.
        if (!string.Equals(Directory.GetParent(fullPath)?.FullName, expectedParent, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The rollback directory is outside this Peldedex portable installation.");
        }
        return fullPath;
    }

    private static async Task<PeldedexUpdateApplyRequest> ReadRequestAsync(string requestPath, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the file but denies writers while it is open, so
        // the length check below and the read describe the same content.
        await using var stream = new FileStream(
            requestPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Rejects an empty file and any file larger than MaximumRequestBytes, which also keeps the
        // int cast on the next line within range.
        if (stream.Length <= 0 || stream.Length > MaximumRequestBytes)
        {
            throw new InvalidDataException("The updater request file has an invalid size.");
        }
        byte[] bytes = new byte[(int)stream.Length];
        await stream.ReadExactlyAsync(bytes, cancellationToken);
        return PeldedexUpdateJson.DeserializeApplyRequest(bytes);
    }

    /// <summary>
    /// Performs the whole verification sequence in dependency order: trusted root, request path,
    /// request contents, trusted endpoint, envelope and signature, package length and hash, then
    /// the installed version. Each failure throws, and nothing is written.
    /// </summary>
    private static async Task<ValidatedPeldedexUpdateRequest> LoadVerifiedRequestAsync(
        string requestPath, TimeProvider timeProvider, CancellationToken cancellationToken, string? trustedPortableRoot)
    {
        string portableRoot = ResolveTrustedPortableRoot(trustedPortableRoot);
        string canonicalRequestPath = ValidateRequestPath(requestPath, portableRoot);
        var request = await ReadRequestAsync(canonicalRequestPath, cancellationToken).ConfigureAwait(false);
        var endpoint = ReadTrustedEndpoint(portableRoot);
        // Freshness is judged against the injected TimeProvider, so tests can move the clock.
        var verified = ValidateRequest(request, canonicalRequestPath, endpoint, timeProvider.GetUtcNow());

        // By this point ValidateRequest has confirmed that the package path is a canonical .zip in
        // the same Staging directory as the request. The file must match the length declared in
        // the request and stay within 512 MiB.
        var info = new FileInfo(request.LocalPackagePath);
        if (!info.Exists || info.Length != request.PackageLength || info.Length <= 0 || info.Length > 512L * 1024 * 1024)
        {
            throw new InvalidDataException("The staged update package length is invalid.");
        }
        await using var input = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Convert.ToHexStringLower yields lowercase hex and the comparison is ordinal, so the
        // manifest's PackageSha256 must also be lowercase to match.
        string actualHash = Convert.ToHexStringLower(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false));
        if (!string.Equals(actualHash, verified.Manifest.PackageSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The staged update package hash is invalid.");
        }

        string desktopPath = Path.Combine(portableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
        string currentVersion = ReadCompanionVersion(desktopPath);
        var expectedVersion = PeldedexUpdateManifestValidator.ParseReleaseVersion(request.ExpectedCurrentVersion);
        // Two checks. The installed Desktop must report exactly the expected version string, and
        // the signed version must be strictly newer. For example, an expected version of 2.3.0
        // with a manifest of 2.3.0 fails, while 2.4.0 passes; a request written as "2.3" never
        // matches the three-part "2.3.0".
        if (!string.Equals(currentVersion, request.ExpectedCurrentVersion, StringComparison.Ordinal) || verified.Version <= expectedVersion)
        {
            throw new InvalidDataException("The installed Peldedex version no longer matches the prepared update request.");
        }
        return new ValidatedPeldedexUpdateRequest(portableRoot, canonicalRequestPath, request, verified);
    }

    private static PeldedexVerifiedUpdateManifest ValidateRequest(
        PeldedexUpdateApplyRequest request,
        string requestPath,
        PeldedexUpdateEndpoint endpoint,
        DateTimeOffset nowUtc)
    {
        // The envelope must have schema 3, a non-empty id, a positive package length and a
        // non-blank expected version.
        if (request.SchemaVersion != 3 ||
            request.RequestId == Guid.Empty ||
            request.PackageLength <= 0 ||
            string.IsNullOrWhiteSpace(request.ExpectedCurrentVersion))
        {
            throw new InvalidDataException("The updater request envelope is invalid.");
        }
        // Up to one minute of clock skew into the future is tolerated. For example, with now at
        // 12:00, 12:00:50 passes, 12:01:30 fails, and 11:44 fails because it is 16 minutes old.
        if (request.CreatedAtUtc > nowUtc.AddMinutes(1) || nowUtc - request.CreatedAtUtc > MaximumRequestAge)
        {
            throw new InvalidDataException("The updater request has expired.");
        }
        // Both URIs must match the locally configured endpoint exactly, using AbsoluteUri and
        // ordinal comparison. A request cannot point verification at a different manifest source
        // or package base.
        if (!string.Equals(request.ManifestSourceUri, endpoint.ManifestUri.AbsoluteUri, StringComparison.Ordinal) ||
            !string.Equals(request.PackageBaseUri, endpoint.PackageBaseUri.AbsoluteUri, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The updater request endpoint does not match the trusted local Peldedex configuration.");
        }
        // Called only to validate the format; the parsed value is not used here.
        PeldedexUpdateManifestValidator.ParseReleaseVersion(request.ExpectedCurrentVersion);

        // The manifest is written back in canonical form before verification, so the signature is
        // checked over bytes produced by the codec rather than over the request file's own
        // formatting.
        byte[] manifestBytes = PeldedexUpdateManifestCodec.WriteCanonicalManifest(request.Manifest);
        var verified = PeldedexUpdateManifestCodec.VerifyAndParse(manifestBytes, PeldedexNativeUpdateManifestTrust.Instance, endpoint);
        ValidateLocalPackagePath(request.LocalPackagePath, requestPath);
        return verified;
    }

    /// <summary>
    /// Reads the manifest and package URIs from the Service application's configuration under the
    /// trusted root, never from the request.
    /// </summary>
    private static PeldedexUpdateEndpoint ReadTrustedEndpoint(string portableRoot)
    {
        string trustedServiceDirectory = Path.GetFullPath(Path.Combine(portableRoot, "App", "Service"));
        if (!OfficialEndpointOptionsLoader.TryLoadForServiceApplication(
            trustedServiceDirectory,
            out OfficialEndpointOptions endpointOptions))
        {
            throw new InvalidDataException("The trusted local official endpoint configuration is invalid.");
        }

        return PeldedexUpdateEndpoint.Create(
            endpointOptions.PeldedexUpdateManifestUri,
            endpointOptions.PeldedexUpdatePackageBaseUri);
    }

    /// <summary>
    /// A non-null argument is used directly as the root. Otherwise, the root is derived from
    /// AppContext.BaseDirectory.
    /// </summary>
    private static string ResolveTrustedPortableRoot(string? testPortableRoot)
    {
        string root;
        if (testPortableRoot is not null)
        {
            root = Path.GetFullPath(testPortableRoot);
        }
        else
        {
            // The updater executable itself is a reviewed part of the application image, so its placement is the
            // independent trusted portable-root anchor.
            DirectoryInfo appDirectory = new(Path.GetFullPath(AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            DirectoryInfo? portableRootInfo = null;
            // The first accepted layout is <root>\App\Updater\; for example, C:\P\App\Updater\
            // gives C:\P.
            if (string.Equals(appDirectory.Name, "Updater", StringComparison.OrdinalIgnoreCase) &&
                appDirectory.Parent is { } applicationDirectory &&
                string.Equals(applicationDirectory.Name, "App", StringComparison.OrdinalIgnoreCase))
            {
                portableRootInfo = applicationDirectory.Parent;
            }
            else
            {
                // The second accepted layout is <root>\Updates\Runner\<any folder>\; for example,
                // C:\P\Updates\Runner\abc\ gives C:\P. Any other placement throws below.
                DirectoryInfo? runnerDirectory = appDirectory.Parent;
                if (runnerDirectory is { } runner &&
                    string.Equals(runner.Name, "Runner", StringComparison.OrdinalIgnoreCase))
                {
                    DirectoryInfo? updatesDirectory = runner.Parent;
                    if (updatesDirectory is not null && string.Equals(updatesDirectory.Name, "Updates", StringComparison.OrdinalIgnoreCase))
                    {
                        portableRootInfo = updatesDirectory.Parent;
                    }
                }
            }
            if (portableRootInfo is null)
            {
                throw new InvalidDataException("The updater executable is outside a reviewed portable updater layout.");
            }
            root = portableRootInfo.FullName;
        }

        // Both kinds of root must contain a marker file whose trimmed text exactly matches the
        // expected sentence, and the marker must not be a reparse point or sit beneath one.
        string markerPath = Path.Combine(root, ".peldedex-root");
        if (!File.Exists(markerPath) || (File.GetAttributes(markerPath) & FileAttributes.ReparsePoint) != 0 ||
            !string.Equals(File.ReadAllText(markerPath).Trim(), "Peldedex portable root marker.", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The updater portable root marker is missing or invalid.");
        }
        EnsureNoReparseTraversal(markerPath);
        return root;
    }

    /// <summary>
    /// The package path must be absolute, canonical, end in .zip and not be a reparse point. It
    /// must share the request's directory, and that directory must be named Staging inside a folder
    /// named Updates.
    /// </summary>
    private static void ValidateLocalPackagePath(string packagePath, string requestPath)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || packagePath.Length > 32767 ||
            packagePath.Any(char.IsControl) || !Path.IsPathFullyQualified(packagePath))
        {
            throw new InvalidDataException("The local update package path must be a bounded absolute path.");
        }
        string packageFullPath = Path.GetFullPath(packagePath);
        if (!string.Equals(packageFullPath, packagePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(packageFullPath), ".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The local update package path must be a canonical ZIP file path.");
        }
        if ((File.GetAttributes(packageFullPath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("The local update package must not be a reparse point.");
        }
        EnsureNoReparseTraversal(packageFullPath);

        // These names are compared without regard to case. ValidateRequestPath has already tied
        // the request directory to the trusted root, so a matching package directory is tied to it
        // as well.
        string requestDirectory = Path.GetDirectoryName(requestPath) ?? throw new InvalidDataException("The updater request has no parent directory.");
        string packageDirectory = Path.GetDirectoryName(packageFullPath) ?? throw new InvalidDataException("The update package has no parent directory.");
        string parent = Path.GetDirectoryName(requestDirectory) ?? throw new InvalidDataException("The updater staging directory has no parent.");
        if (!string.Equals(requestDirectory, packageDirectory, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(requestDirectory), "Staging", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(parent), "Updates", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The request and package must be direct children of the same Peldedex Updates/Staging directory.");
        }
    }

    /// <summary>
    /// Polls every 250 ms for up to five minutes until no Desktop, Service or Web process from this
    /// root is running, and throws TimeoutException when time runs out.
    /// </summary>
    private static async Task WaitForCompanionsAsync(string portableRoot, CancellationToken cancellationToken, Action<PeldedexUpdaterProgress>? progress)
    {
        // Expected executable paths for this installation. Same-named processes started from
        // another folder are found by name but do not block the update.
        var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(Path.Combine(portableRoot, "App", "Desktop", "Peldedex.Desktop.exe")),
            Path.GetFullPath(Path.Combine(portableRoot, "App", "Service", "Peldedex.Service.exe")),
            Path.GetFullPath(Path.Combine(portableRoot, "App", "Web", "Peldedex.Web.exe"))
        };
        // The deadline uses the system clock directly, not the TimeProvider passed to the entry
        // points.
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddMinutes(5);
        int attempts = 0;
        while (DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            bool remaining = false;
            foreach (string name in new[] { "Peldedex.Desktop", "Peldedex.Service", "Peldedex.Web" })
            {
                // Each Process object is disposed after inspection, including ones that are
                // skipped.
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        try
                        {
                            if (process.HasExited)
                            {
                                continue;
                            }
                            // Reading MainModule can fail for a process that is exiting or
                            // inaccessible; the catch below treats that failure as still running.
                            string? actual = process.MainModule?.FileName;
                            if (actual is not null && expectedPaths.Contains(Path.GetFullPath(actual)))
                            {
                                remaining = true;
                            }
                        }
                        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
                        {
                            // During Desktop shutdown the process can disappear between enumeration and inspection,
                            // or access can become briefly unavailable while Windows finalizes the instance. Treat
                            // this race as ownership uncertainty and poll again until the path-scoped process ends.
                            remaining = true;
                        }
                    }
                }
            }
            if (!remaining)
            {
                Report(progress, 18, "Peldedex components closed", "Applying the verified update files…");
                return;
            }
            // With 250 ms between polls, every fourth attempt refreshes the progress message,
            // which is about once per second.
            if (++attempts % 4 == 0)
            {
                Report(progress, 12, "Closing Peldedex components", "Waiting for Peldedex Desktop, Service, and Web to close safely…");
            }
            // Cancelling the token during the delay throws, and the entry points let that
            // propagate.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
        throw new TimeoutException("Peldedex Desktop, Service, or Web did not exit before the update deadline.");
    }

    /// <summary>
    /// Extracts into Updates/Apply/&lt;id&gt;/Payload and moves the current App, Docs and Tools
    /// into Updates/Rollback/&lt;id&gt;. It then moves the payload into place, moves top-level
    /// files the same way, checks the installed Desktop version, and starts Desktop.
    /// </summary>
    private static async Task<PeldedexUpdateApplyResult> ApplyPackageAsync(
        ValidatedPeldedexUpdateRequest validated,
        string logPath,
        CancellationToken cancellationToken,
        Action<PeldedexUpdaterProgress>? progress)
    {
        string requestId = validated.Request.RequestId.ToString("N");
        string applyRoot = Path.Combine(validated.PortableRoot, "Updates", "Apply", requestId);
        string payloadRoot = Path.Combine(applyRoot, "Payload");
        string rollbackRoot = Path.Combine(validated.PortableRoot, "Updates", "Rollback", requestId);
        // Both directories are keyed by the request id, so a fresh request starts with no stale
        // backup names that would make the moves below fail.
        Directory.CreateDirectory(payloadRoot);
        Directory.CreateDirectory(rollbackRoot);

        Report(progress, 20, "Extracting update", "Validating and extracting the signed Peldedex package…");
        // Extraction progress from 0 to 100 is mapped onto 20 to 60 percent; for example, 50
        // becomes 20 + 50 * 40 / 100 = 40.
        await ExtractAndValidatePackageAsync(validated.Request.LocalPackagePath, payloadRoot, validated.VerifiedManifest.Version, cancellationToken,
            percent => Report(progress, 20 + percent * 40 / 100, "Extracting update", "Validating and extracting the signed Peldedex package…"))
            .ConfigureAwait(false);
        await AppendLogAsync(logPath, "Signed package extracted and validated.").ConfigureAwait(false);

        // These four lists record each completed move, so the catch block undoes exactly the steps
        // that happened and in reverse order.
        var installedDirectories = new List<string>();
        var backedUpDirectories = new List<(string Original, string Backup)>();
        var installedFiles = new List<string>();
        var backedUpFiles = new List<(string Original, string Backup)>();
        try
        {
            // App, Docs, Tools are the only directories extracted from a validated signed package. Config, Data,
            // Logs, and Runtime are owned by deterministic application maintenance and must never be replaced here.
            int directoryIndex = 0;
            foreach (string directory in new[] { "App", "Docs", "Tools" })
            {
                // The progress values are 64, 73 and 82 for App, Docs and Tools.
                Report(progress, 64 + directoryIndex++ * 9, "Installing update files", "Replacing Peldedex " + directory + " files…");
                string source = Path.Combine(payloadRoot, directory);
                string destination = Path.Combine(validated.PortableRoot, directory);
                string backup = Path.Combine(rollbackRoot, directory);
                if (!Directory.Exists(source))
                {
                    throw new InvalidDataException("The update package is missing " + directory + ".");
                }
                // A destination that does not exist yet is installed without a backup, and on
                // failure that installed directory is simply deleted.
                if (Directory.Exists(destination))
                {
                    Directory.Move(destination, backup);
                    backedUpDirectories.Add((destination, backup));
                }
                Directory.Move(source, destination);
                installedDirectories.Add(destination);
            }

            // Whatever is left at the top of Payload after the three directory moves is a
            // root-level file from the package, such as the root marker. ToArray fixes the list
            // before files are moved out of the directory being enumerated.
            foreach (string source in Directory.EnumerateFiles(payloadRoot, "*", SearchOption.TopDirectoryOnly).ToArray())
            {
                Report(progress, 91, "Installing update files", "Completing Peldedex replacement…");
                string name = Path.GetFileName(source);
                string destination = Path.Combine(validated.PortableRoot, name);
                // Replaced root files are kept under RootFiles in the rollback directory, which is
                // where RestoreRollbackAsync looks for them.
                string backup = Path.Combine(rollbackRoot, "RootFiles", name);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                if (File.Exists(destination))
                {
                    File.Move(destination, backup);
                    backedUpFiles.Add((destination, backup));
                }
                File.Move(source, destination);
                installedFiles.Add(destination);
            }

            string desktop = Path.Combine(validated.PortableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
            string installedVersion = ReadCompanionVersion(desktop);
            // The file version of the Desktop executable now in place must equal the signed
            // manifest version in three-part form. Otherwise, the replacement is undone by the
            // catch below.
            if (!string.Equals(installedVersion, validated.VerifiedManifest.Version.ToString(3), StringComparison.Ordinal))
            {
                throw new InvalidDataException("The installed Desktop version did not match the signed package.");
            }
            await AppendLogAsync(logPath, "Peldedex " + installedVersion + " files installed; starting Desktop.").ConfigureAwait(false);
            Report(progress, 94, "Starting Peldedex", "Starting Peldedex " + installedVersion + "…");
            var startInfo = new ProcessStartInfo
            {
                FileName = desktop,
                WorkingDirectory = Path.GetDirectoryName(desktop),
                UseShellExecute = true
            };
            // With UseShellExecute, Process.Start can return null when no new process is created;
            // that case is treated as a failed start.
            using var startedDesktop = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start the updated Desktop.");
            // The update counts as successful only if Desktop is still running three seconds after
            // launch.
            await ConfirmDesktopStartedAsync(startedDesktop, cancellationToken).ConfigureAwait(false);
            Report(progress, 98, "Peldedex started", "Peldedex " + installedVersion + " remained running after startup.");
            return new PeldedexUpdateApplyResult(true, $"Peldedex {installedVersion} was installed and started. Rollback files remain under Updates/Rollback/{requestId}.");
        }
        catch (Exception exception)
        {
            try { await AppendLogAsync(logPath, "Update failed during replacement (" + exception.GetType().Name + "); rolling back.").ConfigureAwait(false); }
            catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
            // Undo runs in four passes: installed files are deleted, installed directories are
            // deleted, and then backed-up directories and files are moved back. The deletions must
            // come first because TryMoveDirectory and TryMoveFile skip a move whose destination
            // still exists.
            for (int index = installedFiles.Count - 1; index >= 0; index--)
            {
                TryDeleteFile(installedFiles[index]);
            }
            for (int index = installedDirectories.Count - 1; index >= 0; index--)
            {
                TryDeleteDirectory(installedDirectories[index]);
            }
            for (int index = backedUpDirectories.Count - 1; index >= 0; index--)
            {
                var (original, backup) = backedUpDirectories[index];
                TryMoveDirectory(backup, original);
            }
            for (int index = backedUpFiles.Count - 1; index >= 0; index--)
            {
                var (original, backup) = backedUpFiles[index];
                TryMoveFile(backup, original);
            }
            // This log write is not wrapped in a try, unlike the one at the start of the catch.
            await AppendLogAsync(logPath, "Rollback completed.").ConfigureAwait(false);
            string oldDesktop = Path.Combine(validated.PortableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
            // After the backups are back, the previous Desktop is started if it exists. A start
            // failure is only logged, and the original exception is still rethrown at the end.
            if (File.Exists(oldDesktop))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = oldDesktop,
                        WorkingDirectory = Path.GetDirectoryName(oldDesktop),
                        UseShellExecute = true
                    });
                    await AppendLogAsync(logPath, "Restored Peldedex Desktop restart requested.").ConfigureAwait(false);
                }
                catch (Exception restartException) when (restartException is InvalidOperationException or System.ComponentModel.Win32Exception)
                {
                    await AppendLogAsync(logPath, "Rollback restored the files but Desktop restart failed (" + restartException.GetType().Name + ").").ConfigureAwait(false);
                }
            }
            throw;
        }
    }

    private static async Task<PeldedexUpdateApplyResult> RestoreRollbackAsync(
        string portableRoot,
        string rollbackRoot,
        string rollbackVersion,
        string logPath,
        CancellationToken cancellationToken,
        Action<PeldedexUpdaterProgress>? progress)
    {
        // A fresh folder under Updates/Apply receives the currently installed content, so the
        // version being replaced is kept rather than deleted.
        string manualRoot = Path.Combine(Path.Combine(portableRoot, "Updates", "Apply"), "manual-rollback-" + Guid.NewGuid().ToString("N"));
        string currentBackupRoot = Path.Combine(manualRoot, "Current");
        Directory.CreateDirectory(currentBackupRoot);

        var movedCurrentDirectories = new List<(string Original, string Backup)>();
        var restoredDirectories = new List<string>();
        var movedCurrentFiles = new List<(string Original, string Backup)>();
        var restoredFiles = new List<string>();
        try
        {
            int directoryIndex = 0;
            foreach (string directory in new[] { "App", "Docs", "Tools" })
            {
                // The progress values are 28, 46 and 64 for App, Docs and Tools.
                Report(progress, 28 + directoryIndex++ * 18, "Restoring Peldedex files", "Restoring retained " + directory + " files…");
                string backup = Path.Combine(rollbackRoot, directory);
                string destination = Path.Combine(portableRoot, directory);
                string current = Path.Combine(currentBackupRoot, directory);
                // Each of App, Docs and Tools must be present in the rollback snapshot; a missing
                // one throws before that directory is moved.
                if (!Directory.Exists(backup))
                {
                    throw new InvalidDataException("The retained rollback is missing " + directory + ".");
                }
                if (Directory.Exists(destination))
                {
                    Directory.Move(destination, current);
                    movedCurrentDirectories.Add((destination, current));
                }
                Directory.Move(backup, destination);
                restoredDirectories.Add(destination);
            }

            string rollbackRootFiles = Path.Combine(rollbackRoot, "RootFiles");
            // RootFiles exists only when the earlier update replaced top-level files, so its
            // absence is not an error.
            if (Directory.Exists(rollbackRootFiles))
            {
                foreach (string backup in Directory.EnumerateFiles(rollbackRootFiles, "*", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(backup);
                    string destination = Path.Combine(portableRoot, name);
                    string current = Path.Combine(currentBackupRoot, "RootFiles", name);
                    Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                    if (File.Exists(destination))
                    {
                        File.Move(destination, current);
                        movedCurrentFiles.Add((destination, current));
                    }
                    File.Move(backup, destination);
                    restoredFiles.Add(destination);
                }
            }

            string desktop = Path.Combine(portableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
            // The restored executable must report the same version that RollbackAsync read from
            // the snapshot before anything moved.
            if (!string.Equals(ReadCompanionVersion(desktop), rollbackVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The restored Peldedex Desktop version did not match the retained rollback.");
            }
            await AppendLogAsync(logPath, "Peldedex " + rollbackVersion + " rollback files restored; starting Desktop.").ConfigureAwait(false);
            Report(progress, 92, "Starting Peldedex", "Starting restored Peldedex " + rollbackVersion + "…");
            var startInfo = new ProcessStartInfo
            {
                FileName = desktop,
                WorkingDirectory = Path.GetDirectoryName(desktop),
                UseShellExecute = true
            };
            using var startedDesktop = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows did not start the restored Peldedex Desktop.");
            await ConfirmDesktopStartedAsync(startedDesktop, cancellationToken).ConfigureAwait(false);
            Report(progress, 98, "Peldedex started", "Peldedex " + rollbackVersion + " remained running after startup.");
            // The manual-rollback folder is left in place on success, and the summary points the
            // user there.
            return new PeldedexUpdateApplyResult(true, "Peldedex " + rollbackVersion + " was restored and started. The replaced version is retained under Updates/Apply.");
        }
        catch
        {
            // The same reverse order as in ApplyPackageAsync: restored items go back into the
            // retained rollback first so the moved-aside current items can reclaim their names.
            for (int index = restoredFiles.Count - 1; index >= 0; index--) { TryMoveFile(restoredFiles[index], Path.Combine(rollbackRoot, "RootFiles", Path.GetFileName(restoredFiles[index]))); }
            // Restored directories return to the snapshot under their own names, because
            // Path.GetFileName of "<root>\App" is "App".
            for (int index = restoredDirectories.Count - 1; index >= 0; index--) { TryMoveDirectory(restoredDirectories[index], Path.Combine(rollbackRoot, Path.GetFileName(restoredDirectories[index]))); }
            for (int index = movedCurrentDirectories.Count - 1; index >= 0; index--)
            {
                var (original, current) = movedCurrentDirectories[index];
                TryMoveDirectory(current, original);
            }
            for (int index = movedCurrentFiles.Count - 1; index >= 0; index--)
            {
                var (original, current) = movedCurrentFiles[index];
                TryMoveFile(current, original);
            }
            throw;
        }
    }

    /// <summary>
    /// Streams each archive entry into payloadRoot after checking its name, type, top-level folder,
    /// cumulative size and target path. It then requires the root marker and all four executables
    /// at the signed version.
    /// </summary>
    private static async Task ExtractAndValidatePackageAsync(
        string packagePath,
        string payloadRoot,
        Version expectedVersion,
        CancellationToken cancellationToken,
        Action<int>? reportPercent = null)
    {
        // The names seen so far, compared case-insensitively, so "App/a.dll" and "app/A.dll" count
        // as a duplicate and are rejected.
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalLength = 0;
        using var archive = ZipFile.OpenRead(packagePath);
        // An archive with fewer than 10 or more than 512 entries is rejected before anything is
        // extracted.
        if (archive.Entries.Count is < 10 or > 512)
        {
            throw new InvalidDataException("The Peldedex package entry count is invalid.");
        }
        int totalEntries = archive.Entries.Count;
        int entryIndex = 0;

        foreach (var entry in archive.Entries)
        {
            entryIndex++;
            cancellationToken.ThrowIfCancellationRequested();
            string name = entry.FullName;
            // Rejects names that are blank, longer than 512 characters, use backslashes, start
            // with a slash, contain a colon or control characters, or repeat an earlier name. It
            // also rejects entries whose upper 16 attribute bits carry the Unix symbolic-link file
            // type, and entries whose lower bits carry the Windows reparse-point attribute.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 512 || name.Contains('\\') ||
                name.StartsWith('/') || name.Contains(':') || name.Any(char.IsControl) ||
                !observed.Add(name) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000 ||
                (entry.ExternalAttributes & 0x400) != 0)
            {
                throw new InvalidDataException("The Peldedex package contains an unsafe entry.");
            }

            // The first path segment decides the rule. For example, "App/Desktop/x.dll" gives
            // "App", and ".peldedex-root" gives itself.
            string topLevel = name.TrimEnd('/').Split('/')[0];
            // For the mutable folders, only the bare directory entry, such as "Config/", is
            // allowed, and it is skipped without creating anything; "Config/settings.json" throws.
            if (topLevel is "Config" or "Data" or "Logs" or "Runtime")
            {
                if (!string.Equals(name, topLevel + "/", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The Peldedex update package attempted to replace mutable data.");
                }
                continue;
            }
            // Names without a slash pass this check as root-level files. Any other top-level
            // folder, such as "Extra/x" or "Extra/", is rejected.
            if (topLevel is not ("App" or "Docs" or "Tools") && name.Contains('/'))
            {
                throw new InvalidDataException("The Peldedex package has an unknown top-level directory.");
            }

            // The sum uses each entry's declared uncompressed length, capped at 1 GiB in total.
            totalLength += entry.Length;
            if (totalLength > 1024L * 1024 * 1024)
            {
                throw new InvalidDataException("The expanded Peldedex package is too large.");
            }
            string destinationPath = Path.GetFullPath(Path.Combine(payloadRoot, name.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended so that a sibling folder such as "PayloadX" cannot pass a
            // plain prefix match.
            if (!destinationPath.StartsWith(payloadRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The Peldedex package escaped its staging root.");
            }
            if (name.EndsWith('/'))
            {
                Directory.CreateDirectory(destinationPath);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
            await using var input = entry.Open();
            // CreateNew makes extraction fail rather than overwrite a file that is already in the
            // payload.
            await using var output = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            // Progress is reported only after a file entry is written. Skipped mutable-folder
            // entries and directory entries do not report, so the last value may stay below 100.
            reportPercent?.Invoke(entryIndex * 100 / totalEntries);
        }

        string markerPath = Path.Combine(payloadRoot, ".peldedex-root");
        if (!File.Exists(markerPath) || !string.Equals(File.ReadAllText(markerPath).Trim(), "Peldedex portable root marker.", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Peldedex package root marker is invalid.");
        }

        // Each of the four executables must exist in the payload and report the signed version,
        // including the updater itself.
        foreach (string required in new[] { "App/Desktop/Peldedex.Desktop.exe", "App/Service/Peldedex.Service.exe", "App/Web/Peldedex.Web.exe", "App/Updater/Peldedex.Updater.exe" })
        {
            string path = Path.Combine(payloadRoot, required.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path) || !string.Equals(ReadCompanionVersion(path), expectedVersion.ToString(3), StringComparison.Ordinal))
            {
                throw new InvalidDataException("A required Peldedex companion is missing or has the wrong version.");
            }
        }
    }

    /// <summary>
    /// Rotates the log once it reaches 4 MiB and ignores rotation failures. Errors from the append
    /// itself still reach the caller.
    /// </summary>
    private static async Task AppendLogAsync(string path, string message)
    {
        try
        {
            OwnedArtifactRetention.RotateAppendLog(path, 4L * 1024 * 1024);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { }
        // The "O" format writes a round-trip ISO 8601 UTC timestamp at the start of each line.
        string line = $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}";
        await File.AppendAllTextAsync(path, line).ConfigureAwait(false);
    }

    /// <summary>
    /// A fixed three-second wait followed by one check. Cancelling the token during the wait throws
    /// instead of deciding.
    /// </summary>
    private static async Task ConfirmDesktopStartedAsync(Process desktop, CancellationToken cancellationToken)
    {
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        if (desktop.HasExited)
        {
            throw new InvalidOperationException("The restarted Peldedex Desktop exited during startup.");
        }
    }

    /// <summary>
    /// The percent is clamped to 0 to 100 before the callback runs, and a null callback is skipped.
    /// </summary>
    private static void Report(Action<PeldedexUpdaterProgress>? progress, int percent, string stage, string detail)
        => progress?.Invoke(new PeldedexUpdaterProgress(Math.Clamp(percent, 0, 100), stage, detail));

    private static string ReadCompanionVersion(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("A required Peldedex companion is missing.", path);
        }
        var info = FileVersionInfo.GetVersionInfo(path);
        if (info.FileMajorPart < 0 || info.FileMinorPart < 0 || info.FileBuildPart < 0)
        {
            throw new InvalidDataException("A required Peldedex companion has no valid Windows file version.");
        }
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart).ToString(3);
    }

    /// <summary>
    /// Pruning errors are swallowed, so a completed update or rollback is not turned into a failure
    /// by cleanup.
    /// </summary>
    private static void TryPruneUpdates(string root, TimeProvider timeProvider, string currentId)
    {
        try { PeldedexUpdateRetention.PruneAfterSuccess(root, timeProvider.GetUtcNow(), [currentId]); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    /// <summary>
    /// Best-effort delete used during undo; I/O and access errors are ignored so that the remaining
    /// undo steps still run.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) { Directory.Delete(path, recursive: true); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Moves a file only when the source exists and the destination is free, so undo never
    /// overwrites anything and does nothing if the step never happened.
    /// </summary>
    private static void TryMoveFile(string path, string destination)
    {
        try { if (File.Exists(path) && !File.Exists(destination)) { File.Move(path, destination); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Uses the same rules as TryMoveFile, applied to directories.
    /// </summary>
    private static void TryMoveDirectory(string path, string destination)
    {
        try { if (Directory.Exists(path) && !Directory.Exists(destination)) { Directory.Move(path, destination); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Rejects inherited junctions in ancestors, not only the final path component. Redirecting either the
    /// immediately isolated Updates/Staging or Updates/Rollback parent would otherwise bypass collection retention
    /// and send update or rollback work outside the portable installation.
    /// </summary>
    private static void EnsureNoReparseTraversal(string path)
    {
        // The walk starts at the containing directory and climbs to the volume root; the final
        // component is checked separately by each caller. For example, for
        // C:\P\Updates\Staging\r.json it checks Staging, Updates, P and C:\.
        for (DirectoryInfo? current = new FileInfo(path).Directory; current is not null; current = current.Parent)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Updater staging paths must not traverse reparse points.");
            }
        }
    }
}
