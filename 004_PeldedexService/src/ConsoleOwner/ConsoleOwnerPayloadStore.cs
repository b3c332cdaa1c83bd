/*
 * Opens a retained update generation and proves, within one pass, that it still matches its signed
 * manifest. A generation folder must contain exactly "manifest-v1.json", "native.zip" and
 * "Service". Folder permissions are checked up to the runtime directory, and the manifest is
 * verified for the endpoint. The archive is re-validated against the manifest's package hash. The
 * extracted "Service" tree must list exactly the archive's files and folders, with identical
 * hashes. Every opened stream and directory pin goes into a list that the returned lease owns, and
 * the list is released if any step throws.
 */
using System.Security.Cryptography;
using Peldedex.Core.Updates;
using System.Security.Principal;

namespace Peldedex.Service.ConsoleOwner;

internal static class ConsoleOwnerPayloadStore
{
    internal const long MaximumArchiveBytes = 512L * 1024 * 1024;
    /// <summary>
    /// The generation name must pass ConsoleOwnerJson.Hash before it becomes a path segment.
    /// </summary>
    internal static string GenerationPath(Core.Paths.PeldedexPaths paths, string generation)
    { if (!ConsoleOwnerJson.Hash(generation)) throw new InvalidDataException("Native generation hash invalid."); return Path.Combine(paths.RuntimeDirectory, "ConsoleOwners", "Payloads", generation); }
    internal static ConsoleOwnerPayloadLease OpenRetained(Core.Paths.PeldedexPaths paths, string generation, PeldedexUpdateEndpoint endpoint, CancellationToken token)
        => OpenRetained(paths, generation, endpoint, PeldedexNativeUpdateManifestTrust.Instance, token);
    internal static ConsoleOwnerPayloadLease OpenRetained(Core.Paths.PeldedexPaths paths, string generation, PeldedexUpdateEndpoint endpoint, IPeldedexUpdateManifestTrust trust, CancellationToken token)
        => OpenVerifiedAt(paths, GenerationPath(paths, generation), generation, endpoint, trust, token);
    internal static ConsoleOwnerPayloadLease OpenVerifiedAt(Core.Paths.PeldedexPaths paths, string root, string generation, PeldedexUpdateEndpoint endpoint, IPeldedexUpdateManifestTrust trust, CancellationToken token)
    {
        if (!ConsoleOwnerJson.Hash(generation)) throw new InvalidDataException("Native generation hash invalid.");
        var pins = new List<IDisposable>(); var service = Path.Combine(root, "Service");
        try
        {
            // The service tree is pinned first, before any permission or content checks.
            token.ThrowIfCancellationRequested(); pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, service));
            using var identity = WindowsIdentity.GetCurrent(); var sid = identity.User ?? throw new InvalidDataException("Console-owner account unavailable.");
            // Walks up from root, checking each folder and stopping before RuntimeDirectory
            // itself. For example, ".../Payloads/<gen>" checks "<gen>", "Payloads" and
            // "ConsoleOwners". A path that never reaches RuntimeDirectory ends with an empty
            // parent and throws.
            for (var current = root; !string.Equals(current, paths.RuntimeDirectory, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current)!) { if (string.IsNullOrEmpty(current)) throw new InvalidDataException("Native generation escaped Runtime."); ConsoleOwnerFileSafety.RequirePrivateAcl(current, true, sid); }
            ConsoleOwnerFileSafety.RequirePrivateAcl(service, true, sid);
            // Any extra or missing entry fails this comparison, including a differently named
            // file.
            if (!Directory.EnumerateFileSystemEntries(root).Select(Path.GetFileName).Order(StringComparer.Ordinal).SequenceEqual(new[] { "Service", "manifest-v1.json", "native.zip" }.Order(StringComparer.Ordinal))) throw new InvalidDataException("Native generation has missing/unknown provenance entries.");
            var manifestPath = Path.Combine(root, "manifest-v1.json"); var manifestStream = OpenFile(manifestPath, sid, pins);
            // The manifest is read only when it is between 2 bytes and 64 KiB. The pinned-file
            // check is repeated after the read.
            if (manifestStream.Length is < 2 or > 64 * 1024) throw new InvalidDataException("Native manifest bound exceeded."); var manifestBytes = new byte[(int)manifestStream.Length]; manifestStream.ReadExactly(manifestBytes); ConsoleOwnerPinnedFile.Verify(manifestStream, manifestPath);
            // Binds the signature to this folder: the signed package hash must equal the
            // generation name.
            var verified = PeldedexUpdateManifestCodec.VerifyAndParse(manifestBytes, trust, endpoint); if (verified.Manifest.PackageSha256 != generation) throw new InvalidDataException("Retained Native signature/generation mismatch.");
            // The archive constructor rehashes native.zip against the generation, so the zip bytes
            // are covered by the same signature.
            var native = Path.Combine(root, "native.zip"); var nativeStream = OpenFile(native, sid, pins); using var archive = new ConsoleOwnerNativeArchive(nativeStream, generation, token);
            var plain = EnumeratePlain(service);
            // Both sides are sorted ordinally, so the disk tree and the archive must match
            // exactly, with no extra or missing file or folder.
            if (!plain.Files.Order(StringComparer.Ordinal).SequenceEqual(archive.Files.Select(file => file.RelativePath).Order(StringComparer.Ordinal)) || !plain.Directories.Order(StringComparer.Ordinal).SequenceEqual(archive.Directories.Order(StringComparer.Ordinal))) throw new InvalidDataException("Unknown/missing console-owner dependencies.");
            foreach (var directory in plain.Directories) { var path = Path.Combine(service, directory.Replace('/', Path.DirectorySeparatorChar)); pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, path)); ConsoleOwnerFileSafety.RequirePrivateAcl(path, true, sid); }
            // Each file on disk is rehashed against the hash recorded from the archive. The 64 MiB
            // limit matches the archive's per-entry maximum.
            foreach (var item in archive.Files) { token.ThrowIfCancellationRequested(); var path = Path.Combine(service, item.RelativePath.Replace('/', Path.DirectorySeparatorChar)); var stream = OpenFile(path, sid, pins); if (stream.Length != item.Length || ConsoleOwnerNativeArchive.HashStream(stream, item.Length, 64L * 1024 * 1024, token) != item.Sha256) throw new InvalidDataException("Signed console-owner dependency changed."); ConsoleOwnerPinnedFile.Verify(stream, path); }
            // native.zip is re-checked last, after every dependent check. Ownership of the pins
            // passes to the lease.
            ConsoleOwnerPinnedFile.Verify(nativeStream, native); return new ConsoleOwnerPayloadLease(generation, Path.Combine(service, "Peldedex.Service.exe"), verified.Version, manifestBytes, pins);
        }
        catch { foreach (var pin in pins) pin.Dispose(); throw; }
    }
    /// <summary>
    /// The stream is added to pins before its checks, so a failed check still closes it through the
    /// caller's cleanup. FileShare.Read denies other handles write access while the stream is open.
    /// </summary>
    private static FileStream OpenFile(string path, SecurityIdentifier sid, List<IDisposable> pins)
    { ConsoleOwnerFileSafety.NoLinks(path); var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); pins.Add(stream); ConsoleOwnerPinnedFile.Verify(stream, path); ConsoleOwnerFileSafety.RequirePrivateAcl(path, false, sid); return stream; }
    private static (string[] Files, string[] Directories) EnumeratePlain(string root)
    {
        var files = new List<string>(); var directories = new List<string>(); var queue = new Stack<string>(); queue.Push(root); var count = 0;
        // Walks depth-first with a stack, converting relative paths to '/'. The 256-entry cap and
        // the 6-slash depth limit match the archive's bounds.
        while (queue.TryPop(out var current)) { ConsoleOwnerFileSafety.NoLinks(current); foreach (var path in Directory.EnumerateFileSystemEntries(current)) { if (++count > 256) throw new InvalidDataException("Native generation inventory exceeds bound."); ConsoleOwnerFileSafety.NoLinks(path); var relative = Path.GetRelativePath(root, path).Replace('\\', '/'); ConsoleOwnerNativeArchive.RequireName(relative); if (Directory.Exists(path)) { if (relative.Count(ch => ch == '/') > 6) throw new InvalidDataException("Native generation nesting exceeds bound."); directories.Add(relative); queue.Push(path); } else files.Add(relative); } }
        return (files.ToArray(), directories.ToArray());
    }
}
/// <summary>
/// Holds the verified generation details. Dispose releases every pin it was given.
/// </summary>
internal sealed class ConsoleOwnerPayloadLease(string generation, string executable, Version version, byte[] manifest, IReadOnlyList<IDisposable> pins) : IDisposable
{
    internal string GenerationSha256 { get; } = generation;
    internal string Executable { get; } = executable;
    internal Version Version { get; } = version;
    internal ReadOnlyMemory<byte> SignedManifest { get; } = manifest;
    public void Dispose() { foreach (var pin in pins) pin.Dispose(); }
}
