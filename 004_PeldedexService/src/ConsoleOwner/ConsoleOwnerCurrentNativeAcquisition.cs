/*
 * Acquires the current Native generation for a console owner: an existing current generation is
 * opened as is, and otherwise the signed manifest and package are downloaded into a fresh
 * per-attempt directory, checked, and passed as a sealed input to ConsoleOwnerGenerationStager.
 * Each instance allows one attempt and creates at most one DownloadInput, which is also registered
 * in a static dictionary guarded by a shared lock. The order matters: OpenOrAcquireCurrentAsync
 * claims the attempt and sets the deadline token, ReserveActual creates the input, and
 * PopulateOnceAsync fills and seals it. Only after that do ClaimForStage and the Borrow methods
 * accept the input, and they recheck every recorded fact on each call.
 */
using System.Security.Cryptography;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Peldedex.Service.Updates;
namespace Peldedex.Service.ConsoleOwner;

internal sealed class ConsoleOwnerCurrentNativeAcquisition
{
    /// <summary>
    /// Lock shared by every instance; it guards Retained and the reservation checks done against
    /// it.
    /// </summary>
    private static readonly object RegistryGate = new();
    /// <summary>
    /// Inputs keyed by AttemptId; RequireForStage rejects an input unless this exact object is
    /// still registered under its id.
    /// </summary>
    private static readonly Dictionary<Guid, DownloadInput> Retained = new();
    /// <summary>
    /// Bounds everything after the existing-generation check, through download and staging, via a
    /// linked token.
    /// </summary>
    internal static readonly TimeSpan MaximumDuration = TimeSpan.FromMinutes(15);
    private readonly PeldedexPaths paths;
    private readonly PeldedexUpdateEndpoint endpoint;
    /// <summary>
    /// Set once by ReserveActual; a second reservation on the same instance throws.
    /// </summary>
    private DownloadInput? retainedInput;     // the one input of this acquisition
    /// <summary>
    /// Holds the deadline token; it must be assigned before ReserveActual, which copies it into the
    /// input.
    /// </summary>
    private CancellationToken originalToken;
    /// <summary>
    /// 0 until the first OpenOrAcquireCurrentAsync call, then 1; ReserveActual and
    /// PopulateOnceAsync both require 1.
    /// </summary>
    private int acquisitionAttempted;
    /// <summary>
    /// Caps both the registered inputs and the entries allowed in the on-disk Acquisitions
    /// directory.
    /// </summary>
    internal const int MaximumAttempts = 32;
    internal ConsoleOwnerCurrentNativeAcquisition(PeldedexPaths paths, PeldedexUpdateEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(paths); ArgumentNullException.ThrowIfNull(endpoint);
        this.paths = paths; this.endpoint = endpoint;
    }
    /// <summary>
    /// Returns a lease on the current generation: either the one already present, or the one this
    /// call just staged.
    /// </summary>
    internal async Task<ConsoleOwnerPayloadLease> OpenOrAcquireCurrentAsync(CancellationToken token)
    {
        // The acquisition is attempted at most once per instance; a later call throws.
        if (Interlocked.CompareExchange(ref acquisitionAttempted, 1, 0) != 0) throw new InvalidOperationException("Current Native acquisition cannot be retried.");
        // A generation that already exists is current: just open it.
        var existing = ConsoleOwnerCurrentGeneration.TryOpenCurrent(paths, endpoint, token);
        if (existing is not null) return existing;
        // Links the caller's token with a 15-minute cancel, so either one stops the download and
        // staging.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token); deadline.CancelAfter(MaximumDuration);
        originalToken = deadline.Token;
        // Reserve after originalToken is set; otherwise the input would capture the default,
        // never-cancelled token.
        var input = DownloadInput.ReserveActual(this);
        try
        {
            await input.PopulateOnceAsync(this).ConfigureAwait(false);
            // Staging gets the populated input and the deadline token; its result is disposed in
            // the finally below once the lease is taken.
            var staged = await new ConsoleOwnerGenerationStager(paths, endpoint).StageDownloadedAsync(input, deadline.Token).ConfigureAwait(false);
            try
            {
                var lease = ConsoleOwnerCurrentGeneration.OpenCurrent(paths, endpoint, deadline.Token);
                // Return the current generation only if it is the one staged by this call.
                if (lease.GenerationSha256 == staged.GenerationSha256) return lease;
                // The staged generation is not the one now current, so the foreign lease is
                // released before failing.
                lease.Dispose(); throw new InvalidDataException("Current Native selection changed during acquisition.");
            }
            finally { staged?.Dispose(); }
        }
        catch { input.Refuse(); throw; }
    }
    /// <summary>
    /// Throws unless at least 2304 MiB (2304 × 1024 × 1024 = 2,415,919,104 bytes) is free on the
    /// drive.
    /// </summary>
    internal static void RequireSpace(long free) { const long required = 2304L * 1024 * 1024; if (free < required) throw new InvalidDataException("Insufficient bounded space for current Native acquisition."); }

