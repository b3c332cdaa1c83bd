/*
 * Checks whether each prerequisite declared by a signed v2 adapter package is present on this host
 * and returns one immutable result per prerequisite. Evaluate first binds the resolved profile to
 * its compiled package field by field, then confirms that the manifest validates and that its
 * prerequisite index matches the manifest list one-to-one. Any mismatch collapses the whole answer
 * into a single invalid-definition item. Otherwise each prerequisite goes to EvaluateOne, and file
 * checks rely on RegularFileIdentity: it walks every path component before and after opening the
 * file, and IsStillExact later confirms that the same file still sits at the same path. All fields
 * are set once in the constructor and only read afterwards.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwnerGame;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Bounded immutable availability checks for one exactly bound signed v2 package.
/// </summary>
internal sealed partial class GameAdapterV2PrerequisiteEvaluator
{
    /// <summary>
    /// Upper bound on manifest prerequisites, enforced in HasExactCompiledPrerequisiteIndex. A
    /// manifest listing 9 prerequisites is rejected outright rather than truncated.
    /// </summary>
    internal const int MaximumPrerequisites = 8;
    /// <summary>
    /// A WindowsSystemFile prerequisite is accepted only when both its file name and its publisher
    /// equal these two constants, compared ordinally and so case-sensitively.
    /// </summary>
    internal const string ReviewedSystemFileName = "XINPUT1_3.dll";
    internal const string ReviewedSystemFilePublisher = "Microsoft Corporation";
    /// <summary>
    /// Invalid results carry this fixed id and name instead of the prerequisite's own, so a
    /// rejected definition never echoes package-supplied text.
    /// </summary>
    private const string InvalidId = "package-prerequisites";
    private const string InvalidDisplayName = "Package prerequisites";
    private const string InvalidMessage = "The signed package prerequisite definition is not supported by this Peldedex runtime.";
    private const string AvailableMessage = "Available.";
    private readonly PeldedexPaths _paths;
    private readonly IGameAdapterV2SystemFileTrustVerifier _systemFileTrustVerifier;
    private readonly string _windowsSystemDirectory;
    /// <summary>
    /// Default to the registry probes further down; a caller may pass other delegates in through
    /// the second constructor.
    /// </summary>
    private readonly Func<bool> _visualCppX64Available;
    private readonly Func<bool> _visualCppX86Available;

    internal GameAdapterV2PrerequisiteEvaluator(PeldedexPaths paths)
        : this(paths, new WindowsGameAdapterV2SystemFileTrustVerifier(), Environment.SystemDirectory)
    {
    }

    internal GameAdapterV2PrerequisiteEvaluator(
        PeldedexPaths paths,
        IGameAdapterV2SystemFileTrustVerifier systemFileTrustVerifier,
        string windowsSystemDirectory,
        Func<bool>? visualCppX64Available = null,
        Func<bool>? visualCppX86Available = null)
    {
        // Paths and the trust verifier are checked before the directory, so a null argument throws
        // ArgumentNullException before any path validation runs.
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _visualCppX64Available = visualCppX64Available ?? IsVisualCppX64Available;
        _visualCppX86Available = visualCppX86Available ?? IsVisualCppX86Available;
        _systemFileTrustVerifier = systemFileTrustVerifier ?? throw new ArgumentNullException(nameof(systemFileTrustVerifier));
        ArgumentException.ThrowIfNullOrWhiteSpace(windowsSystemDirectory);
        if (!Path.IsPathFullyQualified(windowsSystemDirectory))
        {
            throw new ArgumentException("The Windows system directory must be fully qualified.", nameof(windowsSystemDirectory));
        }

        // The trailing separator is trimmed so IsStrictChildOf can append exactly one. For
        // example, "C:\Windows\System32\" is stored as "C:\Windows\System32".
        _windowsSystemDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(windowsSystemDirectory));
    }

    internal GameAdapterV2PrerequisiteEvaluation Evaluate(
        ResolvedGameAdapterRuntimeProfile runtimeProfile,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(runtimeProfile);
        token.ThrowIfCancellationRequested();
        // Identity binding runs first because the index check assumes a non-null package. If
        // either check fails, nothing is evaluated per item.
        if (!TryBindExactV2Identity(runtimeProfile, out var profile, out var package)
            || !HasExactCompiledPrerequisiteIndex(package))
        {
            return InvalidEvaluation();
        }

        // The builder's capacity equals the prerequisite count, and MoveToImmutable throws unless
        // exactly that many items were added. Each loop pass must therefore add exactly one
        // result.
        var builder = ImmutableArray.CreateBuilder<GameAdapterV2PrerequisiteItemResult>(
            package.Manifest.Prerequisites.Count);
        foreach (var prerequisite in package.Manifest.Prerequisites)
        {
            token.ThrowIfCancellationRequested();
            builder.Add(EvaluateOne(profile, package, prerequisite, token));
        }

        return new GameAdapterV2PrerequisiteEvaluation(builder.MoveToImmutable());
    }

    internal static bool IsReviewedXnaSelection(
        CompiledGameAdapterPackageV2 package,
        GameAdapterPrerequisiteDefinition prerequisite)
    {
        var manifest = package.Manifest;
        // Every listed condition must hold. MinimumPeldedexVersion must parse and be at least
        // 0.9.90, and the distribution must be an HTTPS zip.
        if (prerequisite.Kind != GameAdapterPrerequisiteKind.WindowsRegistrySubkey ||
            prerequisite.PathOrFileName != "4.0.30901.0" ||
            prerequisite.RequiredAuthenticodePublisher is not null ||
            !Version.TryParse(manifest.MinimumPeldedexVersion, out var minimumPeldedexVersion) ||
            minimumPeldedexVersion < new Version(0, 9, 90) ||
            manifest.Distribution.Kind != GameAdapterDistributionKind.HttpsZip)
        {
            return false;
        }

        // Only reached once the distribution kind is HttpsZip. An InvalidDataException from the
        // official-distribution check means the selection is not the reviewed one, and any other
        // exception propagates.
        try
        {
            ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
                manifest.PackageId,
                manifest.PublisherId,
                package.SigningKeyId,
                manifest.Distribution.HttpsZip!);
            return true;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private GameAdapterV2PrerequisiteItemResult EvaluateRootRelativeFile(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        GameAdapterPrerequisiteDefinition prerequisite)
    {
        // Package-relative files take no publisher requirement, so a definition that supplies one
        // is treated as malformed rather than ignored.
        if (prerequisite.RequiredAuthenticodePublisher is not null)
        {
            return InvalidItem();
        }

        var installationDirectory = package.Manifest.Distribution.InstallDirectoryRelativePath;
        // The manifest and profile must name the same install directory, and the file path must
        // begin with it plus "/". With install directory "game", "game/bin/a.dll" passes while
        // "gamex/a.dll" and "game" both fail.
        if (!string.Equals(installationDirectory, profile.Package.Distribution.InstallDirectoryRelativePath, StringComparison.Ordinal) ||
            !prerequisite.PathOrFileName.StartsWith(installationDirectory + "/", StringComparison.Ordinal))
        {
            return InvalidItem();
        }

        string installationDirectoryBoundary;
        string candidate;
        try
        {
            // Both paths are resolved under the service root, and an ArgumentException from
            // resolution counts as an invalid definition rather than an unavailable file.
            installationDirectoryBoundary = PathSafety.ResolveUnder(_paths.RootDirectory, installationDirectory);
            candidate = PathSafety.ResolveUnder(_paths.RootDirectory, prerequisite.PathOrFileName);
        }
        catch (ArgumentException)
        {
            return InvalidItem();
        }

        // The candidate must lie strictly inside both the install directory and the root, so a
        // path that resolves onto either directory itself is rejected.
        if (!IsStrictChildOf(candidate, installationDirectoryBoundary) ||
            !IsStrictChildOf(candidate, _paths.RootDirectory))
        {
            return InvalidItem();
        }

        using var lease = RegularFileIdentity.TryOpen(candidate, _paths.RootDirectory);
        // The lease is rechecked before reporting Available. A file that cannot be opened, or that
        // changed identity after opening, is reported as Unavailable.
        return lease is not null && lease.IsStillExact()
            ? AvailableItem(prerequisite)
            : UnavailableItem(prerequisite);
    }

    private GameAdapterV2PrerequisiteItemResult EvaluateWindowsSystemFile(
        GameAdapterPrerequisiteDefinition prerequisite)
    {
        // A wrong name or publisher is a definition error and yields InvalidDefinition, whereas a
        // missing file only yields Unavailable.
        if (!string.Equals(prerequisite.PathOrFileName, ReviewedSystemFileName, StringComparison.Ordinal) ||
            !string.Equals(prerequisite.RequiredAuthenticodePublisher, ReviewedSystemFilePublisher, StringComparison.Ordinal))
        {
            return InvalidItem();
        }

        // The file name comes from the constant, not from the prerequisite, so the checked path is
        // always the reviewed name joined to the system directory.
        var candidate = Path.GetFullPath(Path.Combine(_windowsSystemDirectory, ReviewedSystemFileName));
        if (!IsStrictChildOf(candidate, _windowsSystemDirectory))
        {
            return UnavailableItem(prerequisite);
        }

        // The stream held by the lease shares only read access, so no other handle can open the
        // file for writing while the signature is verified.
        using var lease = RegularFileIdentity.TryOpen(candidate, _windowsSystemDirectory);
        if (lease is null)
        {
            return UnavailableItem(prerequisite);
        }

        try
        {
            var trust = _systemFileTrustVerifier.Verify(candidate);
            // Trust requires an exact publisher match and a non-blank signer thumbprint of at most
            // 128 characters; anything else reports Untrusted.
            if (!string.Equals(trust.PublisherOrganization, ReviewedSystemFilePublisher, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(trust.SignerThumbprint) ||
                trust.SignerThumbprint.Length > 128)
            {
                return UntrustedItem(prerequisite);
            }

            // Rechecking after verification ties the verified signature to the file that is still
            // at the path.
            return lease.IsStillExact() ? AvailableItem(prerequisite) : UntrustedItem(prerequisite);
        }
        catch (Exception exception) when (IsExpectedTrustFailure(exception))
        {
            return UntrustedItem(prerequisite);
        }
    }

    private static bool IsVisualCppX86Available()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        var systemX86 = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        if (string.IsNullOrEmpty(systemX86))
        {
            return false;
        }

        // Both registry views are tried in turn, and the first view whose key, version and both
        // library files all check out returns true.
        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var runtimeKey = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x86");
            if (runtimeKey?.GetValue("Installed") is not int installed ||
                installed != 1 ||
                runtimeKey.GetValue("Version") is not string version ||
                !Version.TryParse(version.TrimStart('v', 'V'), out var parsedVersion) ||
                parsedVersion.Major < 14 ||
                !File.Exists(Path.Combine(systemX86, "vcruntime140.dll")) ||
                !File.Exists(Path.Combine(systemX86, "msvcp140.dll")))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static bool IsVisualCppX64Available()
    {
        // The x64 runtime is reported only on a 64-bit Windows host, and its libraries are looked
        // up in Environment.SystemDirectory rather than in the x86 system folder.
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitOperatingSystem)
        {
            return false;
        }

        foreach (var view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var runtimeKey = baseKey.OpenSubKey(
                @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
            if (runtimeKey?.GetValue("Installed") is not int installed ||
                installed != 1 ||
                runtimeKey.GetValue("Version") is not string version ||
                !Version.TryParse(version.TrimStart('v', 'V'), out var parsedVersion) ||
                parsedVersion.Major < 14 ||
                !File.Exists(Path.Combine(Environment.SystemDirectory, "vcruntime140.dll")) ||
                !File.Exists(Path.Combine(Environment.SystemDirectory, "msvcp140.dll")))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    private static bool TryBindExactV2Identity(
        ResolvedGameAdapterRuntimeProfile runtimeProfile,
        [NotNullWhen(true)] out ServerProfile? profile,
        [NotNullWhen(true)] out CompiledGameAdapterPackageV2? package)
    {
        // Both outputs are assigned even when the method returns false, but callers rely on them
        // only on true, as NotNullWhen states.
        profile = runtimeProfile.Profile;
        package = runtimeProfile.CompiledPackageV2;
        if (package is null ||
            profile.SchemaVersion != 2 ||
            profile.AdapterPackageV2 is not { } identity ||
            !package.IsExactReplay)
        {
            return false;
        }

        var manifest = package.Manifest;
        // Package id and version must agree across the profile, the manifest and the package
        // metadata. Publisher, signing key, sequence and both hashes must agree with the pinned
        // identity, all compared ordinally.
        return string.Equals(profile.Package.PackageId, manifest.PackageId, StringComparison.Ordinal) &&
            string.Equals(profile.Package.PackageVersion, manifest.PackageVersion, StringComparison.Ordinal) &&
            string.Equals(profile.Package.PackageId, package.PackageMetadata.PackageId, StringComparison.Ordinal) &&
            string.Equals(profile.Package.PackageVersion, package.PackageMetadata.PackageVersion, StringComparison.Ordinal) &&
            string.Equals(profile.Package.Distribution.InstallDirectoryRelativePath, manifest.Distribution.InstallDirectoryRelativePath, StringComparison.Ordinal) &&
            string.Equals(manifest.PublisherId, identity.PublisherId, StringComparison.Ordinal) &&
            string.Equals(package.SigningKeyId, identity.SigningKeyId, StringComparison.Ordinal) &&
            manifest.Sequence == identity.Sequence &&
            string.Equals(package.UnsignedEnvelopeSha256, identity.UnsignedEnvelopeSha256, StringComparison.Ordinal) &&
            string.Equals(package.ArchiveSha256, identity.ArchiveSha256, StringComparison.Ordinal);
    }

    private static bool HasExactCompiledPrerequisiteIndex(CompiledGameAdapterPackageV2 package)
    {
        try
        {
            // Only InvalidDataException and ArgumentException from validation turn into a false
            // result; other exceptions propagate to the caller.
            GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or ArgumentException)
        {
            return false;
        }

        var manifestPrerequisites = package.Manifest.Prerequisites;
        // Equal counts together with a successful lookup for each unique id prove the index and
        // the manifest list hold the same set, with no extra keys.
        if (manifestPrerequisites.Count > MaximumPrerequisites ||
            package.PrerequisitesById.Count != manifestPrerequisites.Count)
        {
            return false;
        }

        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var prerequisite in manifestPrerequisites)
        {
            // An undefined kind value, a repeated id, or an indexed entry that differs from the
            // manifest entry under record equality each fails the whole package.
            if (!Enum.IsDefined(prerequisite.Kind) ||
                !identities.Add(prerequisite.Id) ||
                !package.PrerequisitesById.TryGetValue(
                    prerequisite.Id,
                    out var indexedPrerequisite) ||
                indexedPrerequisite != prerequisite)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// These are the failure types the trust verifier and file access are expected to raise, and
    /// they are reported as Untrusted.
    /// </summary>
    private static bool IsExpectedTrustFailure(Exception exception) =>
        exception is InvalidDataException
            or IOException
            or UnauthorizedAccessException
            or SecurityException
            or CryptographicException
            or PlatformNotSupportedException;

    /// <summary>
    /// The comparison ignores case on Windows only. With root "C:\root\", the prefix is "C:\root\",
    /// so "C:\root\a" passes while "C:\root" and "C:\rootx\a" fail.
    /// </summary>
    private static bool IsStrictChildOf(string candidate, string root)
    {
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return Path.GetFullPath(candidate).StartsWith(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
            comparison);
    }

    /// <summary>
    /// A single invalid item stands for the whole list, so callers never see partial results from a
    /// package that failed binding.
    /// </summary>
    private static GameAdapterV2PrerequisiteEvaluation InvalidEvaluation() =>
        new(ImmutableArray.Create(InvalidItem()));

    private static GameAdapterV2PrerequisiteItemResult AvailableItem(
        GameAdapterPrerequisiteDefinition prerequisite) => new(
            prerequisite.Id,
            prerequisite.DisplayName,
            GameAdapterV2PrerequisiteState.Available,
            AvailableMessage);

    /// <summary>
    /// Unavailable and Untrusted results show the package's own failure message, while Available
    /// always uses the fixed text.
    /// </summary>
    private static GameAdapterV2PrerequisiteItemResult UnavailableItem(
        GameAdapterPrerequisiteDefinition prerequisite) => new(
            prerequisite.Id,
            prerequisite.DisplayName,
            GameAdapterV2PrerequisiteState.Unavailable,
            prerequisite.FailureMessage);

    private static GameAdapterV2PrerequisiteItemResult UntrustedItem(
        GameAdapterPrerequisiteDefinition prerequisite) => new(
            prerequisite.Id,
            prerequisite.DisplayName,
            GameAdapterV2PrerequisiteState.Untrusted,
            prerequisite.FailureMessage);

    private static GameAdapterV2PrerequisiteItemResult InvalidItem() => new(
        InvalidId,
        InvalidDisplayName,
        GameAdapterV2PrerequisiteState.InvalidDefinition,
        InvalidMessage);

    private static class RegularFileIdentity
    {
        private const uint FileTypeDisk = 1;
        private const int MaximumFinalPathCharacters = 32768;

        internal static RegularFileLease? TryOpen(string exactPath, string boundaryRoot)
        {
            // Off Windows no file can be opened, so every file prerequisite is reported as
            // Unavailable there.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            FileStream? stream = null;
            try
            {
                var candidate = Path.GetFullPath(exactPath);
                var boundary = Path.TrimEndingDirectorySeparator(Path.GetFullPath(boundaryRoot));
                // The path chain is verified before opening and again after the final path is
                // read, which narrows the window in which a component can be swapped for a reparse
                // point.
                if (!IsStrictChildOf(candidate, boundary) || !TryVerifyPathChain(candidate, boundary))
                {
                    return null;
                }

                // A buffer size of 1 disables FileStream buffering, so the stream serves only as a
                // handle holder for identity queries.
                stream = new FileStream(
                    candidate,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 1,
                    FileOptions.RandomAccess);
                var handle = stream.SafeFileHandle;
                // The handle must be a disk file whose attributes pass IsNotRegular; the same
                // attribute test is repeated in HasStableIdentity on every recheck.
                if (handle.IsInvalid ||
                    NativeMethods.GetFileType(handle) != FileTypeDisk ||
                    !NativeMethods.GetFileInformationByHandleIntoByHandleFileInformation(
                        handle,
                        out var initialInformation) ||
                    IsNotRegular(initialInformation.FileAttributes))
                {
                    stream.Dispose();
                    return null;
                }

                var finalPath = ReadFinalPath(handle);
                // The path the handle actually resolved to must equal the requested path, ignoring
                // case, which rejects a handle that landed elsewhere through redirection.
                if (finalPath is null ||
                    !string.Equals(Path.GetFullPath(finalPath), candidate, StringComparison.OrdinalIgnoreCase) ||
                    !TryVerifyPathChain(candidate, boundary))
                {
                    stream.Dispose();
                    return null;
                }

                // The lease takes ownership of the stream. On every failure path before this line
                // the stream is disposed here, so no handle leaks.
                return new RegularFileLease(stream, candidate, boundary, initialInformation);
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or SecurityException or
                    ArgumentException or NotSupportedException)
            {
                stream?.Dispose();
                return null;
            }
        }

        /// <summary>
        /// The boundary must be a real directory, not a reparse point. Each intermediate component
        /// must be a non-reparse directory, and the last one must be a non-reparse non-directory.
        /// </summary>
        private static bool TryVerifyPathChain(string candidate, string boundary)
        {
            if (!TryGetAttributes(boundary, out var boundaryAttributes) ||
                (boundaryAttributes & FileAttributes.Directory) == 0 ||
                (boundaryAttributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            // A candidate outside the boundary yields ".." components, and one equal to the
            // boundary yields ".", and both are rejected. For example, "C:\root\game\a.dll" under
            // "C:\root" gives ["game", "a.dll"].
            var relative = Path.GetRelativePath(boundary, candidate);
            var components = relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
            if (components.Length == 0 ||
                components.Any(component => component is "." or ".."))
            {
                return false;
            }

            var current = boundary;
            for (var index = 0; index < components.Length; index++)
            {
                current = Path.Combine(current, components[index]);
                if (!TryGetAttributes(current, out var attributes) ||
                    (attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }

                var isFinal = index == components.Length - 1;
                if (isFinal
                    ? (attributes & FileAttributes.Directory) != 0
                    : (attributes & FileAttributes.Directory) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool TryGetAttributes(string path, out FileAttributes attributes)
        {
            try
            {
                // A missing path raises an IOException subtype, so it returns false here rather
                // than throwing.
                attributes = File.GetAttributes(path);
                return true;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException or SecurityException or
                    ArgumentException or NotSupportedException)
            {
                attributes = FileAttributes.None;
                return false;
            }
        }

        private static bool IsNotRegular(uint attributes) =>
            (attributes & 0x450u) != 0;

        /// <summary>
        /// Volume serial, file index, size and last-write time must all be unchanged, both
        /// snapshots must report at least one link, and the current attributes must still pass
        /// IsNotRegular.
        /// </summary>
        private static bool HasStableIdentity(
            NativeMethods.ByHandleFileInformation before,
            NativeMethods.ByHandleFileInformation after) =>
            before.VolumeSerialNumber == after.VolumeSerialNumber &&
            before.FileIndexHigh == after.FileIndexHigh &&
            before.FileIndexLow == after.FileIndexLow &&
            before.FileSizeHigh == after.FileSizeHigh &&
            before.FileSizeLow == after.FileSizeLow &&
            before.LastWriteTime.HighDateTime == after.LastWriteTime.HighDateTime &&
            before.LastWriteTime.LowDateTime == after.LastWriteTime.LowDateTime &&
            before.NumberOfLinks > 0 &&
            after.NumberOfLinks > 0 &&
            !IsNotRegular(after.FileAttributes);

        private static string? ReadFinalPath(SafeFileHandle handle)
        {
            var builder = new StringBuilder(MaximumFinalPathCharacters);
            var length = NativeMethods.GetFinalPathNameByHandle(
                handle,
                builder,
                checked((uint)builder.Capacity),
                0u);
            // A return of 0 means the call failed, and a value at or above the capacity means the
            // path did not fit, so both give null.
            if (length == 0 || length >= builder.Capacity)
            {
                return null;
            }

            var value = builder.ToString();
            // Extended-length prefixes are stripped so the result can be compared with an ordinary
            // full path. "\\?\UNC\srv\share\f" becomes "\\srv\share\f", and "\\?\C:\x" becomes
            // "C:\x".
            if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                return @"\\" + value[8..];
            }

            return value.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)
                ? value[4..]
                : value;
        }

        /// <summary>
        /// Holds the open stream together with the identity captured at open time. It must stay
        /// undisposed for IsStillExact to succeed.
        /// </summary>
        internal sealed class RegularFileLease : IDisposable
        {
            private readonly FileStream _stream;
            private readonly string _candidate;
            private readonly string _boundary;
            private readonly NativeMethods.ByHandleFileInformation _initialIdentity;
            private bool _disposed;

            internal RegularFileLease(
                FileStream stream,
                string candidate,
                string boundary,
                NativeMethods.ByHandleFileInformation initialIdentity)
            {
                _stream = stream;
                _candidate = candidate;
                _boundary = boundary;
                _initialIdentity = initialIdentity;
            }

            internal bool IsStillExact()
            {
                // After disposal the handle is gone, so the lease always reports false rather than
                // querying a closed stream.
                if (_disposed)
                {
                    return false;
                }

                try
                {
                    var handle = _stream.SafeFileHandle;
                    var finalPath = ReadFinalPath(handle);
                    // Rechecks everything TryOpen established: the final path of the handle, the
                    // component chain, and the file identity against the snapshot taken at open.
                    return finalPath is not null &&
                        string.Equals(Path.GetFullPath(finalPath), _candidate, StringComparison.OrdinalIgnoreCase) &&
                        TryVerifyPathChain(_candidate, _boundary) &&
                        NativeMethods.GetFileInformationByHandleIntoByHandleFileInformation(
                            handle,
                            out var currentInformation) &&
                        HasStableIdentity(_initialIdentity, currentInformation);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or SecurityException or
                        ArgumentException or NotSupportedException)
                {
                    return false;
                }
            }

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }

                // The flag is set before disposing the stream, so a repeated Dispose call returns
                // early.
                _disposed = true;
                _stream.Dispose();
            }
        }
    }
}
