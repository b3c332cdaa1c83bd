/*
 * Stages a downloaded Native package in a fixed order. The input is claimed and its manifest
 * verified, then every file is written under an exclusive stage directory inside the download
 * attempt's folder, and only the finished directory is moved into Payloads. The manifest's
 * PackageSha256 names both the staged directory and the final generation path. The input is
 * rechecked with RequireForStage after each long copy.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Turns one sealed download input into a private Native generation: the signed manifest, the
/// archive and its App/Service closure are written beside the acquisition, then the finished
/// directory is moved under Payloads by its package hash and opened as a retained lease.
/// </summary>
internal sealed class ConsoleOwnerGenerationStager(PeldedexPaths paths, PeldedexUpdateEndpoint endpoint)
{
    private readonly PeldedexPaths paths = paths ?? throw new ArgumentNullException(nameof(paths));
    private readonly PeldedexUpdateEndpoint endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));

    internal async Task<ConsoleOwnerPayloadLease> StageDownloadedAsync(
        ConsoleOwnerCurrentNativeAcquisition.DownloadInput input, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(input);
        input.ClaimForStage(this, paths, endpoint);
        var files = new ConsoleOwnerPrivateFiles(paths);
        var manifest = input.BorrowManifest(this, paths, endpoint).ToArray();
        // The manifest is verified before any directory is made, so a manifest that fails
        // verification leaves nothing on disk.
        var verified = PeldedexUpdateManifestCodec.VerifyAndParse(manifest, PeldedexNativeUpdateManifestTrust.Instance, endpoint);
        var hash = verified.Manifest.PackageSha256;
        var attempt = Path.GetDirectoryName(input.SourcePath(this, paths, endpoint)) ?? throw Invalid();
        var stage = Path.Combine(attempt, "stage");
        // Exclusive, so a second staging in the same attempt folder throws IOException instead of
        // reusing earlier files.
        files.EnsureDirectory(stage, exclusive: true);
        var staged = Path.Combine(stage, hash);
        files.EnsureDirectory(staged, exclusive: true);
        files.WriteNew(Path.Combine(staged, "manifest-v1.json"), manifest, PeldedexUpdateManifestCodec.MaximumManifestBytes);
        var source = input.BorrowSource(this, paths, endpoint);
        using (var copy = files.CreateNew(Path.Combine(staged, "native.zip")))
        {
            // The source is rewound before copying because it may already have been read.
            source.Position = 0;
            await source.CopyToAsync(copy.File, token).ConfigureAwait(false);
            // Each written file is flushed through to the disk, then its handle is rechecked to be
            // the same private plain file.
            copy.File.Flush(true);
            copy.Recheck();
        }
        input.RequireForStage(this, paths, endpoint);
        // The raw copy above read the source to its end, so it is rewound again before the archive
        // reads it.
        source.Position = 0;
        using (var archive = new ConsoleOwnerNativeArchive(source, hash, token))
        {
            var service = Path.Combine(staged, "Service");
            files.EnsureDirectory(service, exclusive: true);
            // Directories come parent first, so each parent exists before its children.
            foreach (var directory in archive.Directories)
                files.EnsureDirectory(Path.Combine(service, directory.Replace('/', Path.DirectorySeparatorChar)), exclusive: true);
            foreach (var file in archive.Files)
            {
                token.ThrowIfCancellationRequested();
                // CreateNew fails on an existing path, so two archive entries with the same path
                // cannot overwrite each other.
                using var output = files.CreateNew(Path.Combine(service, file.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                await archive.CopyFileAsync(file, output.File, token).ConfigureAwait(false);
                output.File.Flush(true);
                output.Recheck();
            }
        }
        input.RequireForStage(this, paths, endpoint);
        var payloads = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners", "Payloads");
        files.EnsureDirectory(payloads);
        var target = ConsoleOwnerPayloadStore.GenerationPath(paths, hash);
        // Directory.Move refuses an existing target, so a generation is never overwritten.
        Directory.Move(staged, target);
        // The returned lease is opened from the moved generation, not from the stage directory.
        return ConsoleOwnerPayloadStore.OpenRetained(paths, hash, endpoint, token);
    }

    private static InvalidDataException Invalid() => new("Native generation staging input unavailable.");
}
