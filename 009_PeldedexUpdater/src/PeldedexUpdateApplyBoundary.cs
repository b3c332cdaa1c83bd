/*
 * Checks a staged update request and its ZIP package against a portable install, then swaps the
 * package in, and can also swap a retained earlier copy back. InspectAsync and ApplyAsync both
 * start with LoadVerifiedRequestAsync, which finds the portable root by its marker file and pins
 * the request and package to Updates/Staging. It also checks the request's age, endpoint and
 * manifest signature, hashes the package, and matches the installed Desktop version and edition.
 * ApplyAsync then waits for the companion processes to close and extracts into
 * Updates/Apply/<id>/Payload. It moves App, Docs, Tools and the root files into place, keeping the
 * old ones under Updates/Rollback/<id>, and starts Desktop. On any failure after the first move it
 * puts the backups back. RollbackAsync runs the same swap in reverse from a retained rollback
 * folder, and every step writes to Logs/Peldedex.Updater.log and reports a progress percentage.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Edition;
using Peldedex.Core.IO;
using Peldedex.Core.Updates;

namespace Peldedex.Updater;

internal static partial class PeldedexUpdateApplyBoundary
{
    /// <summary>
    /// Upper bound for the request JSON, 65,536 bytes; ReadRequestAsync rejects larger files before
    /// allocating. The same value is reused as the write buffer size when extracting package
    /// entries.
    /// </summary>
    internal const int MaximumRequestBytes = 64 * 1024;
    /// <summary>
    /// ValidateRequest accepts a request whose CreatedAtUtc is at most this old, and tolerates a
    /// timestamp up to one minute ahead of the current time.
    /// </summary>
    internal static readonly TimeSpan MaximumRequestAge = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Runs the full verification chain but moves, extracts and starts nothing. Only the four
    /// exception kinds in the filter become a failed inspection; anything else, including
    /// cancellation and UnauthorizedAccessException, reaches the caller. A missing file surfaces as
    /// FileNotFoundException, which is an IOException, so it counts as invalid.
    /// </summary>
    internal static async Task<PeldedexUpdateApplyInspection> InspectAsync(
        string requestPath, TimeProvider timeProvider, CancellationToken cancellationToken,
        string? trustedPortableRoot = null)
    {
        // This check sits outside the try, so a null provider throws to the caller instead of
        // becoming a failed inspection, even though ArgumentNullException is an ArgumentException.
        ArgumentNullException.ThrowIfNull(timeProvider);
        try
        {
            // The validated value is discarded; reaching the next line without an exception is the
            // whole result.
            await LoadVerifiedRequestAsync(requestPath, timeProvider, cancellationToken, trustedPortableRoot)
                .ConfigureAwait(false);
            return new(true, true, true,
                       "The update request, publisher signature, package hash, and installed-version boundary are valid. No files were changed during inspection.");
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or System.Text.Json.JsonException or InvalidDataException)
        {
            // All three flags are false together; the caller gets no detail about which check
            // failed.
            return new(false, false, false,
                       "The update request is invalid or unsafe. No package was trusted and no files were changed.");
        }
    }

    /// <summary>
    /// Converts every failure except cancellation into a false result, so callers normally see a
    /// message rather than an exception. A cancellation that arrives during file replacement is
    /// still rolled back inside ApplyPackageAsync before it propagates from here.
    /// </summary>
    internal static async Task<PeldedexUpdateApplyResult> ApplyAsync(
        string requestPath, TimeProvider timeProvider, CancellationToken cancellationToken,
        string? trustedPortableRoot = null, Action<PeldedexUpdaterProgress>? progress = null)
    {
        // Stays null until verification has passed and the portable root is known, so failures
        // during verification are not written to the log.
        string? logPath = null;
        try
        {
            // Verification runs again here instead of relying on an earlier InspectAsync, so a
            // request, package or install that changed in between is caught at apply time.
            var validated = await LoadVerifiedRequestAsync(requestPath, timeProvider, cancellationToken, trustedPortableRoot).ConfigureAwait(false);
            Report(progress, 5, "Preparing signed update", $"Updating Peldedex {validated.Request.ExpectedCurrentVersion} → {validated.VerifiedManifest.Version.ToString(3)}.");
            // The log sits under Logs, a top-level folder that extraction refuses to let a package
            // fill, so the swap never moves it.
            logPath = Path.Combine(validated.PortableRoot, "Logs", "Peldedex.Updater.log");
            // The lease is held until the method returns, covering the wait, the replacement and
            // the prune below.
            using var retentionLease = PeldedexUpdateRetention.AcquireLease(validated.PortableRoot);
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            await AppendLogAsync(logPath, $"Preparing Peldedex {validated.VerifiedManifest.Version.ToString(3)} update.").ConfigureAwait(false);
            Report(progress, 10, "Closing Peldedex components", "Waiting for Peldedex Desktop, Service, and Web to close safely…");
            // Must complete before ApplyPackageAsync, because the live App, Docs and Tools folders
            // are moved while these processes would otherwise hold them.
            await WaitForCompanionsAsync(validated.PortableRoot, cancellationToken, progress).ConfigureAwait(false);
            var result = await ApplyPackageAsync(validated, logPath, cancellationToken, progress).ConfigureAwait(false);
            // Reached only when ApplyPackageAsync returned normally. The id in "N" format is the
            // folder name this run created under Updates/Apply and Updates/Rollback, and it is
            // passed as the current id.
            TryPruneUpdates(validated.PortableRoot, timeProvider, validated.Request.RequestId.ToString("N"));
            Report(progress, 100, "Peldedex restarted", result.Summary);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // A failure during verification leaves logPath null, so only failures after the root
            // was resolved are logged.
            if (logPath is not null)
            {
                try
                {
                    // For a blocked exception the inner exception's type and message are logged.
                    // The outer message is the user-facing text built in ApplyPackageAsync.
                    await AppendLogAsync(logPath, exception is PeldedexUpdateBlockedException { InnerException: { } inner }
                        ? $"Update failed ({inner.GetType().Name}): {inner.Message}"
                        : $"Update failed ({exception.GetType().Name}): {exception.Message}").ConfigureAwait(false);
                }
                catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
            }
            // A blocked exception's own message is shown as-is. Any other exception is reduced to
            // its type name plus a pointer to the log.
            return new(false, exception is PeldedexUpdateBlockedException ? exception.Message :
                       $"The signed Peldedex update could not be applied ({exception.GetType().Name}). Existing application data was retained or restored; review Logs/Peldedex.Updater.log.");
        }
    }

    /// <summary>
    /// Restores a retained rollback folder chosen by path alone. No request file, signature or hash
    /// is involved; the folder is accepted by path rules and by the version of its Desktop
    /// executable.
    /// </summary>
    internal static async Task<PeldedexUpdateApplyResult> RollbackAsync(
        string rollbackDirectory, TimeProvider timeProvider, CancellationToken cancellationToken,
        string? trustedPortableRoot = null, Action<PeldedexUpdaterProgress>? progress = null)
    {
        // As in InspectAsync, a null provider throws before the try and is not turned into a false
        // result.
        ArgumentNullException.ThrowIfNull(timeProvider);
        string? logPath = null;
        try
        {
            // The root is resolved first because ValidateRollbackDirectory needs it to require
            // that the folder is a direct child of the root's Updates/Rollback.
            string portableRoot = ResolveTrustedPortableRoot(trustedPortableRoot);
            string validatedRollbackDirectory = ValidateRollbackDirectory(rollbackDirectory, portableRoot);
            using var retentionLease = PeldedexUpdateRetention.AcquireLease(portableRoot);
            string desktopPath = Path.Combine(validatedRollbackDirectory, "App", "Desktop", "Peldedex.Desktop.exe");
            // The retained Desktop file version becomes the target version. RestoreRollbackAsync
            // later requires the live Desktop to report exactly this string after the swap.
            string rollbackVersion = ReadCompanionVersion(desktopPath);
            Report(progress, 5, "Preparing rollback", $"Restoring Peldedex {rollbackVersion}.");
            logPath = Path.Combine(portableRoot, "Logs", "Peldedex.Updater.log");
            Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
            await AppendLogAsync(logPath, $"Preparing Peldedex rollback to {rollbackVersion}.").ConfigureAwait(false);
            Report(progress, 10, "Closing Peldedex components", "Waiting for Peldedex Desktop, Service, and Web to close safely…");
            await WaitForCompanionsAsync(portableRoot, cancellationToken, progress).ConfigureAwait(false);
            var result = await RestoreRollbackAsync(portableRoot, validatedRollbackDirectory, rollbackVersion, logPath, cancellationToken, progress).ConfigureAwait(false);
            // The rollback folder's own name is passed as the current id; for folders created by
            // ApplyPackageAsync this is the request id in "N" format.
            TryPruneUpdates(portableRoot, timeProvider, Path.GetFileName(validatedRollbackDirectory));
            Report(progress, 100, "Peldedex restarted", result.Summary);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (logPath is not null)
            {
                // A logging failure is swallowed here so that the fixed result below is still
                // returned.
                try { await AppendLogAsync(logPath, $"Rollback failed ({exception.GetType().Name}): {exception.Message}").ConfigureAwait(false); }
                catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
            }
            // Unlike ApplyAsync, every rollback failure yields this one message, whatever the
            // exception.
            return new(false, "The retained Peldedex rollback could not be applied. Existing application files were retained or restored; review Logs/Peldedex.Updater.log.");
        }
    }

    /// <summary>
    /// Accepts only a path that is non-blank, at most 32,767 characters, free of control characters
    /// and fully qualified. It must already equal its own GetFullPath form, ignoring case, and end
    /// in .json. It must not be a reparse point or sit under one, and its parent must be exactly
    /// &lt;root&gt;\Updates\Staging.
    /// </summary>
    private static string ValidateRequestPath(string requestPath, string trustedPortableRoot)
    {
        if (string.IsNullOrWhiteSpace(requestPath) || requestPath.Length > short.MaxValue ||
            requestPath.Any(char.IsControl) || !Path.IsPathFullyQualified(requestPath))
            throw new InvalidDataException("The updater request path must be a bounded absolute path.");
        // The comparison below rejects any input that normalisation would change. For example
        // "C:\P\Updates\Staging\..\Staging\r.json" resolves to a different string and fails.
        string full = Path.GetFullPath(requestPath);
        if (!string.Equals(full, requestPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(full), ".json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The updater request path must be a canonical JSON file path.");
        // GetAttributes throws FileNotFoundException, an IOException, when the file is absent, so
        // a missing request fails here.
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The updater request must not be a reparse point.");
        EnsureNoReparseTraversal(full);
        // The parent must equal this folder exactly, so a request in a subfolder of Staging is
        // rejected too.
        string expectedStaging = Path.GetFullPath(Path.Combine(trustedPortableRoot, "Updates", "Staging"));
        if (!string.Equals(Path.GetDirectoryName(full), expectedStaging, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The updater request is outside this updater's portable Updates/Staging directory.");
        return full;
    }

    /// <summary>
    /// Applies the same bounded, canonical and no-reparse rules to a folder. The folder must exist
    /// and its parent must be exactly &lt;root&gt;\Updates\Rollback.
    /// </summary>
    private static string ValidateRollbackDirectory(string rollbackDirectory, string portableRoot)
    {
        if (string.IsNullOrWhiteSpace(rollbackDirectory) || rollbackDirectory.Length > short.MaxValue ||
            rollbackDirectory.Any(char.IsControl) || !Path.IsPathFullyQualified(rollbackDirectory))
            throw new InvalidDataException("The rollback directory must be a bounded absolute path.");
        string full = Path.GetFullPath(rollbackDirectory);
        if (!string.Equals(full, rollbackDirectory, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(full) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The retained rollback directory is invalid.");
        EnsureNoReparseTraversal(full);
        string expectedRoot = Path.GetFullPath(Path.Combine(portableRoot, "Updates", "Rollback"));
        // GetParent returns null for a drive root, and null never equals expectedRoot, so a root
        // path is rejected.
        if (!string.Equals(Directory.GetParent(full)?.FullName, expectedRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The rollback directory is outside this Peldedex portable installation.");
        return full;
    }

    /// <summary>
    /// Reads the whole request into memory in one pass and hands the bytes to the JSON
    /// deserializer.
    /// </summary>
    private static async Task<PeldedexUpdateApplyRequest> ReadRequestAsync(string requestPath, CancellationToken cancellationToken)
    {
        await using var input = new FileStream(requestPath, FileMode.Open, FileAccess.Read,
                                               FileShare.Read, 4096,
                                               FileOptions.SequentialScan | FileOptions.Asynchronous);
        // An empty file is rejected along with one over 64 KiB, and both checks run before the
        // buffer is allocated.
        if (input.Length is <= 0 or > PeldedexUpdateApplyBoundary.MaximumRequestBytes)
            throw new InvalidDataException("The updater request file has an invalid size.");
        // The size check above keeps the length within int range, so this checked cast cannot
        // overflow.
        var bytes = new byte[checked((int)input.Length)];
        // If the file shrinks between the length check and the read, ReadExactlyAsync throws
        // EndOfStreamException, an IOException.
        await input.ReadExactlyAsync(bytes, cancellationToken);
        return PeldedexUpdateJson.DeserializeApplyRequest(bytes);
    }

    /// <summary>
    /// Order matters: resolve the root, pin the request path, parse, and compare against the local
    /// endpoint and signature. Only then does it touch the package, hash it, and compare installed
    /// version and edition. Each step throws InvalidDataException or an IO exception, and nothing
    /// on disk is modified.
    /// </summary>
    private static async Task<ValidatedPeldedexUpdateRequest> LoadVerifiedRequestAsync(
        string requestPath, TimeProvider timeProvider, CancellationToken cancellationToken,
        string? trustedPortableRoot)
    {
        string portableRoot = ResolveTrustedPortableRoot(trustedPortableRoot);
        string canonicalRequestPath = ValidateRequestPath(requestPath, portableRoot);
        var request = await ReadRequestAsync(canonicalRequestPath, cancellationToken).ConfigureAwait(false);
        // The endpoint comes from the install's own App\Service configuration, not from the
        // request, so ValidateRequest can compare the two.
        var endpoint = ReadTrustedEndpoint(portableRoot);
        var verified = ValidateRequest(request, canonicalRequestPath, endpoint, timeProvider.GetUtcNow());
        // ValidateRequest has already confirmed that LocalPackagePath is canonical and sits beside
        // the request, so only existence, size and content remain to check.
        var package = new FileInfo(request.LocalPackagePath);
        // The length must match the request exactly and lie between 1 byte and 512 MiB, which is
        // 536,870,912 bytes.
        if (!package.Exists || package.Length != request.PackageLength || package.Length is <= 0 or > 512L * 1024 * 1024)
            throw new InvalidDataException("The staged update package length is invalid.");
        await using var input = new FileStream(package.FullName, FileMode.Open, FileAccess.Read,
                                               FileShare.Read, 128 * 1024,
                                               FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The digest is formatted as lowercase hex and compared ordinally, so the manifest's
        // PackageSha256 must be the same 64 lowercase hex characters.
        string packageHash = Convert.ToHexStringLower(
            await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false));
        if (!string.Equals(packageHash, verified.Manifest.PackageSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The staged update package hash is invalid.");
        string desktopPath = Path.Combine(portableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
        // The installed version is the Desktop executable's file version cut to three parts, as
        // ReadCompanionVersion formats it.
        string installedCurrentVersion = ReadCompanionVersion(desktopPath);
        // Catches an install that changed after the request was prepared. For example, a request
        // expecting "2.4.1" while Desktop now reports "2.4.2" is rejected.
        if (!string.Equals(installedCurrentVersion, request.ExpectedCurrentVersion, StringComparison.Ordinal))
            throw new InvalidDataException("The installed Peldedex version no longer matches the prepared update request.");
        // The installed edition is read for the expected version and compared with the package's
        // edition at the signed version; when Supersedes returns false the request is refused.
        var installedEdition = PeldedexPackageEdition.ReadInstalled(
            portableRoot, PeldedexUpdateManifestValidator.ParseReleaseVersion(request.ExpectedCurrentVersion));
        if (!PeldedexPackageEdition.Supersedes(
            PeldedexPackageEdition.ReadPackage(package.FullName, verified.Version), installedEdition))
            throw new InvalidDataException(
                "The update package does not supersede the installed Peldedex (full beats demo, then a higher version).");
        // The record carries the root, canonical request path, parsed request and verified
        // manifest that ApplyAsync uses for every later step.
        return new(portableRoot, canonicalRequestPath, request, verified);
    }

    /// <summary>
    /// The envelope requires schema 3, a non-empty id, a positive package length and a non-blank
    /// expected version. The time window is [now − 15 min, now + 1 min]. For example, at 12:00 a
    /// request created at 11:44 is 16 minutes old and fails, while one created at 12:00:30 passes.
    /// </summary>
    private static PeldedexVerifiedUpdateManifest ValidateRequest(PeldedexUpdateApplyRequest request,
                                                              string requestPath, PeldedexUpdateEndpoint endpoint,
                                                              DateTimeOffset nowUtc)
    {
        if (request.SchemaVersion != 3 ||
            request.RequestId == Guid.Empty || request.PackageLength <= 0 ||
            string.IsNullOrWhiteSpace(request.ExpectedCurrentVersion))
            throw new InvalidDataException("The updater request envelope is invalid.");
        if (request.CreatedAtUtc > nowUtc + TimeSpan.FromMinutes(1) ||
            nowUtc - request.CreatedAtUtc > MaximumRequestAge)
            throw new InvalidDataException("The updater request has expired.");
        // Both URIs must match the local configuration's AbsoluteUri forms character for
        // character.
        if (!string.Equals(request.ManifestSourceUri, endpoint.ManifestUri.AbsoluteUri, StringComparison.Ordinal) ||
            !string.Equals(request.PackageBaseUri, endpoint.PackageBaseUri.AbsoluteUri, StringComparison.Ordinal))
            throw new InvalidDataException("The updater request endpoint does not match the trusted local Peldedex configuration.");
        // The parsed value is discarded; this step only parses ExpectedCurrentVersion before the
        // signature work runs.
        PeldedexUpdateManifestValidator.ParseReleaseVersion(request.ExpectedCurrentVersion);
        // The manifest object is re-serialised into canonical form and that form is what gets
        // verified, not the bytes as written in the request file.
        var verified = PeldedexUpdateManifestCodec.VerifyAndParse(
            PeldedexUpdateManifestCodec.WriteCanonicalManifest(request.Manifest),
            PeldedexNativeUpdateManifestTrust.Instance, endpoint);
        // The package path is checked only after the signature verification succeeded.
        ValidateLocalPackagePath(request.LocalPackagePath, requestPath);
        return verified;
    }

    private static PeldedexUpdateEndpoint ReadTrustedEndpoint(string portableRoot)
    {
        // The endpoint options are loaded from the live App\Service folder under the resolved
        // root; a failed load is reported as invalid data.
        string serviceDirectory = Path.GetFullPath(Path.Combine(portableRoot, "App", "Service"));
        if (!OfficialEndpointOptionsLoader.TryLoadForServiceApplication(serviceDirectory,
                out var options))
            throw new InvalidDataException("The trusted local official endpoint configuration is invalid.");
        return PeldedexUpdateEndpoint.ForBuild(options.PeldedexUpdateManifestUri,
                                              options.PeldedexUpdatePackageBaseUri,
                                              PeldedexBuild.LicenceRequired);
    }

    /// <summary>
    /// With a non-null argument the given path is used directly. Otherwise the root is derived from
    /// the executable's folder in one of two layouts: &lt;root&gt;\App\Updater, or
    /// &lt;root&gt;\Updates\Runner\&lt;folder&gt;. For example C:\P\Updates\Runner\x1\ yields C:\P.
    /// Either way the marker file must hold the exact text after trimming.
    /// </summary>
    private static string ResolveTrustedPortableRoot(string? testPortableRoot)
    {
        string? root;
        if (testPortableRoot is not null)
        {
            root = Path.GetFullPath(testPortableRoot);
        }
        else
        {
            // Trailing separators are trimmed so that DirectoryInfo.Name is the last folder name
            // rather than an empty string.
            var baseDirectory = new DirectoryInfo(Path.GetFullPath(
                AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar,
                                                 Path.AltDirectorySeparatorChar)));
            DirectoryInfo? runnerRootDirectory = null;
            // The first layout requires the executable folder to be named Updater and its parent
            // App; the root is App's parent.
            if (string.Equals(baseDirectory.Name, "Updater", StringComparison.OrdinalIgnoreCase) &&
                baseDirectory.Parent is { } applicationDirectory &&
                string.Equals(applicationDirectory.Name, "App", StringComparison.OrdinalIgnoreCase))
                runnerRootDirectory = applicationDirectory.Parent;
            else if (baseDirectory.Parent is { } runnerDirectory &&
                     string.Equals(runnerDirectory.Name, "Runner", StringComparison.OrdinalIgnoreCase) &&
                     runnerDirectory.Parent is { } updatesDirectory &&
                     string.Equals(updatesDirectory.Name, "Updates", StringComparison.OrdinalIgnoreCase))
                runnerRootDirectory = updatesDirectory.Parent;
            // Any other location, or a layout with no parent left, fails before the marker is
            // read.
            if (runnerRootDirectory is null)
                throw new InvalidDataException("The updater executable is outside a reviewed portable updater layout.");
            root = runnerRootDirectory.FullName;
        }
        // The marker rules apply to an explicit root as well as a detected one.
        string markerPath = Path.Combine(root, ".peldedex-root");
        if (!File.Exists(markerPath) || (File.GetAttributes(markerPath) & FileAttributes.ReparsePoint) != 0 ||
            !string.Equals(File.ReadAllText(markerPath).Trim(), "Peldedex portable root marker.", StringComparison.Ordinal))
            throw new InvalidDataException("The updater portable root marker is missing or invalid.");
        // The marker itself was checked for a reparse attribute above, so this call covers the
        // folders above it.
        EnsureNoReparseTraversal(markerPath);
        return root;
    }

    /// <summary>
    /// Applies the request path rules with a .zip extension. The package must be in the same folder
    /// as the request, and that folder must be named Staging inside a folder named Updates. Because
    /// ValidateRequestPath already pinned the request folder to the root's Updates\Staging, the
    /// package ends up in that same folder.
    /// </summary>
    private static void ValidateLocalPackagePath(string packagePath, string requestPath)
    {
        if (string.IsNullOrWhiteSpace(packagePath) || packagePath.Length > short.MaxValue ||
            packagePath.Any(char.IsControl) || !Path.IsPathFullyQualified(packagePath))
            throw new InvalidDataException("The local update package path must be a bounded absolute path.");
        string full = Path.GetFullPath(packagePath);
        if (!string.Equals(full, packagePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(full), ".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The local update package path must be a canonical ZIP file path.");
        if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("The local update package must not be a reparse point.");
        EnsureNoReparseTraversal(full);
        string requestDirectory = Path.GetDirectoryName(requestPath) ??
                                  throw new InvalidDataException("The updater request has no parent directory.");
        string packageDirectory = Path.GetDirectoryName(full) ??
                                  throw new InvalidDataException("The update package has no parent directory.");
        // The throw expression makes a null value impossible despite the nullable declaration.
        string? stagingParent = Path.GetDirectoryName(requestDirectory) ??
                                throw new InvalidDataException("The updater staging directory has no parent.");
        // The folder comparisons ignore case, consistent with the other path checks in this class.
        if (!string.Equals(requestDirectory, packageDirectory, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(requestDirectory), "Staging", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(stagingParent), "Updates", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The request and package must be direct children of the same Peldedex Updates/Staging directory.");
    }

    /// <summary>
    /// Waits (with retries) for every companion that locks the live install files to close.
    /// The updater waits up to five minutes instead of failing on a single short timeout.
    /// </summary>
    private static async Task WaitForCompanionsAsync(string portableRoot, CancellationToken cancellationToken,
                                                     Action<PeldedexUpdaterProgress>? progress)
    {
        // The Service executable is passed to Observe a second time, apart from the expected set.
        string serviceExecutable = Path.GetFullPath(Path.Combine(portableRoot, "App", "Service", "Peldedex.Service.exe"));
        var expectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(Path.Combine(portableRoot, "App", "Desktop", "Peldedex.Desktop.exe")),
            serviceExecutable,
            Path.GetFullPath(Path.Combine(portableRoot, "App", "Web", "Peldedex.Web.exe"))
        };
        // The elapsed time is measured locally, so the five-minute limit is independent of the
        // time provider.
        var waiting = Stopwatch.StartNew();
        var deadline = TimeSpan.FromMinutes(5);
        var attempts = 0;
        // Kept outside the loop so that the timeout message uses the last observation's answer.
        var onlyFirewallHelper = false;
        var stillRunning = string.Empty;
        // Polls every 250 ms, so five minutes allow about 1,200 observations.
        while (waiting.Elapsed < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var running = UpdateCompanionProcesses.Observe(expectedPaths, serviceExecutable);
            // Only the Observation part of each entry is passed on; AnyRunning also reports
            // whether the firewall helper is the only thing still running.
            if (!UpdateCompanionProcesses.AnyRunning(running.Select(process => process.Observation).ToArray(),
                out onlyFirewallHelper))
            {
                Report(progress, 18, "Peldedex components closed", "Applying the verified update files…");
                return;
            }
            stillRunning = UpdateCompanionProcesses.Describe(running);
            // Progress is reported on every fourth poll, about once a second. It shows 14 while
            // only the firewall helper remains and 12 otherwise.
            if (++attempts % 4 == 0)
                Report(progress, onlyFirewallHelper ? 14 : 12,
                       onlyFirewallHelper ? "Waiting for firewall helper" : "Closing Peldedex components",
                       $"Waiting for {stillRunning} to close · {UpdateCompanionProcesses.FormatElapsed(waiting.Elapsed)}");
            // A cancelled token makes the delay throw OperationCanceledException. ApplyAsync and
            // RollbackAsync let that escape, while the rollback wait in ApplyPackageAsync swallows
            // it.
            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
        // The deadline is reported as a TimeoutException, which the callers turn into a failed
        // result.
        throw new TimeoutException(onlyFirewallHelper
            ? $"Peldedex's elevated firewall helper ({stillRunning}) did not close within {UpdateCompanionProcesses.FormatElapsed(deadline)}. Restart Windows, then run the update again."
            : $"Closing Peldedex components did not finish within {UpdateCompanionProcesses.FormatElapsed(deadline)}: still running {stillRunning}.");
    }

    /// <summary>
    /// Extracts into Updates/Apply/&lt;id&gt;/Payload, then swaps App, Docs and Tools and then each
    /// root file, moving the old copies to Updates/Rollback/&lt;id&gt;. It checks the new Desktop
    /// version, starts Desktop and confirms it stays up. An exception from the swap onward rolls
    /// everything back, then rethrows, or wraps the error in PeldedexUpdateBlockedException when
    /// diagnostics identified a blocker.
    /// </summary>
    private static async Task<PeldedexUpdateApplyResult> ApplyPackageAsync(ValidatedPeldedexUpdateRequest validated,
                                                                       string logPath, CancellationToken cancellationToken,
                                                                       Action<PeldedexUpdaterProgress>? progress)
    {
        string requestId = validated.Request.RequestId.ToString("N");
        // Every path is keyed by the request id, so separate requests never share Apply or
        // Rollback folders.
        string staging = Path.Combine(validated.PortableRoot, "Updates", "Apply", requestId);
        string payloadRoot = Path.Combine(staging, "Payload");
        string rollbackRoot = Path.Combine(validated.PortableRoot, "Updates", "Rollback", requestId);
        Directory.CreateDirectory(payloadRoot);
        Directory.CreateDirectory(rollbackRoot);
        Report(progress, 20, "Extracting update", "Validating and extracting the signed Peldedex package…");
        // Extraction runs before the try, so a bad package fails with the live install untouched.
        // Its percentages map onto 20–60; for example 50% becomes 20 + 50 × 40 / 100 = 40.
        await ExtractAndValidatePackageAsync(validated.Request.LocalPackagePath, payloadRoot,
                                             validated.VerifiedManifest.Version, cancellationToken,
                                             percent => Report(progress, 20 + percent * 40 / 100,
                                                               "Extracting update", "Validating and extracting the signed Peldedex package…"))
            .ConfigureAwait(false);
        await AppendLogAsync(logPath, "Signed package extracted and validated.").ConfigureAwait(false);
        // Records each live folder the new copy has occupied, which the catch moves into Failed.
        List<string> installedDirectories = [];
        // Pairs are added only after the old folder was moved aside successfully, so the catch
        // restores only backups that really exist.
        List<(string Live, string Backup)> backedUpDirectories = [];
        // Root documentation and package-content files are installed last; each
        // root file is tracked as an independent item.
        List<string> installedFiles = [];
        List<(string Live, string Backup)> backedUpFiles = [];
        // Holds the live path being replaced when a failure happens, for UpdateBlockerDiagnostics.
        string? moveTarget = null;
        try
        {
            // App is replaced first, and the catch also removes it first.
            string[] updateDirectories = ["App", "Docs", "Tools"];
            for (int directoryIndex = 0; directoryIndex < updateDirectories.Length; directoryIndex++)
            {
                string directory = updateDirectories[directoryIndex];
                // Progress steps through 64, 73 and 82 for the three folders.
                Report(progress, 64 + directoryIndex * 9, "Installing update files", $"Replacing Peldedex {directory} files…");
                string source = Path.Combine(payloadRoot, directory);
                string live = Path.Combine(validated.PortableRoot, directory);
                string backup = Path.Combine(rollbackRoot, directory);
                // A missing folder aborts after earlier folders were already swapped, and the
                // catch undoes those.
                if (!Directory.Exists(source)) throw new InvalidDataException($"The update package is missing {directory}.");
                moveTarget = live;
                // When no live folder exists there is nothing to back up, and rollback only moves
                // the new folder into Failed.
                if (Directory.Exists(live))
                {
                    MoveWithRetry(() => Directory.Move(live, backup));
                    backedUpDirectories.Add((live, backup));
                }
                // If this move fails after the backup move succeeded, the live slot is empty and
                // the catch moves the backup back into it.
                MoveWithRetry(() => Directory.Move(source, live));
                installedDirectories.Add(live);
            }
            // ToArray snapshots the list because files are moved out of the folder being
            // enumerated. After the three folders are gone, only top-level files such as
            // .peldedex-root remain in Payload.
            foreach (var source in Directory.EnumerateFiles(payloadRoot, "*", SearchOption.TopDirectoryOnly).ToArray())
            {
                Report(progress, 91, "Installing update files", "Completing Peldedex replacement…");
                string name = Path.GetFileName(source);
                string live = Path.Combine(validated.PortableRoot, name);
                // Old root files are kept under RootFiles, which is where RestoreRollbackAsync
                // looks for them.
                string backup = Path.Combine(rollbackRoot, "RootFiles", name);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                moveTarget = live;
                if (File.Exists(live))
                {
                    MoveWithRetry(() => File.Move(live, backup));
                    backedUpFiles.Add((live, backup));
                }
                MoveWithRetry(() => File.Move(source, live));
                installedFiles.Add(live);
            }
            // The check reads the Desktop that is now live, so a swap that left the wrong
            // executable in place triggers a rollback.
            string desktop = Path.Combine(validated.PortableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
            string installedVersion = ReadCompanionVersion(desktop);
            if (!string.Equals(installedVersion, validated.VerifiedManifest.Version.ToString(3), StringComparison.Ordinal))
                throw new InvalidDataException("The installed Desktop version did not match the signed package.");
            await AppendLogAsync(logPath, $"Peldedex {installedVersion} files installed; starting Desktop.").ConfigureAwait(false);
            Report(progress, 94, "Starting Peldedex", $"Starting Peldedex {installedVersion}…");
            // UseShellExecute starts Desktop through the Windows shell in its own folder.
            var startInfo = new ProcessStartInfo(desktop)
            {
                WorkingDirectory = Path.GetDirectoryName(desktop),
                UseShellExecute = true
            };
            // Process.Start can return null; that case is turned into an exception so the catch
            // rolls back.
            using var startedDesktop = Process.Start(startInfo) ??
                                       throw new InvalidOperationException("Windows did not start the updated Desktop.");
            // Cancellation or an early exit here also lands in the catch, so the old version is
            // restored.
            await ConfirmDesktopStartedAsync(startedDesktop, cancellationToken).ConfigureAwait(false);
            Report(progress, 98, "Peldedex started", $"Peldedex {installedVersion} remained running after startup.");
            return new(true, $"Peldedex {installedVersion} was installed and started. Rollback files remain under Updates/Rollback/{requestId}.");
        }
        catch (Exception exception)
        {
            // Each log write in the catch swallows IO and access errors so the rollback itself
            // still runs.
            try { await AppendLogAsync(logPath, $"Update failed during replacement ({exception.GetType().Name}); rolling back.").ConfigureAwait(false); }
            catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
            // Returns null unless the diagnostics identify what blocked the move; a non-null value
            // changes the exception thrown at the end.
            UpdateBlock? block = UpdateBlockerDiagnostics.Inspect(exception, moveTarget);
            try { if (block is not null) await AppendLogAsync(logPath, block.LogLine()).ConfigureAwait(false); }
            catch (Exception logException) when (logException is IOException or UnauthorizedAccessException) { }
            string failedRoot = Path.Combine(rollbackRoot, "Failed");
            List<string> problems = [];
            // Give companions a bounded 30 s to close before rolling back.
            try
            {
                // The wait is capped at 30 s, well inside WaitForCompanionsAsync's five minutes.
                // Its cancellation or timeout is swallowed, and rollback proceeds whether or not
                // the processes closed.
                using var companionWait = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await WaitForCompanionsAsync(validated.PortableRoot, companionWait.Token, null)
                    .ConfigureAwait(false);
            }
            catch (Exception waitFailure) when (waitFailure is not OutOfMemoryException) { }
            // The ordering is stable, so App goes first and Docs and Tools keep their install
            // order.
            var rollbackDirectories = installedDirectories.OrderBy(
                directory => string.Equals(Path.GetFileName(directory), "App", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ToList();
            // Becomes false only when App could not be moved into Failed.
            bool appMovedAside = true;
            foreach (string installed in rollbackDirectories)
            {
                bool app = string.Equals(Path.GetFileName(installed), "App", StringComparison.OrdinalIgnoreCase);
                // App is moved aside first. If it stays locked, never overwrite the new
                // App in place; leave the new version installed instead.
                if (!appMovedAside)
                    break;
                // Each move aside gets up to 10 attempts 500 ms apart. A folder that is already
                // absent counts as success.
                if (!TryWithRetry(() => {
                    if (!Directory.Exists(installed)) return;
                    Directory.CreateDirectory(failedRoot);
                    Directory.Move(installed, Path.Combine(failedRoot, Path.GetFileName(installed)));
                }))
                {
                    problems.Add(Path.GetFileName(installed));
                    if (app)
                        appMovedAside = false;
                }
            }
            if (appMovedAside)
            {
                // Root files are moved aside in reverse install order. Overwriting lets a file of
                // the same name already in Failed be replaced.
                for (int i = installedFiles.Count - 1; i >= 0; i--)
                {
                    string installed = installedFiles[i];
                    if (!TryWithRetry(() => {
                        if (!File.Exists(installed)) return;
                        Directory.CreateDirectory(failedRoot);
                        File.Move(installed, Path.Combine(failedRoot, Path.GetFileName(installed)), overwrite: true);
                    }))
                    {
                        problems.Add(Path.GetFileName(installed));
                    }
                }
                // Backups return in reverse order and only into an empty live slot. A slot still
                // occupied by a new folder that could not be moved aside counts as present here;
                // that name was already recorded above.
                for (int i = backedUpDirectories.Count - 1; i >= 0; i--)
                {
                    var (live, backup) = backedUpDirectories[i];
                    if (!TryWithRetry(() => {
                        if (Directory.Exists(backup) && !Directory.Exists(live)) Directory.Move(backup, live);
                    }) || !Directory.Exists(live))
                    {
                        problems.Add(Path.GetFileName(live));
                    }
                }
                // The same rule applies to root files: the backup is restored only when the live
                // name is free, and the check afterwards confirms a live file exists.
                for (int i = backedUpFiles.Count - 1; i >= 0; i--)
                {
                    var (live, backup) = backedUpFiles[i];
                    if (!TryWithRetry(() => {
                        if (File.Exists(backup) && !File.Exists(live)) File.Move(backup, live);
                    }) || !File.Exists(live))
                    {
                        problems.Add(Path.GetFileName(live));
                    }
                }
            }
            else
            {
                // With App still in use, only backups whose live slot is empty are put back, such
                // as a folder whose own swap failed midway. Occupied slots keep the new content.
                problems.Add("the new version was left in place because its App folder is still in use");
                foreach (var (live, backup) in backedUpDirectories)
                {
                    if (!Directory.Exists(live) && !TryWithRetry(() => { if (Directory.Exists(backup)) Directory.Move(backup, live); }))
                        problems.Add(Path.GetFileName(live));
                }
                foreach (var (live, backup) in backedUpFiles)
                {
                    if (!File.Exists(live) && !TryWithRetry(() => { if (File.Exists(backup)) File.Move(backup, live); }))
                        problems.Add(Path.GetFileName(live));
                }
            }
            // Names are de-duplicated ignoring case, because one item can be recorded by more than
            // one loop.
            await AppendLogAsync(logPath, problems.Count == 0
                ? "Rollback completed."
                : $"Rollback incomplete; still in use or missing: {string.Join(", ", problems.Distinct(StringComparer.OrdinalIgnoreCase))}. The previous version is kept under Updates/Rollback/{requestId}.").ConfigureAwait(false);
            string desktop = Path.Combine(validated.PortableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
            // The restart runs only when App was moved aside and a Desktop executable is present.
            // It is not confirmed with the three-second check, and shell start failures are only
            // logged.
            if (appMovedAside && File.Exists(desktop))
            {
                try
                {
                    Process.Start(new ProcessStartInfo(desktop)
                    {
                        WorkingDirectory = Path.GetDirectoryName(desktop),
                        UseShellExecute = true
                    });
                    await AppendLogAsync(logPath, "Restored Peldedex Desktop restart requested.").ConfigureAwait(false);
                }
                catch (Exception restartException) when (restartException is InvalidOperationException or Win32Exception)
                {
                    await AppendLogAsync(logPath, $"Rollback restored the files but Desktop restart failed ({restartException.GetType().Name}).").ConfigureAwait(false);
                }
            }
            // The blocked exception carries a user message built from whether the rollback left
            // any problems. Otherwise throw rethrows the original exception with its stack trace.
            if (block is not null)
                throw new PeldedexUpdateBlockedException(block.Describe(problems.Count == 0, requestId), exception);
            throw;
        }
    }

    /// <summary>
    /// Moves the current App, Docs, Tools and matching root files into a fresh
    /// Updates/Apply/manual-rollback-&lt;guid&gt;/Current folder and moves the retained copies into
    /// their places. It then verifies the Desktop version and starts it. The random GUID keeps
    /// repeated rollbacks from colliding.
    /// </summary>
    private static async Task<PeldedexUpdateApplyResult> RestoreRollbackAsync(string portableRoot,
                                                                            string rollbackRoot,
                                                                            string rollbackVersion,
                                                                            string logPath,
                                                                            CancellationToken cancellationToken,
                                                                            Action<PeldedexUpdaterProgress>? progress)
    {
        string currentRoot = Path.Combine(Path.Combine(portableRoot, "Updates", "Apply",
                                                       $"manual-rollback-{Guid.NewGuid():N}"), "Current");
        Directory.CreateDirectory(currentRoot);
        List<(string Live, string Current)> movedCurrentDirectories = [];
        List<string> restoredDirectories = [];
        List<(string Live, string Current)> movedCurrentFiles = [];
        List<string> restoredFiles = [];
        try
        {
            // Swap the retained App/Docs/Tools directories back in; root files kept under
            // the RootFiles subdirectory are restored individually.
            string[] updateDirectories = ["App", "Docs", "Tools"];
            // Progress steps through 28, 46 and 64 for the three folders.
            for (int directoryIndex = 0; directoryIndex < updateDirectories.Length; directoryIndex++)
            {
                string directory = updateDirectories[directoryIndex];
                Report(progress, 28 + directoryIndex * 18, "Restoring Peldedex files", $"Restoring retained {directory} files…");
                string rollback = Path.Combine(rollbackRoot, directory);
                string live = Path.Combine(portableRoot, directory);
                string current = Path.Combine(currentRoot, directory);
                // All three folders must be retained. A missing one aborts here, and the catch
                // undoes any folder already swapped.
                if (!Directory.Exists(rollback))
                    throw new InvalidDataException($"The retained rollback is missing {directory}.");
                if (Directory.Exists(live))
                {
                    MoveWithRetry(() => Directory.Move(live, current));
                    movedCurrentDirectories.Add((live, current));
                }
                MoveWithRetry(() => Directory.Move(rollback, live));
                restoredDirectories.Add(live);
            }
            // Only names present in RootFiles are swapped. Current root files with no retained
            // counterpart stay in place, and when RootFiles is absent no root file moves.
            string rollbackRootFiles = Path.Combine(rollbackRoot, "RootFiles");
            if (Directory.Exists(rollbackRootFiles))
            {
                foreach (var rollbackFile in Directory.EnumerateFiles(rollbackRootFiles, "*", SearchOption.TopDirectoryOnly))
                {
                    string name = Path.GetFileName(rollbackFile);
                    string live = Path.Combine(portableRoot, name);
                    string current = Path.Combine(currentRoot, "RootFiles", name);
                    Directory.CreateDirectory(Path.GetDirectoryName(current)!);
                    if (File.Exists(live))
                    {
                        MoveWithRetry(() => File.Move(live, current));
                        movedCurrentFiles.Add((live, current));
                    }
                    MoveWithRetry(() => File.Move(rollbackFile, live));
                    restoredFiles.Add(live);
                }
            }
            string desktop = Path.Combine(portableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
            // The Desktop that is now live must report the version read before the swap; a
            // mismatch undoes the swap.
            if (!string.Equals(ReadCompanionVersion(desktop), rollbackVersion, StringComparison.Ordinal))
                throw new InvalidDataException("The restored Peldedex Desktop version did not match the retained rollback.");
            await AppendLogAsync(logPath, $"Peldedex {rollbackVersion} rollback files restored; starting Desktop.").ConfigureAwait(false);
            Report(progress, 92, "Starting Peldedex", $"Starting restored Peldedex {rollbackVersion}…");
            using var startedDesktop = Process.Start(new ProcessStartInfo(desktop)
            {
                WorkingDirectory = Path.GetDirectoryName(desktop),
                UseShellExecute = true
            }) ?? throw new InvalidOperationException("Windows did not start the restored Peldedex Desktop.");
            // As in ApplyPackageAsync, Desktop must still be running three seconds after start.
            await ConfirmDesktopStartedAsync(startedDesktop, cancellationToken).ConfigureAwait(false);
            Report(progress, 98, "Peldedex started", $"Peldedex {rollbackVersion} remained running after startup.");
            return new(true, $"Peldedex {rollbackVersion} was restored and started. The replaced version is retained under Updates/Apply.");
        }
        catch
        {
            // The swap did not complete; return displaced files to their original locations.
            for (int i = restoredFiles.Count - 1; i >= 0; i--)
            {
                // Restored copies leave first, because the current copies can return only to empty
                // slots.
                string restored = restoredFiles[i];
                string origin = Path.Combine(rollbackRoot, "RootFiles", Path.GetFileName(restored));
                // The file goes back into RootFiles only when that name is free there. If the move
                // fails, the live file is deleted so the current copy can return to its slot.
                if (!TryWithRetry(() => {
                    if (File.Exists(restored) && !File.Exists(origin)) File.Move(restored, origin);
                })) TryDeleteFile(restored);
            }
            // Folders go back in reverse order into the rollback folder. The TryWithRetry result
            // is ignored, so a folder that stays locked remains live.
            for (int i = restoredDirectories.Count - 1; i >= 0; i--)
            {
                string restored = restoredDirectories[i];
                string origin = Path.Combine(rollbackRoot, Path.GetFileName(restored));
                TryWithRetry(() => {
                    if (Directory.Exists(restored) && !Directory.Exists(origin)) Directory.Move(restored, origin);
                });
            }
            // Current folders return only to empty live slots, which the previous loop freed when
            // it succeeded.
            for (int i = movedCurrentDirectories.Count - 1; i >= 0; i--)
            {
                var (live, current) = movedCurrentDirectories[i];
                TryWithRetry(() => {
                    if (Directory.Exists(current) && !Directory.Exists(live)) Directory.Move(current, live);
                });
            }
            // Current root files come back last; then the original exception is rethrown and
            // RollbackAsync turns it into a failed result.
            for (int i = movedCurrentFiles.Count - 1; i >= 0; i--)
            {
                var (live, current) = movedCurrentFiles[i];
                TryWithRetry(() => {
                    if (File.Exists(current) && !File.Exists(live)) File.Move(current, live);
                });
            }
            throw;
        }
    }

    /// <summary>
    /// Rejects the whole package if any rule fails: 10–512 entries, and relative names with forward
    /// slashes that are unique ignoring case. No links, nothing under the mutable top-level
    /// folders, at most 1 GiB declared, and every path inside payloadRoot. After extraction the
    /// root marker and the four executables at the signed version are required.
    /// </summary>
    private static async Task ExtractAndValidatePackageAsync(string packagePath, string payloadRoot,
                                                             Version expectedVersion,
                                                             CancellationToken cancellationToken,
                                                             Action<int>? reportPercent = null)
    {
        var observed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalLength = 0;
        using (var archive = ZipFile.OpenRead(packagePath))
        {
            // The entry count is checked first, so an oversized archive is refused before any file
            // is written.
            if (archive.Entries.Count is < 10 or > 512)
                throw new InvalidDataException("The Peldedex package entry count is invalid.");
            int totalEntries = archive.Entries.Count;
            int entryIndex = 0;
            foreach (var zipEntry in archive.Entries)
            {
                entryIndex++;
                cancellationToken.ThrowIfCancellationRequested();
                string name = zipEntry.FullName;
                // Each name must be non-blank, at most 512 characters, use only forward slashes
                // and not start with "/". It must also have no colon and no control characters,
                // and not repeat an earlier name ignoring case.
                if (string.IsNullOrWhiteSpace(name) || name.Length > 512 || name.Contains('\\') ||
                    name.StartsWith('/') || name.Contains(':') || name.Any(char.IsControl) ||
                    !observed.Add(name))
                    throw new InvalidDataException("The Peldedex package contains an unsafe entry.");
                // The high 16 bits of the external attributes hold the Unix mode, where 0xA000
                // marks a symbolic link. The low bit 0x400 is the Windows reparse-point attribute.
                int mode = (zipEntry.ExternalAttributes >> 16) & 0xF000;
                if (mode == 0xA000 || (zipEntry.ExternalAttributes & 0x400) != 0)
                    throw new InvalidDataException("The Peldedex package contains an unsafe entry.");
                string first = name.TrimEnd('/').Split('/', StringSplitOptions.None)[0];
                // These folders may appear only as bare directory entries, which are skipped. For
                // example "Data/" passes and nothing is created, while "Data/x.db" is rejected.
                if (first is "Config" or "Data" or "Logs" or "Runtime")
                {
                    if (!string.Equals(name, first + "/", StringComparison.Ordinal))
                        throw new InvalidDataException("The Peldedex update package attempted to replace mutable data.");
                    continue;
                }
                // Any other top-level name must be a plain root file such as "README.txt".
                // "Foo/bar" is rejected, and so is a directory entry like "Foo/".
                if (first is not ("App" or "Docs" or "Tools") && name.Contains('/'))
                    throw new InvalidDataException("The Peldedex package has an unknown top-level directory.");
                // The declared uncompressed Length is summed across entries; directory entries add
                // zero. The cap is 1,073,741,824 bytes.
                totalLength += zipEntry.Length;
                if (totalLength > 1024L * 1024 * 1024)
                    throw new InvalidDataException("The expanded Peldedex package is too large.");
                string relative = name.Replace('/', Path.DirectorySeparatorChar);
                // Resolving the combined path exposes "..". For example "App/../../x" passes the
                // top-level check but resolves outside payloadRoot and is rejected.
                string destination = Path.GetFullPath(Path.Combine(payloadRoot, relative));
                if (!destination.StartsWith(payloadRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The Peldedex package escaped its staging root.");
                if (name.EndsWith('/'))
                {
                    Directory.CreateDirectory(destination);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var input = zipEntry.Open();
                // CreateNew makes an existing file at the destination an IOException, for instance
                // one left in Payload by an earlier run of the same request.
                await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write,
                                                        FileShare.None, MaximumRequestBytes,
                                                        FileOptions.Asynchronous);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                // Progress is reported per file entry only. Entry 50 of 200 gives 25, which the
                // caller maps to 30.
                reportPercent?.Invoke(entryIndex * 100 / totalEntries);
            }
            // The marker that ResolveTrustedPortableRoot later requires at the live root must ship
            // in the package with the exact same text.
            string rootMarker = Path.Combine(payloadRoot, ".peldedex-root");
            if (!File.Exists(rootMarker) ||
                !string.Equals(File.ReadAllText(rootMarker).Trim(), "Peldedex portable root marker.", StringComparison.Ordinal))
                throw new InvalidDataException("The Peldedex package root marker is invalid.");
            // Each executable's three-part file version must equal the signed version. A package
            // with a stale Updater or Web build is therefore refused.
            string[] requiredCompanions =
            [
                "App/Desktop/Peldedex.Desktop.exe",
                "App/Service/Peldedex.Service.exe",
                "App/Web/Peldedex.Web.exe",
                "App/Updater/Peldedex.Updater.exe"
            ];
            foreach (string relative in requiredCompanions)
            {
                string full = Path.Combine(payloadRoot, relative.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(full) || !string.Equals(ReadCompanionVersion(full), expectedVersion.ToString(3), StringComparison.Ordinal))
                    throw new InvalidDataException("A required Peldedex companion is missing or has the wrong version.");
            }
        }
    }

    private static async Task AppendLogAsync(string path, string message)
    {
        // The log is first passed to RotateAppendLog with a 4 MiB limit (4,194,304 bytes).
        // Rotation errors are ignored so that the append still happens.
        try { OwnedArtifactRetention.RotateAppendLog(path, 4L * 1024 * 1024); }
        catch (Exception rotation) when (rotation is IOException or UnauthorizedAccessException or InvalidDataException) { }
        // The timestamp uses the round-trip "O" format in UTC, taken from the system clock rather
        // than the TimeProvider.
        string line = $"{DateTimeOffset.UtcNow:O} {message}{Environment.NewLine}";
        // Errors from the append itself propagate to the caller, which decides whether to swallow
        // them.
        await File.AppendAllTextAsync(path, line).ConfigureAwait(false);
    }

    private static async Task ConfirmDesktopStartedAsync(Process desktop, CancellationToken cancellationToken)
    {
        // A fixed three-second wait; a Desktop that exits after this window is not detected, and
        // cancellation throws here.
        await Task.Delay(TimeSpan.FromSeconds(3), cancellationToken).ConfigureAwait(false);
        if (desktop.HasExited)
            throw new InvalidOperationException("The restarted Peldedex Desktop exited during startup.");
    }

    private static void Report(Action<PeldedexUpdaterProgress>? progress, int percent, string stage, string detail)
        => progress?.Invoke(new(Math.Clamp(percent, 0, 100), stage, detail));

    private static string ReadCompanionVersion(string path)
    {
        // FileNotFoundException is an IOException, so InspectAsync reports a missing executable as
        // an invalid request.
        if (!File.Exists(path)) throw new FileNotFoundException("A required Peldedex companion is missing.", path);
        var info = FileVersionInfo.GetVersionInfo(path);
        if (info.FileMajorPart < 0 || info.FileMinorPart < 0 || info.FileBuildPart < 0)
            throw new InvalidDataException("A required Peldedex companion has no valid Windows file version.");
        return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart).ToString(3);
    }

    /// <summary>Prune the archive only after the new copy is verified as the installed one.</summary>
    private static void TryPruneUpdates(string root, TimeProvider timeProvider, string currentId)
    {
        // Pruning errors of these kinds are ignored, so a finished update or rollback still
        // reports success.
        try { PeldedexUpdateRetention.PruneAfterSuccess(root, timeProvider.GetUtcNow(), [currentId]); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    private static void TryDeleteFile(string path)
    {
        // Deletion is best effort: IO and access errors leave the file in place without failing
        // the caller.
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <returns>True when the operation succeeded; false when every attempt raced another process.</returns>
    private static bool TryWithRetry(Action action, int attempts = 10)
    {
        // Only IO and access errors are retried. With the default 10 attempts the worst case is 9
        // sleeps of 500 ms, 4.5 s, and Thread.Sleep blocks the calling thread. Any other exception
        // propagates at once, and an attempts value of 1 or less means a single try.
        for (int attempt = 1; ; attempt++)
        {
            try { action(); return true; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (attempt >= attempts) return false;
                Thread.Sleep(500);
            }
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        // A missing folder is a no-op; the delete is recursive and IO or access errors are
        // ignored.
        try { if (Directory.Exists(path)) Directory.Delete(path, recursive: true); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    private static void EnsureNoReparseTraversal(string path)
    {
        // The folders above the given path are checked for the reparse-point attribute. Missing
        // components are refused, and any answer other than Plain throws. The callers' own checks
        // of the final path cover the target itself.
        if (PathSafety.CheckAncestry(path, MissingPathComponent.Refuse,
                includeTarget: false, FileAttributes.ReparsePoint) != PathCheck.Plain)
            throw new InvalidDataException("Updater staging paths must not traverse reparse points.");
    }
}
