/*
 * Decides whether Peldedex.Service and Peldedex.Web processes, described by snapshots, belong to a
 * verified portable bundle, and builds a replacement plan from the verified set. Identities come
 * from TryCreatePortableIdentity, which derives the root from the App layout, or from
 * TryCreateExpectedIdentity, which checks a given executable and root. Both gate on the process
 * name, exact file metadata, a root marker file and a reparse-point walk, then store canonical
 * paths and normalized versions. SelectReplacementPlan picks one incompatible Service and orders
 * its companions, and MatchesOriginalProcess checks a later snapshot against a stored identity.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Peldedex.Desktop;

internal static class PeldedexCompanionTrust
{
    /// <summary>
    /// Must match CompanyName exactly, including case.
    /// </summary>
    private const string ExpectedCompany = "Peldedex contributors";

    internal static bool TryCreatePortableIdentity(
        PeldedexCompanionProcessSnapshot snapshot,
        out PeldedexCompanionIdentity? identity)
    {
        // Stays null on each false return.
        identity = null;

        // The cheapest test runs first: the name, then the metadata, and only then the file-system
        // probing for the root.
        if (!TryGetKind(snapshot.ProcessName, out var kind) ||
            !HasTrustedMetadata(snapshot, kind) ||
            !TryGetStrictPortableRoot(snapshot.ExecutablePath, kind, out var root))
        {
            return false;
        }

        identity = CreateIdentity(snapshot, kind, root);
        return true;
    }

    internal static bool TryCreateExpectedIdentity(
        PeldedexCompanionProcessSnapshot snapshot,
        PeldedexCompanionKind kind,
        string expectedExecutable,
        string expectedRoot,
        out PeldedexCompanionIdentity? identity)
    {
        identity = null;
        // The expected paths are made absolute and the root trimmed, so C:\Kit\ and C:\Kit name
        // the same root; errors from GetFullPath propagate out of this method.
        var canonicalExecutable = Path.GetFullPath(expectedExecutable);
        var canonicalRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedRoot));

        // Here the executable need not follow the App layout. It must equal the expected path and
        // lie at or under the root per IsDescendant. The marker must exist at the root, and no
        // reparse point may sit between the root and the executable.
        if (!TryGetKind(snapshot.ProcessName, out var actualKind) ||
            actualKind != kind ||
            !HasTrustedMetadata(snapshot, kind) ||
            !PathsEqual(snapshot.ExecutablePath, canonicalExecutable) ||
            !IsDescendant(canonicalExecutable, canonicalRoot) ||
            !File.Exists(Path.Combine(canonicalRoot, ".peldedex-root")) ||
            HasReparsePointWithinRoot(canonicalRoot, canonicalExecutable))
        {
            return false;
        }

        identity = CreateIdentity(snapshot, kind, canonicalRoot);
        return true;
    }

    internal static PeldedexCompanionReplacementPlan SelectReplacementPlan(
        IEnumerable<PeldedexCompanionIdentity> candidates,
        string currentRoot,
        string currentVersion,
        string incompatibleServiceVersion)
    {
        ArgumentNullException.ThrowIfNull(candidates);

        // Buffered once because the candidates are scanned twice.
        var all = candidates.ToArray();
        var canonicalCurrentRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentRoot));
        var normalizedCurrentVersion = NormalizeVersion(currentVersion);
        var normalizedIncompatibleVersion = NormalizeVersion(incompatibleServiceVersion);

        // This excludes only the running bundle's own Service, meaning same root and same version
        // as current. If the reported and current versions are both 3.0.0, a 3.0.0 Service
        // elsewhere qualifies and the local one does not.
        var services = all
            .Where(candidate =>
                candidate.Kind == PeldedexCompanionKind.Service &&
                VersionsEqual(candidate.Version, normalizedIncompatibleVersion) &&
                (!PathsEqual(candidate.PortableRoot, canonicalCurrentRoot) ||
                 !VersionsEqual(candidate.Version, normalizedCurrentVersion)))
            .ToArray();

        if (services.Length == 0)
        {
            throw new InvalidOperationException(
                "Peldedex could not verify which incompatible Service owns the local control pipe. " +
                "No process was stopped. Close the older portable Peldedex copy manually, then retry.");
        }

        // With the zero case handled above, any count other than one means ambiguity and aborts.
        if (services.Length != 1)
        {
            throw new InvalidOperationException(
                "More than one verified incompatible Peldedex Service matches the reported version. " +
                "Peldedex did not guess which process to stop. Close the older portable copies manually, then retry.");
        }

        var service = services[0];
        // Web maps to 0 and Service to 1, so Web processes come before the Service, each group
        // ascending by process id; for example Web 31, Web 52, then Service 40.
        var companions = all
            .Where(candidate =>
                PathsEqual(candidate.PortableRoot, service.PortableRoot) &&
                VersionsEqual(candidate.Version, service.Version) &&
                candidate.Kind is PeldedexCompanionKind.Service or PeldedexCompanionKind.Web)
            .OrderBy(candidate => candidate.Kind is PeldedexCompanionKind.Web ? 0 : 1)
            .ThenBy(candidate => candidate.ProcessId)
            .ToArray();

        // Requires exactly one Service in the bundle's set before a plan is returned.
        if (companions.Count(candidate => candidate.Kind == PeldedexCompanionKind.Service) != 1)
        {
            throw new InvalidOperationException(
                "The incompatible portable Peldedex bundle has an ambiguous Service process set. No process was stopped.");
        }

        // StopOrder is the sorted array and ends with the selected Service.
        return new PeldedexCompanionReplacementPlan(
            service.PortableRoot,
            service.Version,
            service,
            companions);
    }

    /// <summary>
    /// The same process id with the same start time identifies the original instance rather than a
    /// later process that reused the id; the other fields are checked as well.
    /// </summary>
    internal static bool MatchesOriginalProcess(
        PeldedexCompanionProcessSnapshot snapshot,
        PeldedexCompanionIdentity identity)
    {
        return snapshot.ProcessId == identity.ProcessId &&
               snapshot.StartTimeUtc == identity.StartTimeUtc &&
               PathsEqual(snapshot.ExecutablePath, identity.ExecutablePath) &&
               TryGetKind(snapshot.ProcessName, out var kind) &&
               kind == identity.Kind &&
               HasTrustedMetadata(snapshot, identity.Kind) &&
               VersionsEqual(snapshot.ProductVersion, identity.Version);
    }

    internal static bool IsTrustedCompanionExecutable(
        string executablePath,
        PeldedexCompanionKind kind,
        string portableRoot,
        string expectedVersion)
    {
        try
        {
            // A missing or unreadable file throws an IOException type, and the catch below turns
            // it into false.
            var info = FileVersionInfo.GetVersionInfo(executablePath);
            var name = kind == PeldedexCompanionKind.Service ? "Peldedex.Service" : "Peldedex.Web";
            // The name is taken from kind so that the name check passes. TryCreateExpectedIdentity
            // does not compare the process id or start time, so path, metadata and location
            // decide.
            var snapshot = new PeldedexCompanionProcessSnapshot(
                1,
                name,
                DateTime.UnixEpoch,
                executablePath,
                info.ProductName ?? string.Empty,
                info.FileDescription ?? string.Empty,
                info.CompanyName ?? string.Empty,
                info.OriginalFilename ?? string.Empty,
                info.ProductVersion ?? string.Empty);

            // Also requires the file's normalized version to equal expectedVersion.
            return TryCreateExpectedIdentity(
                       snapshot,
                       kind,
                       executablePath,
                       portableRoot,
                       out var identity) &&
                   identity is not null &&
                   VersionsEqual(identity.Version, expectedVersion);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    internal static string NormalizeVersion(string? value)
    {
        var raw = (value ?? string.Empty).Trim();
        var suffix = raw.IndexOfAny(['+', '-']);
        if (suffix >= 0)
        {
            raw = raw[..suffix];
        }

        return Version.TryParse(raw, out var parsed)
            ? parsed.ToString(parsed.Build >= 0 ? 3 : 2)
            : raw;
    }

    private static PeldedexCompanionIdentity CreateIdentity(
        PeldedexCompanionProcessSnapshot snapshot,
        PeldedexCompanionKind kind,
        string root)
    {
        // Canonical forms are stored so that the comparisons in SelectReplacementPlan line up with
        // the trimmed current root.
        return new PeldedexCompanionIdentity(
            snapshot.ProcessId,
            kind,
            snapshot.StartTimeUtc,
            Path.GetFullPath(snapshot.ExecutablePath),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)),
            NormalizeVersion(snapshot.ProductVersion));
    }

    /// <summary>
    /// The name match ignores case; kind falls back to Service when the method returns false, so
    /// only the return value is meaningful.
    /// </summary>
    private static bool TryGetKind(string processName, out PeldedexCompanionKind kind)
    {
        if (string.Equals(processName, "Peldedex.Service", StringComparison.OrdinalIgnoreCase))
        {
            kind = PeldedexCompanionKind.Service;
            return true;
        }

        if (string.Equals(processName, "Peldedex.Web", StringComparison.OrdinalIgnoreCase))
        {
            kind = PeldedexCompanionKind.Web;
            return true;
        }

        kind = PeldedexCompanionKind.Service;
        return false;
    }

    private static bool HasTrustedMetadata(
        PeldedexCompanionProcessSnapshot snapshot,
        PeldedexCompanionKind kind)
    {
        // Each field is compared ordinally. OriginalFilename must be the assembly name plus .dll,
        // and the version must not normalize to blank.
        var assemblyName = kind == PeldedexCompanionKind.Service ? "Peldedex.Service" : "Peldedex.Web";
        return string.Equals(snapshot.ProductName, assemblyName, StringComparison.Ordinal) &&
               string.Equals(snapshot.FileDescription, assemblyName, StringComparison.Ordinal) &&
               string.Equals(snapshot.CompanyName, ExpectedCompany, StringComparison.Ordinal) &&
               string.Equals(snapshot.OriginalFilename, assemblyName + ".dll", StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(NormalizeVersion(snapshot.ProductVersion));
    }

    /// <summary>
    /// Accepts only the layout &lt;bundle&gt;\App\Service\Peldedex.Service.exe or
    /// &lt;bundle&gt;\App\Web\Peldedex.Web.exe. The bundle folder must also contain the marker
    /// file. Folder and file names are compared case-sensitively.
    /// </summary>
    private static bool TryGetStrictPortableRoot(
        string executablePath,
        PeldedexCompanionKind kind,
        out string root)
    {
        root = string.Empty;

        try
        {
            var executable = Path.GetFullPath(executablePath);
            var expectedDirectory = kind == PeldedexCompanionKind.Service ? "Service" : "Web";
            var expectedFile = kind == PeldedexCompanionKind.Service ? "Peldedex.Service.exe" : "Peldedex.Web.exe";
            // Three parent steps lead to the executable's folder, then App, then the bundle. A
            // null anywhere means the path is too shallow; D:\Peldedex.Web.exe, for example, has
            // no App level. D:\Kits\Pd\App\Web\Peldedex.Web.exe yields the bundle D:\Kits\Pd.
            var directory = Directory.GetParent(executable);
            var app = directory?.Parent;
            var bundle = app?.Parent;

            if (directory is null ||
                app is null ||
                bundle is null ||
                !string.Equals(directory.Name, expectedDirectory, StringComparison.Ordinal) ||
                !string.Equals(app.Name, "App", StringComparison.Ordinal) ||
                !string.Equals(Path.GetFileName(executable), expectedFile, StringComparison.Ordinal) ||
                !PathsEqual(executable, Path.Combine(bundle.FullName, "App", expectedDirectory, expectedFile)) ||
                !File.Exists(Path.Combine(bundle.FullName, ".peldedex-root")) ||
                HasReparsePointWithinRoot(bundle.FullName, executable))
            {
                return false;
            }

            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(bundle.FullName));
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Path and I/O errors reject the candidate.
            return false;
        }
    }

    private static bool HasReparsePointWithinRoot(string root, string target)
    {
        try
        {
            var canonicalRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var canonicalTarget = Path.GetFullPath(target);
            // A target outside the root also returns true, so the caller rejects it.
            if (!IsDescendant(canonicalTarget, canonicalRoot))
            {
                return true;
            }

            var current = canonicalRoot;
            // The root itself is checked before any of its descendants.
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                return true;
            }

            // Each component from root to target is checked in turn; for the root D:\Kit and the
            // target D:\Kit\App\Web\Peldedex.Web.exe, that is App, App\Web, then the executable.
            var relative = Path.GetRelativePath(canonicalRoot, canonicalTarget);
            foreach (var piece in relative.Split(
                         [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                         StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, piece);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A missing component makes GetAttributes throw, which counts as a reparse point found
            // and so rejects the path.
            return true;
        }
    }

    private static bool IsDescendant(string candidate, string root)
    {
        // The relative path from the root shows containment. A result of ".." or one starting with
        // "..\" leaves the root, and a fully qualified result means another drive. The root itself
        // yields "." and counts as a descendant, and a folder named "..x" still counts as inside.
        var relative = Path.GetRelativePath(root, candidate);
        return relative != ".." &&
               !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !Path.IsPathFullyQualified(relative);
    }

    private static bool VersionsEqual(string left, string right)
    {
        return string.Equals(NormalizeVersion(left), NormalizeVersion(right), StringComparison.OrdinalIgnoreCase);
    }

    internal static bool PathsEqual(string left, string right)
    {
        // Both sides are made absolute and stripped of a trailing separator, then compared
        // ignoring case, so C:\Kit\ equals c:\kit.
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
    }
}
