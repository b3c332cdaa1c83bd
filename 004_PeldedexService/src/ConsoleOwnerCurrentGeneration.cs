/*
 * Picks at most one cached, signed Native generation whose manifest version equals the running
 * Service's version and whose packaged files match the hashes of the files under App\Service. It
 * returns a retained lease on that generation, or null when none matches. TryOpenCurrent first
 * checks through a kernel identity snapshot that the calling process is that Service executable.
 * It then pins and hashes the current files and walks the sorted cache inventory, checking each
 * manifest, leasing it and comparing version and files. Afterwards it re-reads the inventory, the
 * file hashes and the identity, and throws if any changed, so the result rests on one stable view.
 */
using System.IO;
using Peldedex.Core;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;
using Peldedex.Service.Updates;

namespace Peldedex.Service;

/// <summary>Selects an already staged generation only from the exact current Service identity, version, and bytes.</summary>
internal static class ConsoleOwnerCurrentGeneration
{
    /// <summary>Maximum supported signed and complete generation directories in the private cache.</summary>
    internal const int MaximumGenerations = 32;

    /// <summary>
    /// A null from TryOpenCurrent, whether from a missing cache or no matching version, becomes an
    /// InvalidDataException here.
    /// </summary>
    internal static ConsoleOwnerPayloadLease OpenCurrent(PeldedexPaths paths, PeldedexUpdateEndpoint endpoint,
        CancellationToken token) =>
        TryOpenCurrent(paths, endpoint, token) ?? throw
            new InvalidDataException("The exact current signed Native generation has not been staged.");

