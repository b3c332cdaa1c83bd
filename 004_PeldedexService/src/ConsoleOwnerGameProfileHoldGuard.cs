/*
 * Gatekeeping checks for console-owner game profiles; every rejection throws the same
 * InvalidDataException built by Held. Static checks vet a selected profile's compiled package
 * declaration, canonical directory names, admission file names and the shape of a protected
 * bootstrap. The private audit path walks from the Peldedex root down to a target directory and
 * opens a Win32 handle on each existing level. Every handle, stream and pin goes into a
 * caller-owned list, so each stays open until the caller disposes it. Directory listings are
 * capped, then read again and compared, so a change between the two reads is rejected.
 */
using System.IO;
using System.Runtime.InteropServices;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal sealed class ConsoleOwnerGameProfileHoldGuard(PeldedexPaths paths)
{
    /// <summary>
    /// Caps the entries read from one directory; RequireOpaqueBootstrap also uses it as the minimum
    /// protected body length.
    /// </summary>
    internal const int MaximumEntries = 32;
    /// <summary>
    /// Subtracting 6 leaves 3, the number of admission file names RequireAdmissionNames accepts.
    /// </summary>
    private const int MaximumOwnerRootEntries = 9;
    private const string SelectionName = "selection.json";
    private const string BootstrapName = "bootstrap.json";
    private const string AdmissionLockName = "owner-admission.lock";
    /// <summary>
    /// Win32 CreateFileW access, share, disposition and flag values used by AuditDirectoryStream.
    /// </summary>
    private const uint ListDirectory = 0x0001;
    private const uint ReadAttributes = 0x0080;
    private const uint ShareRead = 0x1;
    private const uint ShareWrite = 0x2;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint OpenReparsePoint = 0x00200000;
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern SafeFileHandle CreateFileW(string path, uint access, uint share,
        nint security, uint creation, uint flags, nint template);
    private void RequireNoStoppedSealEvidence(Guid profileId,
        ConsoleOwnerPrivateFiles files, List<IDisposable> pins, CancellationToken token)
    {
        // Passes only when this directory is absent: any existing seal directory, even an empty
        // one, ends in Held below.
        string root = Path.Combine(paths.RootDirectory, "Data", "State", "TerrariaStoppedSeals");
        pins.Add(ConsoleOwnerStartupEvidenceReader.PinExistingParents(paths, root));
        AuditExistingAncestors(root, pins, token);
        var entries = ReadDirectories(root, files, pins, token);
        // Re-enumerates after the audit, so an entry added or removed during it is rejected.
        RequireSameEntries(root, entries, MaximumEntries, token);
        if (profileId == Guid.Empty || Attributes(root) is not null) { throw Held(); }
    }
    internal static bool RequireSelectedDeclaration(
        ResolvedGameAdapterRuntimeProfile selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var compiled = selected.CompiledPackageV2;
        // Without a compiled package, only a built-in schema-1 profile is accepted, returning
        // false; anything else is held.
        if (compiled is null)
        {
            if (selected.IsBuiltIn && selected.Profile.SchemaVersion == 1)
            {
                return false;
            }
            throw Held();
        }
        var process = compiled.Manifest.Process;
        // A manifest needing no console inspection, per RequiresConsoleInspectionForManifest,
        // yields false before any identity checks.
        if (!RequiresConsoleInspectionForManifest(compiled.Manifest))
        { return false; }
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(compiled.Manifest);
        if (process.StopKind != GameAdapterStopKind.EscapeSequence
            || process.ConsoleOwner?.Provider
                != GameAdapterConsoleOwnerProviderKind.CoreKeeper)
        { throw Held(); }
        var profile = selected.Profile;
        // The profile's recorded package identity must match the compiled package field by field,
        // and the compiled package must be an exact replay.
        if (profile.SchemaVersion != 2 || profile.Id == Guid.Empty
            || profile.AdapterPackageV2 is not { } identity
            || !compiled.IsExactReplay
            || profile.Package.PackageId != compiled.Manifest.PackageId
            || profile.Package.PackageVersion != compiled.Manifest.PackageVersion
            || identity.PublisherId != compiled.Manifest.PublisherId
            || identity.SigningKeyId != compiled.SigningKeyId
            || identity.Sequence != compiled.Manifest.Sequence
            || identity.UnsignedEnvelopeSha256
                != compiled.UnsignedEnvelopeSha256
            || identity.ArchiveSha256 != compiled.ArchiveSha256)
        { throw Held(); }
        ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
            compiled.Manifest.PackageId, compiled.Manifest.PublisherId,
            compiled.SigningKeyId, compiled.Manifest.Distribution.HttpsZip);
        return true;
    }
    /// <summary>
    /// Uses the existing executable Core manifest contract as the external
    /// predicate.
    /// </summary>
    internal static bool RequiresConsoleInspectionForManifest(
        GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // An escape-sequence stop owned by the CoreKeeper provider must still pass manifest
        // validation, but it is reported as needing no inspection.
        if (manifest.Process.StopKind
                == GameAdapterStopKind.EscapeSequence
            && manifest.Process.ConsoleOwner?.Provider
                == GameAdapterConsoleOwnerProviderKind.CoreKeeper)
        {
            GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
            return false;
        }
        return RequiresConsoleInspection(manifest.Process);
    }
    internal static bool RequiresConsoleInspection(GameAdapterProcessDefinition process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // An explicit NotSupported stop never needs inspection, even when a ConsoleOwner is
        // declared. Otherwise either an escape-sequence stop or any ConsoleOwner requires it.
        if (process.StopKind == GameAdapterStopKind.NotSupported)
        { return false; }
        return process.StopKind == GameAdapterStopKind.EscapeSequence
            || process.ConsoleOwner is not null;
    }
    internal static Guid RequireCanonicalId(string? name)
    {
        // Accepts only the 32-digit "N" form, non-empty. The round-trip comparison rejects
        // uppercase input, because ToString("N") emits lowercase hex.
        if (name is null || !Guid.TryParseExact(name, "N", out var id)
            || id == Guid.Empty || name != id.ToString("N"))
        { throw Held(); }
        return id;
    }
    internal static void RequireAdmissionNames(IReadOnlyCollection<string>? names)
    {
        // Requires one to three distinct ordinal names, selection.json always among them, drawn
        // only from the three known names.
        if (names is null
            || names.Count is < 1 or > MaximumOwnerRootEntries - 6
            || !names.Contains(SelectionName, StringComparer.Ordinal)
            || names.Distinct(StringComparer.Ordinal).Count() != names.Count
            || names.Any(n => n != SelectionName && n != BootstrapName
                && n != AdmissionLockName))
        { throw Held(); }
    }
    internal static void RequireOpaqueBootstrap(ConsoleOwnerGameProtectedBootstrap outer)
    {
        // Revision must be 2, and the body must be 32 to 32768 characters.
        if (outer is not { Revision: 2,
                ProtectedBody: { Length: >= MaximumEntries and <= 32 * 1024 } })
        { throw Held(); }
        byte[] bytes;
        try { bytes = Convert.FromBase64String(outer.ProtectedBody); }
        catch (FormatException) { throw Held(); }
        // Re-encoding must reproduce the exact text, which rejects whitespace or any non-canonical
        // base64. The decoded bytes are zeroed on every path, including the held one.
        try { if (Convert.ToBase64String(bytes) != outer.ProtectedBody) { throw Held(); } }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }
    private string[] ReadDirectories(string root, ConsoleOwnerPrivateFiles files,
        List<IDisposable> pins, CancellationToken token)
    {
        // An absent root reads as empty rather than as an error.
        if (Attributes(root) is null) { return []; }
        AuditPrivateDirectory(root, files, pins, token);
        var entries = Entries(root, MaximumEntries, token);
        foreach (var entry in entries)
        {
            // Each child's name must be a canonical profile id, and each child must itself pass
            // the private-directory audit.
            RequireCanonicalId(Path.GetFileName(entry));
            AuditPrivateDirectory(entry, files, pins, token);
        }
        return entries;
    }
    private void AuditPrivateDirectory(string path, ConsoleOwnerPrivateFiles files,
        List<IDisposable> pins, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A missing path or a non-directory is held.
        if ((Attributes(path)
                ?? throw Held()) is var attributes
            && (attributes & FileAttributes.Directory) == 0) { throw Held(); }
        pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, path));
        // Checking the directory before and after the stream audit catches a swap made while the
        // handle was being opened.
        files.RequireDirectory(path);
        AuditDirectoryStream(path, pins);
        files.RequireDirectory(path);
        token.ThrowIfCancellationRequested();
    }
    private static void AuditZeroLease(string path, ConsoleOwnerPrivateFiles files,
        List<IDisposable> pins, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Sharing only Read keeps writers out while the stream stays open in pins.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        pins.Add(stream);
        files.Verify(stream, path);
        // A lease file counts only when it is empty.
        if (stream.Length != 0) { throw Held(); }
        token.ThrowIfCancellationRequested();
    }
    private void AuditExistingAncestors(string target, List<IDisposable> pins,
        CancellationToken token)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.RootDirectory));
        // Example: a target of root\Data\State\TerrariaStoppedSeals yields three parts.
        var relative = Path.GetRelativePath(root, target);
        var parts = relative.Split(Path.DirectorySeparatorChar);
        // Rejects a target on another volume, deeper than 15 levels, equal to the root (relative
        // ".") or containing parent, current or empty components.
        if (Path.IsPathFullyQualified(relative) || parts.Length > 15
            || parts.Any(part => part is ".." or "." or ""))
        { throw Held(); }
        var current = root;
        // Audits the root, then each deeper level in turn. For the three-part example that is four
        // audits, stopping early at the first missing level.
        for (int index = 0; ; index++)
        {
            token.ThrowIfCancellationRequested();
            if (Attributes(current) is null) { break; }
            AuditDirectoryStream(current, pins);
            if (index == parts.Length) { break; }
            current = Path.Combine(current, parts[index]);
        }
    }
    private static void AuditDirectoryStream(string path, List<IDisposable> pins)
    {
        ConsoleOwnerFileSafety.NoLinks(path);
        if ((Attributes(path) ?? throw Held()) is var attributes
            && (attributes & FileAttributes.Directory) == 0) { throw Held(); }
        // Backup semantics are needed to open a directory handle. OpenReparsePoint opens any link
        // itself rather than its target. Omitting delete sharing blocks deletion and renaming
        // while the handle is open.
        var handle = CreateFileW(ConsoleOwnerWindowsPath.ToExtended(path),
            ListDirectory | ReadAttributes, ShareRead | ShareWrite,
            nint.Zero, OpenExisting, FileFlagBackupSemantics | OpenReparsePoint,
            nint.Zero);
        // The handle is pinned before the validity check, so the list's owner disposes it either
        // way.
        pins.Add(handle);
        if (handle.IsInvalid) { throw Held(); }
        ConsoleOwnerSessionArchivalPins.RequireNoDirectoryStreams(handle);
        ConsoleOwnerFileSafety.NoLinks(path);
    }
    private static string[] Entries(string root, int maximum, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Attributes(root) is null) { return []; }
        // Taking maximum + 1 detects overflow without enumerating a large directory: with 32, a
        // 33rd entry throws. Ordinal sorting makes the result comparable across reads.
        var entries = Directory.EnumerateFileSystemEntries(root)
            .Take(maximum + 1).Order(StringComparer.Ordinal).ToArray();
        if (entries.Length > maximum) { throw Held(); }
        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            // An entry that vanished after enumeration, or that is a link or device, is held.
            _ = Attributes(entry) ?? throw Held();
        }
        return entries;
    }
    private static void RequireSameEntries(string root, string[] expected, int maximum,
        CancellationToken token)
    {
        // Both listings are ordinal-sorted, so only a real change in membership fails.
        if (!expected.Order(StringComparer.Ordinal)
            .SequenceEqual(Entries(root, maximum, token), StringComparer.Ordinal))
        { throw Held(); }
    }
    private static FileAttributes? Attributes(string path)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            // Links and devices are refused outright. Only not-found errors map to null; any other
            // IO error propagates.
            if ((attributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            { throw Held(); }
            return attributes;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }
    private static InvalidDataException Held() => new(
        "Console-owner pending or historical evidence withholds this external mutation.");
}