    // The retained download input, registered under its attempt id.
    internal sealed class DownloadInput
    {
        /// <summary>
        /// Fresh per input; its 32-hex-digit "N" form names the attempt directory and keys the
        /// registry entry.
        /// </summary>
        internal Guid AttemptId { get; } = Guid.NewGuid();
        private readonly PeldedexPaths paths; private readonly PeldedexUpdateEndpoint endpoint; private readonly CancellationToken originalToken;
        /// <summary>
        /// Source lease, parent-directory pins and the manifest stream stay open for the input's
        /// lifetime so the files can be verified again on every borrow.
        /// </summary>
        private ConsoleOwnerPrivateFiles? files; private ConsoleOwnerPrivateFiles.FileLease? source; private IDisposable? parents; private FileStream? manifestPin;
        private byte[]? manifest; private PeldedexVerifiedUpdateManifest? verified; private ConsoleOwnerNativeDownloadFacts? facts;
        private string? sourcePath; private string? manifestPath;
        /// <summary>
        /// populationAttempted and stageAttempted are 0/1 Interlocked flags; sealedInput is set
        /// only after every download check passes, and failed is one-way.
        /// </summary>
        private ConsoleOwnerGenerationStager? stage; private int populationAttempted; private int stageAttempted; private bool sealedInput; private bool failed;
        // The full packaged release number the signed feed must match.
        private readonly Version currentVersion = new CurrentPeldedexVersion().Version;

        private DownloadInput(PeldedexPaths paths, PeldedexUpdateEndpoint endpoint, CancellationToken originalToken)
        { this.paths = paths; this.endpoint = endpoint; this.originalToken = originalToken; }

        // Reserves the one input, exactly once, atomically.
        internal static DownloadInput ReserveActual(ConsoleOwnerCurrentNativeAcquisition acquisition)
        {
            ArgumentNullException.ThrowIfNull(acquisition);
            lock (RegistryGate)
            {
                // The owning acquisition must already have claimed its attempt and must not hold
                // an input yet, and the registry must be below MaximumAttempts; all are checked
                // under the lock so two reservations cannot both succeed.
                if (acquisition.acquisitionAttempted != 1 || acquisition.retainedInput is not null || Retained.Count >= MaximumAttempts) throw Invalid();
                acquisition.originalToken.ThrowIfCancellationRequested();
                var input = new DownloadInput(acquisition.paths, acquisition.endpoint, acquisition.originalToken);
                acquisition.retainedInput = input; Retained.Add(input.AttemptId, input);
                return input;
            }
        }