    internal static ConsoleOwnerPayloadLease? TryOpenCurrent(PeldedexPaths paths, PeldedexUpdateEndpoint endpoint,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(endpoint);
        token.ThrowIfCancellationRequested();
        // Both the executable-path check and the file enumeration are rooted here, so the Service
        // must run from RootDirectory\App\Service.
        string app = Path.Combine(paths.RootDirectory, "App", "Service");
        var identity = new WindowsKernelProcessIdentityReader();
        using IKernelProcessIdentityHandle handle = identity.Open(checked((uint)Environment.ProcessId));
        // This first snapshot is compared with one read at the end, and any difference aborts the
        // selection.
        KernelProcessIdentitySnapshot before = handle.ReadIdentity();
        RequireCurrentService(before, checked((uint)Environment.ProcessId), app);
        Version current = new CurrentPeldedexVersion().Version;
        using CurrentServiceFiles files = new(paths, app, token);
        string cache = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners", "Payloads");
        var privateFiles = new ConsoleOwnerPrivateFiles(paths);
        using var pin = ConsoleOwnerStartupEvidenceReader.PinExistingParents(paths, cache);
        // A missing cache is not an error: the inventory stays empty, the loop does nothing and
        // null is returned.
        bool cachePresent = CacheDirectoryPresent(cache);
        if (cachePresent)
        {
            privateFiles.RequireDirectory(cache);
        }

        // The inventory is sorted ordinally, so the walk order is fixed and the later re-inventory
        // can be compared with SequenceEqual.
        string[] inventory = cachePresent ? Inventory(cache, privateFiles) : Array.Empty<string>();
        ConsoleOwnerPayloadLease? selected = null;
        try
        {
            foreach (var hash in inventory)
            {
                token.ThrowIfCancellationRequested();
                byte[] manifestBytes = privateFiles.ReadPrivate(Path.Combine(cache, hash, "manifest-v1.json"),
                    65536);
                PeldedexVerifiedUpdateManifest verified =
                    PeldedexUpdateManifestCodec.VerifyAndParse(manifestBytes, PeldedexNativeUpdateManifestTrust.Instance,
                        endpoint);
                // The directory name must equal the signed package hash; a mismatch throws instead
                // of skipping, so one mislabelled entry fails the whole selection.
                if (verified.Manifest.PackageSha256 != hash)
                {
                    throw new InvalidDataException("Cached Native generation identity differs.");
                }

                // The lease is opened before the version check, so the finally block disposes it
                // on every path that does not select it, including continue.
                var lease = ConsoleOwnerPayloadStore.OpenRetained(paths, hash, endpoint, token);
                bool keep = false;
                try
                {
                    // The lease's manifest bytes must equal the bytes just verified, so the lease
                    // and the verification describe the same content.
                    if (!lease.SignedManifest.Span.SequenceEqual(manifestBytes))
                    {
                        throw new InvalidDataException("Cached Native provenance changed during selection.");
                    }

                    // Generations with another version are skipped, not treated as errors.
                    if (!IsCurrentRelease(verified.Version, current))
                    {
                        continue;
                    }

                    using var archiveStream = new FileStream(Path.Combine(cache, hash, "native.zip"),
                        FileMode.Open, FileAccess.Read, FileShare.Read);
                    ConsoleOwnerPinnedFile.Verify(archiveStream, Path.Combine(cache, hash, "native.zip"));
                    using var archive = new ConsoleOwnerNativeArchive(archiveStream, hash, token);
                    // Order in the two lists does not matter, but any difference in paths, lengths
                    // or hashes throws instead of skipping.
                    if (!SameClosure(archive.Files, files.Facts))
                    {
                        throw new InvalidDataException("The signed current Native Service closure differs from current App files.");
                    }

                    // A second match throws instead of choosing; this lease is disposed by the
                    // finally because keep is still false, and the earlier one by the outer catch.
                    if (selected is not null)
                    {
                        throw new InvalidDataException("Multiple matching Native generations require explicit reviewed selection.");
                    }

                    selected = lease;
                    keep = true;
                }
                finally
                {
                    if (!keep)
                    {
                        lease.Dispose();
                    }
                }
            }

            // && binds tighter than ||, so a second inventory is taken only when the cache was
            // present at first; the presence and the sorted names must both be unchanged.
            if (cachePresent != CacheDirectoryPresent(cache) ||
                cachePresent && !inventory.SequenceEqual(Inventory(cache, privateFiles)))
            {
                throw new InvalidDataException("Cached Native generation inventory changed.");
            }

            // Re-enumerates and re-hashes every pinned Service file after all the cache work.
            files.Recheck(token);
            KernelProcessIdentitySnapshot after = handle.ReadIdentity();
            RequireCurrentService(after, before.ProcessId, app);
            if (after != before)
            {
                throw new UnauthorizedAccessException("Current Service identity changed.");
            }

            token.ThrowIfCancellationRequested();
            return selected;
        }
        catch
        {
            // On any failure, cancellation included, a lease already chosen is released, so a
            // caller never receives one whose final checks did not pass.
            selected?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns false only for the two not-found exceptions; an existing non-directory or a reparse
    /// point such as a junction or symbolic link throws.
    /// </summary>
    private static bool CacheDirectoryPresent(string path)
    {
        FileAttributes attributes;
        try { attributes = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        if ((attributes & FileAttributes.Directory) == 0 ||
            (attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Native generation cache is not a plain directory.");
        }

        return true;
    }

    private static string[] Inventory(string root, ConsoleOwnerPrivateFiles files)
    {
        // Taking one more than the bound detects an oversized directory without enumerating all of
        // it; 33 entries throw.
        string[] raw = Directory.EnumerateFileSystemEntries(root).Take(MaximumGenerations + 1).ToArray();
        if (raw.Length > MaximumGenerations)
        {
            throw new InvalidDataException("Native generation cache inventory exceeds its bound.");
        }

        var list = new List<string>();
        foreach (var entry in raw)
        {
            string name = Path.GetFileName(entry);
            // Every entry name must pass ConsoleOwnerJson.Hash; any other entry fails the whole
            // inventory instead of being ignored.
            if (!ConsoleOwnerJson.Hash(name))
            {
                throw new InvalidDataException("Unknown Native generation cache entry retained.");
            }

            files.RequireDirectory(entry);
            list.Add(name);
        }

        return list.Order(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Compares the exact already-parsed three-component release versions.</summary>
    internal static bool IsCurrentRelease(Version candidate, Version current)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        ArgumentNullException.ThrowIfNull(current);
        if (candidate.Build < 0 || candidate.Revision != -1 || current.Build < 0 || current.Revision != -1)
        {
            throw new InvalidDataException("Native selection requires exact three-component release versions.");
        }

        return candidate == current;
    }

    internal static bool SameClosure(IReadOnlyList<ConsoleOwnerNativeFile> signed,
        IReadOnlyList<ConsoleOwnerNativeFile> current)
    {
        ArgumentNullException.ThrowIfNull(signed);
        ArgumentNullException.ThrowIfNull(current);
        ValidateFacts(signed);
        ValidateFacts(current);
        // Both lists are sorted ordinally by path and compared pairwise with
        // ConsoleOwnerNativeFile's own equality.
        return signed.OrderBy(static file => file.RelativePath, StringComparer.Ordinal)
            .SequenceEqual(current.OrderBy(static file => file.RelativePath, StringComparer.Ordinal));
    }

    private static void ValidateFacts(IReadOnlyList<ConsoleOwnerNativeFile> facts)
    {
        // The lower bound of 4 matches the four required files checked below.
        if (facts.Count is < 4 or > 128)
        {
            throw new InvalidDataException("Current Service closure count invalid.");
        }

        // Uniqueness ignores case even though sorting is ordinal, so App.dll and app.dll count as
        // duplicates and throw.
        var unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in facts)
        {
            if (file?.RelativePath is null)
            {
                throw new InvalidDataException("Current Service closure entry absent.");
            }

            ConsoleOwnerNativeArchive.RequireName(file.RelativePath);
            // Short-circuiting adds a length to the checked total only after the depth,
            // uniqueness, size and hash checks pass. Four files of exactly 64 MiB reach 268435456
            // and are allowed; one more byte anywhere throws.
            if (file.RelativePath.Count(static c => c == '/') <= 6 && unique.Add(file.RelativePath) &&
                file.Length is >= 0 and <= 67108864 &&
                ConsoleOwnerJson.Hash(file.Sha256) &&
                (total = checked(total + file.Length)) <= 268435456)
            {
                continue;
            }

            throw new InvalidDataException("Current Service closure is ambiguous or exceeds its bound.");
        }

        foreach (var name in new[]
                 {
                     "Peldedex.Service.exe", "Peldedex.Service.dll", "Peldedex.Service.deps.json",
                     "Peldedex.Service.runtimeconfig.json",
                 })
        {
            // Required names contain no slash, so each must sit at the top of the tree and be
            // non-empty.
            if (!facts.Any(file => file.RelativePath == name && file.Length > 0))
            {
                throw new InvalidDataException("Current Service closure is incomplete.");
            }
        }
    }


    /// <summary>Admits a member only if the whole-generation budget can still hold it, before hashing starts.</summary>
    internal static long AdmitNextFileBytes(int alreadyOpened, long alreadyAdmitted, long nextLength)
    {
        // The sum test is rearranged as alreadyAdmitted > 268435456 - nextLength so it cannot
        // overflow. With 200 MiB admitted, a 60 MiB file would make 260 MiB and throws;
        // alreadyOpened at 128 rejects a 129th file.
        if (alreadyOpened is < 0 or >= 128 || alreadyAdmitted is < 0 or >
            268435456 || nextLength is < 0 or >
            67108864 ||
            alreadyAdmitted > 268435456 - nextLength)
        {
            throw new InvalidDataException("Current Service file budget exceeded before hashing.");
        }

        return alreadyAdmitted + nextLength;
    }

    /// <summary>One exact identity observation must independently describe the current App Service.</summary>
    internal static void RequireCurrentService(KernelProcessIdentitySnapshot snapshot, uint pid, string app)
    {
        // The same snapshot must match the process id, be running, have a positive start time and
        // session, and name App\Service\Peldedex.Service.exe, compared ignoring case.
        if (snapshot is null || snapshot.ProcessId != pid || pid > int.MaxValue || pid == 0 ||
            !snapshot.IsRunning || snapshot.StartedAtFileTimeUtc <= 0 || snapshot.SessionId <= 0 ||
            !string.Equals(snapshot.ExecutablePath, Path.Combine(app, "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("Only the exact current application Service may select its Native generation.");
        }
    }

    /// <summary>
    /// Holds the App tree pin, per-directory pins and open read streams for each current Service
    /// file, with the length and hash recorded for each, so Recheck can prove the bytes did not
    /// change.
    /// </summary>
    private sealed class CurrentServiceFiles : IDisposable
    {
        private readonly string app;
        private readonly List<IDisposable> pins = new();

        /// <summary>
        /// Path, stream and fact are kept together so Recheck can re-hash each stream against its
        /// own recorded fact.
        /// </summary>
        private readonly List<(string Path, FileStream File, ConsoleOwnerNativeFile Fact)> opened = new();

        internal IReadOnlyList<ConsoleOwnerNativeFile> Facts { get; }

        internal CurrentServiceFiles(PeldedexPaths paths, string app, CancellationToken token)
        {
            this.app = app;
            try
            {
                pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, app));
                string[] relative = Enumerate();
                int n = relative.Length;
                if (n is < 4 or > 128)
                {
                    throw new InvalidDataException("Current Service file count exceeds bound.");
                }

                long total = 0;
                foreach (var item in relative)
                {
                    token.ThrowIfCancellationRequested();
                    string full = Path.Combine(app, item.Replace('/', Path.DirectorySeparatorChar));
                    pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,
                        Path.GetDirectoryName(full)!));
                    var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
                    pins.Add(stream);
                    ConsoleOwnerPinnedFile.Verify(stream, full);
                    long length = stream.Length;
                    // The budget is charged before hashing, so an oversized file fails without
                    // being read.
                    total = AdmitNextFileBytes(opened.Count, total, length);
                    string digest = ConsoleOwnerNativeArchive.HashStream(stream, length, 67108864L, token);
                    // Verifying again after hashing ties the digest to the file that was checked
                    // before reading it.
                    ConsoleOwnerPinnedFile.Verify(stream, full);
                    opened.Add((full, stream, new ConsoleOwnerNativeFile(item, length, digest)));
                }

                Facts = opened.Select(static item => item.Fact).ToArray();
                ValidateFacts(Facts);
                // The first Recheck runs before the facts are used, so the tree has been seen
                // unchanged across the whole hashing pass.
                Recheck(token);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Walks the tree depth-first with a stack; directories are descended into but not listed,
        /// and every entry, directories included, counts toward the limit of 256.
        /// </summary>
        private string[] Enumerate()
        {
            var list = new List<string>();
            var stack = new Stack<string>();
            stack.Push(app);
            int inspected = 0;
            while (stack.TryPop(out string? dir))
            {
                ConsoleOwnerFileSafety.NoLinks(dir);
                foreach (var full in Directory.EnumerateFileSystemEntries(dir))
                {
                    if (++inspected > 256)
                    {
                        throw new InvalidDataException("Current Service tree exceeds bound.");
                    }

                    ConsoleOwnerFileSafety.NoLinks(full);
                    string item = Path.GetRelativePath(app, full).Replace('\\', '/');
                    ConsoleOwnerNativeArchive.RequireName(item);
                    // Depth is counted in slashes: "a/b/c/d/e/f/g/x.dll" has seven and throws.
                    if (item.Count(static c => c == '/') > 6)
                    {
                        throw new InvalidDataException("Current Service tree nesting exceeds bound.");
                    }

                    if (Directory.Exists(full))
                    {
                        stack.Push(full);
                    }
                    else
                    {
                        list.Add(item);
                    }
                }
            }

            return list.Order(StringComparer.Ordinal).ToArray();
        }

        internal void Recheck(CancellationToken token)
        {
            // Added, removed or renamed files make the sorted names differ from the recorded
            // facts.
            if (!Enumerate().SequenceEqual(Facts.Select(static file => file.RelativePath).Order(StringComparer
                .Ordinal)))
            {
                throw new InvalidDataException("Current Service file inventory changed.");
            }

            foreach (var item in opened)
            {
                token.ThrowIfCancellationRequested();
                ConsoleOwnerPinnedFile.Verify(item.File, item.Path);
                // The earlier hash left the stream at its end, so it is rewound before hashing
                // again.
                item.File.Position = 0;
                if (item.File.Length != item.Fact.Length || ConsoleOwnerNativeArchive.HashStream(item.File,
                    item.Fact.Length, 67108864L, token) != item.Fact.Sha256)
                {
                    throw new InvalidDataException("Current Service bytes changed.");
                }

                ConsoleOwnerPinnedFile.Verify(item.File, item.Path);
            }
        }

        public void Dispose()
        {
            // Release runs in reverse order of acquisition, so streams and inner pins are released
            // before the App tree pin taken first.
            foreach (var pin in pins.AsEnumerable().Reverse())
            {
                pin.Dispose();
            }
        }
    }
}
