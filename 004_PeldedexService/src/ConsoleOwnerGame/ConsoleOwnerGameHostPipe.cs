/*
 * Before an external mutation of a game profile, the code checks that no console-owner evidence on
 * disk still refers to it, and refuses with an InvalidDataException otherwise. The guard walks the
 * runtime owner root and the stopped-seal directory. It adds each audited ancestor, directory
 * handle and lease stream to one pin list, which is disposed in reverse order at the end. After
 * reading a directory it lists that directory again, so a listing that changed during the scan
 * also refuses. Static helpers validate a selected profile's package declaration, admission file
 * names, canonical id names and an opaque bootstrap body, while a small clock and a startup policy
 * guard bootstrap timing and stopped runtime state.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Only the path layout is stored here; each check builds its own file helper and pin list, so one
/// instance can serve repeated calls.
/// </summary>
internal sealed class ConsoleOwnerGameProfileHoldGuard
{
    private readonly PeldedexPaths paths;
    /// <summary>
    /// Caps every scanned id directory: Entries reads at most 33 names, so a 33rd entry refuses.
    /// The same value is also the minimum length of a protected bootstrap body.
    /// </summary>
    internal const int MaximumEntries = 32;
    private const int MaximumOwnerRootEntries = 9;

    public ConsoleOwnerGameProfileHoldGuard(PeldedexPaths paths)
    {
        this.paths = paths;
    }

    /// <summary>
    /// Audits the seal directory's ancestors, each id subdirectory inside it, and then a second
    /// listing. It refuses if the profile id is empty or the directory exists at all, so even an
    /// empty seal directory withholds the mutation.
    /// </summary>
    private void RequireNoStoppedSealEvidence(
        Guid profileId,
        ConsoleOwnerPrivateFiles files,
        List<IDisposable> pins,
        CancellationToken token)
    {
        string directory = Path.Combine(paths.RootDirectory, "Data",
            "State", "TerrariaStoppedSeals");
        pins.Add(ConsoleOwnerStartupEvidenceReader.PinExistingParents(paths,
            directory));
        AuditExistingAncestors(directory, pins, token);
        string[] entries = ReadDirectories(directory, files, pins, token);
        RequireSameEntries(directory, entries, MaximumEntries, token);
        if (profileId == Guid.Empty || Attributes(directory).HasValue)
            throw Held();
    }

    /// <summary>
    /// Throws Held() while this console-owner profile has pending or historical owner evidence: a
    /// game admission naming it, a session or archive directory of its id, or any stopped seal.
    /// Profiles whose manifest needs no console inspection return without reading the disk.
    /// </summary>
    internal void RequireExternalMutation(
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken token)
    {
        // A false result means the manifest needs no console inspection, so no disk state is read
        // and no pins are taken.
        if (!RequireSelectedDeclaration(selected))
            return;
        var profileId = selected.Profile.Id;
        var files = new ConsoleOwnerPrivateFiles(paths);
        var pins = new List<IDisposable>();
        try
        {
            string owners = Path.Combine(paths.RuntimeDirectory, "ConsoleOwners");
            pins.Add(ConsoleOwnerStartupEvidenceReader.PinExistingParents(paths,
                owners));
            // Ancestors are audited even when the owner root is missing; later ReadDirectories
            // calls then return empty arrays for its absent subdirectories.
            AuditExistingAncestors(owners, pins, token);
            string[] children = [];
            if (Attributes(owners).HasValue)
            {
                AuditPrivateDirectory(owners, files, pins, token);
                // The two lease files and the seven named directories are the only entries.
                children = Entries(owners, MaximumOwnerRootEntries, token);
                foreach (var child in children)
                {
                    var name = Path.GetFileName(child);
                    // Lease files must be zero length, and any entry outside the nine known names
                    // refuses.
                    if (name is ".generation-stage.lease" or
                        ".generation-acquisition.lease")
                        AuditZeroLease(child, files, pins, token);
                    else if (name is "Admissions" or "GameAdmissions" or
                        "Sessions" or "Archives" or "Payloads" or "Staging" or
                        "Acquisitions")
                        AuditPrivateDirectory(child, files, pins, token);
                    else
                        throw Held();
                }
            }
            // The "N" format gives 32 lowercase hex digits with no hyphens, the only form
            // RequireCanonicalId accepts for directory names, so an ordinal name match finds this
            // profile.
            string profile = profileId.ToString("N");
            // A session or archive directory of this profile is owner evidence.
            foreach (var kept in new[] { "Sessions", "Archives" })
            {
                var root = Path.Combine(owners, kept);
                var entries = ReadDirectories(root, files, pins, token);
                if (entries.Any(entry => Path.GetFileName(entry) == profile))
                    throw Held();
                // A second listing after every child has been audited catches entries added or
                // removed during the scan.
                RequireSameEntries(root, entries, MaximumEntries, token);
            }
            // A game admission whose selection names this profile is a pending owner.
            var gameAdmissions = Path.Combine(owners, "GameAdmissions");
            var admissions = ReadDirectories(gameAdmissions, files, pins, token);
            foreach (var admission in admissions)
            {
                // An admission may hold at most three entries; a fourth makes Entries throw before
                // the names are checked.
                var names = Entries(admission, 3, token)
                    .Select(entry => Path.GetFileName(entry)).ToArray();
                RequireAdmissionNames(names);
                var lease = Path.Combine(admission, "owner-admission.lock");
                if (names.Contains("owner-admission.lock", StringComparer.Ordinal))
                    AuditZeroLease(lease, files, pins, token);
                // RequireAdmissionNames has already guaranteed selection.json exists. Both the
                // file read and the JSON parse are capped at 16 KiB.
                var binding = ConsoleOwnerJson.Read<ConsoleOwnerBinding>(
                    files.ReadPrivate(Path.Combine(admission, "selection.json"),
                        16 * 1024), 16 * 1024);
                if (binding.ProfileId == profileId)
                    throw Held();
            }
            RequireSameEntries(gameAdmissions, admissions, MaximumEntries, token);
            // The owner root is listed again only if it exists, and that listing is compared with
            // the children captured before the subdirectory reads.
            if (Attributes(owners).HasValue)
                RequireSameEntries(owners, children, MaximumOwnerRootEntries, token);
            RequireNoStoppedSealEvidence(profileId, files, pins, token);
        }
        finally
        {
            // Handles are released in the reverse of acquisition order, so lease and child handles
            // close before the ancestor pins taken earlier.
            for (var index = pins.Count - 1; index >= 0; --index)
                pins[index].Dispose();
        }
    }

    /// <summary>
    /// A missing compiled package refuses before the inspection decision. When inspection is
    /// needed, the profile must be schema 2 with a non-empty id, the package must be an exact
    /// replay, and every identity and hash field must match the package, with the kit provider and
    /// an official distribution required.
    /// </summary>
    internal static bool RequireSelectedDeclaration(
        ResolvedGameAdapterRuntimeProfile? selected)
    {
        ArgumentNullException.ThrowIfNull(selected);
        var package = selected.CompiledPackageV2 ?? throw Held();
        var process = package.Manifest.Process;
        if (!RequiresConsoleInspectionForManifest(package.Manifest))
            return false;
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        if (process.StopKind != GameAdapterStopKind.ConsoleOwner ||
            process.ConsoleOwner is not {
                Provider: GameAdapterConsoleOwnerProviderKind
                    .PeldedexKit } || selected.Profile is not {
                SchemaVersion: 2 } profile || profile.Id == Guid.Empty ||
            profile.AdapterPackageV2 is not { } profileV2 ||
            !package.IsExactReplay ||
            profile.Package.PackageId != package.Manifest.PackageId ||
            profile.Package.PackageVersion !=
                package.Manifest.PackageVersion ||
            profileV2.PublisherId != package.Manifest.PublisherId ||
            profileV2.SigningKeyId != package.SigningKeyId ||
            profileV2.Sequence != package.Manifest.Sequence ||
            profileV2.UnsignedEnvelopeSha256 !=
                package.UnsignedEnvelopeSha256 ||
            profileV2.ArchiveSha256 != package.ArchiveSha256)
            throw Held();
        ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
            package.Manifest.PackageId, package.Manifest.PublisherId,
            package.SigningKeyId, package.Manifest.Distribution.HttpsZip);
        return true;
    }

    /// <summary>
    /// A declared-command stop whose console owner names the unsupported provider is validated and
    /// then exempt; every other manifest defers to RequiresConsoleInspection.
    /// </summary>
    internal static bool RequiresConsoleInspectionForManifest(
        GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (manifest.Process.StopKind == GameAdapterStopKind.DeclaredCommand &&
            manifest.Process.ConsoleOwner is
            { Provider: GameAdapterConsoleOwnerProviderKind.Unsupported })
        {
            GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
            return false;
        }
        return RequiresConsoleInspection(manifest.Process);
    }

    internal static bool RequiresConsoleInspection(
        GameAdapterProcessDefinition process)
    {
        ArgumentNullException.ThrowIfNull(process);
        // Example: an Unsupported stop kind gives false even with a console owner set; a
        // declared-command stop that carries a console owner gives true.
        return process.StopKind != GameAdapterStopKind.Unsupported &&
            (process.StopKind == GameAdapterStopKind.ConsoleOwner ||
            process.ConsoleOwner is not null);
    }

    internal static Guid RequireCanonicalId(string? name)
    {
        // The round trip rejects uppercase hex: a name in uppercase parses, but ToString("N")
        // reformats it in lowercase, so the comparison fails.
        if (name is null || !Guid.TryParseExact(name, "N", out var id) ||
            id == Guid.Empty || name != id.ToString("N"))
            throw Held();
        return id;
    }

    internal static void RequireAdmissionNames(
        IReadOnlyCollection<string>? names)
    {
        // Requires one to three distinct ordinal names drawn from the three allowed files,
        // including selection.json. Two copies of selection.json would pass the count but fail the
        // Distinct check.
        if (names is null || names.Count is < 1 or > 3 ||
            !names.Contains("selection.json", StringComparer.Ordinal) ||
            names.Distinct(StringComparer.Ordinal).Count() != names.Count ||
            names.Any(name => name is not ("selection.json" or
                "bootstrap.json" or "owner-admission.lock")))
            throw Held();
    }

    internal static void RequireOpaqueBootstrap(
        ConsoleOwnerGameProtectedBootstrap? outer)
    {
        // Only revision 2 with a body of 32 to 32768 characters passes; the content is never
        // parsed, only its Base64 shape.
        if (outer is not { Revision: 2,
            ProtectedBody.Length: >= MaximumEntries and <= 32 * 1024 })
            throw Held();
        byte[] protectedBytes;
        try
        {
            protectedBytes = Convert.FromBase64String(outer.ProtectedBody);
        }
        catch (FormatException)
        {
            throw Held();
        }
        try
        {
            // Re-encoding rejects input that decodes but is not in canonical form, such as Base64
            // with embedded whitespace; the decoded bytes are zeroed afterwards either way.
            if (Convert.ToBase64String(protectedBytes) !=
                outer.ProtectedBody)
                throw Held();
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.
                ZeroMemory(protectedBytes);
        }
    }

    private string[] ReadDirectories(
        string root,
        ConsoleOwnerPrivateFiles files,
        List<IDisposable> pins,
        CancellationToken token)
    {
        // A missing root yields no entries. An existing root must be a private directory, with at
        // most 32 children, each a canonical id directory.
        if (Attributes(root) is null)
            return [];
        AuditPrivateDirectory(root, files, pins, token);
        var entries = Entries(root, MaximumEntries, token);
        foreach (var entry in entries)
        {
            RequireCanonicalId(Path.GetFileName(entry));
            AuditPrivateDirectory(entry, files, pins, token);
        }
        return entries;
    }

    private void AuditPrivateDirectory(
        string path,
        ConsoleOwnerPrivateFiles files,
        List<IDisposable> pins,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Devices and reparse points already throw inside Attributes, so this only rejects plain
        // files.
        if (Attributes(path) is not { } attributes ||
            (attributes & FileAttributes.Directory) == 0)
            throw Held();
        pins.Add(ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory,
            path));
        // The directory is verified both before and after the stream audit, so a replacement
        // between the two checks refuses.
        files.RequireDirectory(path);
        AuditDirectoryStream(path, pins);
        files.RequireDirectory(path);
        token.ThrowIfCancellationRequested();
    }

    private static void AuditZeroLease(
        string path,
        ConsoleOwnerPrivateFiles files,
        List<IDisposable> pins,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // With FileShare.Read, no other handle can open the lease for writing while this stream
        // stays pinned, so its zero length holds until disposal.
        var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read, FileShare.Read);
        pins.Add(stream);
        files.Verify(stream, path);
        if (stream.Length != 0)
            throw Held();
        token.ThrowIfCancellationRequested();
    }

    private void AuditExistingAncestors(
        string target,
        List<IDisposable> pins,
        CancellationToken token)
    {
        // The target must lie under the root, use at most 15 components, and contain no dot or
        // empty parts. The loop then audits the root and each existing component in turn, stopping
        // at the first missing one or at the target, so root/A/B audits up to three directories.
        var root = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(paths.RootDirectory));
        var relative = Path.GetRelativePath(root, target);
        var parts = relative.Split(Path.DirectorySeparatorChar);
        if (Path.IsPathFullyQualified(relative) || parts.Length > 15 ||
            parts.Any(part => part is "." or ".." or ""))
            throw Held();
        var current = root;
        for (var index = 0; ; ++index)
        {
            token.ThrowIfCancellationRequested();
            if (Attributes(current) is null)
                break;
            AuditDirectoryStream(current, pins);
            if (index == parts.Length)
                break;
            current = Path.Combine(current, parts[index]);
        }
    }

    private static void AuditDirectoryStream(
        string path,
        List<IDisposable> pins)
    {
        ConsoleOwnerFileSafety.NoLinks(path);
        if (Attributes(path) is not { } attributes ||
            (attributes & FileAttributes.Directory) == 0)
            throw Held();
        var stream = NativeMethods.CreateFileWSafe(
            ConsoleOwnerWindowsPath.ToExtended(path),
            0x00000081u,
            0x00000003u,
            IntPtr.Zero,
            3u,
            0x02200000u,
            IntPtr.Zero);
        // The handle is pinned before its validity check, so disposal in the caller's finally
        // block also covers an invalid handle.
        pins.Add(stream);
        if (stream.IsInvalid)
            throw Held();
        ConsoleOwnerSessionArchivalPins.RequireNoDirectoryStreams(stream);
        ConsoleOwnerFileSafety.NoLinks(path);
    }

    private static string[] Entries(
        string root,
        int maximum,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (Attributes(root) is null)
            return [];
        // Take bounds the enumeration at one past the cap, and ordinal ordering lets
        // RequireSameEntries compare listings as sequences.
        var entries = Directory.EnumerateFileSystemEntries(root)
            .Take(maximum + 1).Order(StringComparer.Ordinal).ToArray();
        if (entries.Length > maximum)
            throw Held();
        foreach (var entry in entries)
        {
            token.ThrowIfCancellationRequested();
            // An entry that vanished, or became a device or reparse point, since enumeration
            // refuses.
            if (Attributes(entry) is null)
                throw Held();
        }
        return entries;
    }

    private static void RequireSameEntries(
        string root,
        string[] expected,
        int maximum,
        CancellationToken token)
    {
        if (!expected.Order(StringComparer.Ordinal).SequenceEqual(
            Entries(root, maximum, token), StringComparer.Ordinal))
            throw Held();
    }

    /// <summary>
    /// Null means the path is missing. Device or reparse-point attributes throw instead of
    /// returning, so no caller follows a link.
    /// </summary>
    private static FileAttributes? Attributes(string path)
    {
        try
        {
            var value = File.GetAttributes(path);
            if ((value & (FileAttributes.Device |
                FileAttributes.ReparsePoint)) != 0)
                throw Held();
            return value;
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every refusal uses this one exception, so callers cannot tell which piece of evidence
    /// blocked the mutation.
    /// </summary>
    private static InvalidDataException Held() => new(
        "Console-owner pending or historical evidence withholds this external mutation.");
}

internal sealed class ConsoleOwnerGameAdmissionClock
{
    private ConsoleOwnerGameBootstrapBody body;
    /// <summary>
    /// Starts at the issue time and advances to each accepted now, so the policy can compare each
    /// call with the latest observed time.
    /// </summary>
    private ulong highWater;
    private bool failed;

    public ConsoleOwnerGameAdmissionClock(
        ConsoleOwnerGameBootstrapBody body)
    {
        this.body = body;
        highWater = body.IssuedMilliseconds;
    }

    /// <summary>
    /// Any failure latches the clock, and every later call throws; highWater advances only after
    /// the policy accepts.
    /// </summary>
    internal int Remaining(ulong now)
    {
        if (failed)
            throw new InvalidDataException(
                "Game bootstrap original clock is held.");
        try
        {
            var value = ConsoleOwnerGameBootstrapPolicy.Remaining(
                body, highWater, now);
            highWater = now;
            return value;
        }
        catch
        {
            failed = true;
            throw;
        }
    }
}

internal static class ConsoleOwnerStartupRuntimePolicy
{
    /// <summary>
    /// A null status means no recorded runtime state and is accepted, but an empty profile id
    /// always refuses.
    /// </summary>
    internal static void RequireStopped(
        Guid profileId,
        ServerStatus? status)
    {
        if (profileId == Guid.Empty)
            throw Invalid();
        if (status is null)
            return;
        ServerStatusValidator.ValidateAndThrow(status);
        // The status must name this profile and have defined enum values. It must also be
        // authoritatively stopped, with no pending unexpected-exit recovery and neither of the two
        // recovery-blocking error messages.
        if (status.ProfileId != profileId ||
            !Enum.IsDefined(status.State) ||
            !Enum.IsDefined(status.DesiredState) ||
            !Supervisor.GameServerSupervisor.IsAuthoritativelyStopped(
                status) || Supervisor.GameServerSupervisor
                .IsPendingUnexpectedExitRecovery(status) ||
            status.LastError == "Save recovery needs attention. This server's start and save operations are blocked until its interrupted save publication can be recovered safely. Original data and transaction files have been retained; review the local Service log." ||
            status.LastError == "Game installation recovery needs attention. This server's start and mutations are blocked until its interrupted binary publication can be recovered safely. Existing data and transaction generations were retained.")
            throw Invalid();
    }

    private static InvalidDataException Invalid() => new(
        "The selected profile's durable runtime state requires recovery or is not stopped.");
}