        // Downloads and seals the input; callable exactly once.
        internal async Task PopulateOnceAsync(ConsoleOwnerCurrentNativeAcquisition acquisition)
        {
            // A second call throws even if the first failed; failure also sets failed, so the
            // input cannot be populated again.
            if (Interlocked.CompareExchange(ref populationAttempted, 1, 0) != 0) throw Invalid();
            try
            {
                // Only the owning acquisition, with the same paths and endpoint objects, may
                // populate this input.
                if (!ReferenceEquals(acquisition.retainedInput, this) || !ReferenceEquals(acquisition.paths, paths) || !ReferenceEquals(acquisition.endpoint, endpoint) || acquisition.acquisitionAttempted != 1) throw Invalid();
                originalToken.ThrowIfCancellationRequested();
                using var transport = new ConsoleOwnerNativeAcquisitionTransport();
                manifest = await transport.ManifestAsync(endpoint, originalToken).ConfigureAwait(false);
                // The manifest is verified against the Native trust and endpoint before any field
                // of it is used.
                verified = PeldedexUpdateManifestCodec.VerifyAndParse(manifest, PeldedexNativeUpdateManifestTrust.Instance, endpoint);
                // Only the exact running release is accepted from the verified manifest.
                if (!ConsoleOwnerCurrentGeneration.IsCurrentRelease(verified.Version, currentVersion)) throw new InvalidDataException("The signed feed is not this exact running release. Update Peldedex before acquiring its Native generation.");
                // The root must begin with a drive letter, a colon and a backslash, for example
                // "C:\...", so relative and UNC roots are refused before DriveInfo is built from
                // it.
                if (paths.RootDirectory.Length < 3 || !char.IsAsciiLetter(paths.RootDirectory[0]) || paths.RootDirectory[1] != ':' || paths.RootDirectory[2] != '\\') throw Invalid();
                RequireSpace(new DriveInfo(Path.GetPathRoot(paths.RootDirectory)!).AvailableFreeSpace);
                files = new ConsoleOwnerPrivateFiles(paths); files.EnsureConsoleRoot();
                var privateRoot = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners"); var acquisitions = Path.Combine(privateRoot, "Acquisitions"); files.EnsureDirectory(acquisitions);
                // Only one acquisition at a time may hold this lease file; a null lease means
                // another holds it.
                using var procedureLease = files.TryLease(Path.Combine(privateRoot, ".generation-acquisition.lease")) ?? throw new IOException("Current Native acquisition is busy.");
                {
                    // Pins the root-to-Acquisitions chain while existing entries are counted and
                    // checked.
                    using var root = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, acquisitions);
                    // Taking MaximumAttempts + 1 bounds the enumeration while still detecting a
                    // full directory.
                    var existing = Directory.EnumerateFileSystemEntries(acquisitions).Take(MaximumAttempts + 1).ToArray();
                    if (existing.Length >= MaximumAttempts) throw Invalid();
                    // Each entry must be a directory whose name round-trips as a lowercase "N"
                    // GUID; an uppercase or braced name fails the string comparison.
                    foreach (var path in existing) { if (!Guid.TryParseExact(Path.GetFileName(path), "N", out var guid) || guid.ToString("N") != Path.GetFileName(path)) throw Invalid(); files.RequireDirectory(path); }
                    // The exclusive create fails if the attempt directory already exists; its
                    // parent pins are kept in a field and held after this block ends.
                    var directory = Path.Combine(acquisitions, AttemptId.ToString("N")); files.EnsureDirectory(directory, exclusive: true); parents = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, directory);
                    manifestPath = Path.Combine(directory, "manifest-v1.json"); sourcePath = Path.Combine(directory, "native.zip");
                    files.WriteNew(Path.Combine(directory, "intent.json"), ConsoleOwnerJson.Write(new ConsoleOwnerNativeAcquisitionIntent(1, AttemptId, verified.Manifest.Version, verified.Manifest.PackageSha256, ConsoleOwnerJson.Digest(manifest))), 4096);
                    files.WriteNew(manifestPath, manifest, 65536);
                    // Opened with read-only sharing and kept open, so the manifest can be reread
                    // and compared byte for byte.
                    manifestPin = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read); RequireManifestReadback();
                    source = files.CreateNew(sourcePath);
                }
                // After the block these must be set; the throws guard against null.
                var sourceFile = source?.File ?? throw Invalid(); var actualPath = sourcePath ?? throw Invalid();
                facts = await transport.ArchiveAsync(verified.PackageUri, sourceFile, originalToken).ConfigureAwait(false);
                // The transport's hash must equal the signed package hash, and the length must lie
                // between 22 bytes and 512 MiB (536,870,912) inclusive.
                if (facts.Sha256 != verified.Manifest.PackageSha256 || facts.Length is < 22 or > 536870912L) throw Invalid();
                // Flush before the source file is verified and hashed again.
                await sourceFile.FlushAsync(originalToken).ConfigureAwait(false); sourceFile.Flush(true); files.Verify(sourceFile, actualPath);
                sourceFile.Position = 0;
                // Rehashes the written file independently of the transport, reading at most
                // facts.Length bytes under the 512 MiB cap.
                if (sourceFile.Length != facts.Length || ConsoleOwnerNativeArchive.HashStream(sourceFile, facts.Length, 536870912L, originalToken) != verified.Manifest.PackageSha256) throw Invalid();
                // sealedInput is set last, after the final identity, manifest and cancellation
                // checks.
                files.Verify(sourceFile, actualPath); RequireManifestReadback(); originalToken.ThrowIfCancellationRequested(); sealedInput = true;
            }
            catch { failed = true; throw; }
        }

        // Claimed exactly once by the stager.
        internal void ClaimForStage(ConsoleOwnerGenerationStager exact, PeldedexPaths actualPaths, PeldedexUpdateEndpoint actualEndpoint)
        {
            // Only the first claim proceeds; a claim that fails validation still consumes the
            // flag.
            if (Interlocked.CompareExchange(ref stageAttempted, 1, 0) != 0) throw Invalid();
            // stage is recorded before the check so that RequireForStage's ReferenceEquals(stage,
            // exact) comparison matches.
            stage = exact; RequireForStage(exact, actualPaths, actualEndpoint);
        }

        internal void RequireForStage(ConsoleOwnerGenerationStager exact, PeldedexPaths actualPaths, PeldedexUpdateEndpoint actualEndpoint)
        {
            originalToken.ThrowIfCancellationRequested();
            // Rechecks on every call that the input was sealed and never refused or failed, and
            // that the same stager, paths and endpoint objects are used. It also requires the
            // downloaded facts to still match the signed manifest and file length, and the release
            // to still match the running one.
            if (failed || !sealedInput || stageAttempted != 1 || !ReferenceEquals(stage, exact) || !ReferenceEquals(paths, actualPaths) || !ReferenceEquals(endpoint, actualEndpoint) || source is null || sourcePath is null || parents is null || verified is null || facts is null || facts.Sha256 != verified.Manifest.PackageSha256 || source.File.Length != facts.Length || !ConsoleOwnerCurrentGeneration.IsCurrentRelease(verified.Version, currentVersion)) throw Invalid();
            lock (RegistryGate) { if (!Retained.TryGetValue(AttemptId, out var retained) || !ReferenceEquals(retained, this)) throw Invalid(); }
            // Confirms the source file and pinned manifest are still the same on disk before
            // anything is handed out.
            files!.Verify(source.File, sourcePath); RequireManifestReadback();
        }
        /// <summary>
        /// Each Borrow method revalidates fully before returning, so a refused or changed input
        /// throws on its next use.
        /// </summary>
        internal FileStream BorrowSource(ConsoleOwnerGenerationStager exact, PeldedexPaths actualPaths, PeldedexUpdateEndpoint actualEndpoint) { RequireForStage(exact, actualPaths, actualEndpoint); return source!.File; }
        internal ReadOnlyMemory<byte> BorrowManifest(ConsoleOwnerGenerationStager exact, PeldedexPaths actualPaths, PeldedexUpdateEndpoint actualEndpoint) { RequireForStage(exact, actualPaths, actualEndpoint); return manifest!; }
        internal string SourcePath(ConsoleOwnerGenerationStager exact, PeldedexPaths actualPaths, PeldedexUpdateEndpoint actualEndpoint) { RequireForStage(exact, actualPaths, actualEndpoint); return sourcePath!; }
        // One-way: once refused, the input stays unusable.
        internal void Refuse() => failed = true;

        /// <summary>
        /// Verifies the pinned manifest file, rereads it whole from position 0, and compares it
        /// with the downloaded bytes; the file is verified both before and after the read.
        /// </summary>
        private void RequireManifestReadback() { if (manifestPin is null || manifestPath is null || manifest is null) throw Invalid(); files!.Verify(manifestPin, manifestPath); if (manifestPin.Length != manifest.Length) throw Invalid(); var bytes = new byte[manifest.Length]; manifestPin.Position = 0; manifestPin.ReadExactly(bytes); if (!bytes.AsSpan().SequenceEqual(manifest)) throw Invalid(); files.Verify(manifestPin, manifestPath); }
        private static InvalidDataException Invalid() => new("Actual retained current Native download input unavailable or changed.");
    }
}
