/*
 * Turns process snapshots into verified Peldedex companion identities and chooses which of them
 * form a replacement plan. Snapshots enter through TryCreatePortableIdentity, which derives the
 * bundle root from a fixed App layout, or through TryCreateExpectedIdentity, which checks against
 * a known executable and root. Both share the kind, metadata and reparse checks and finish in
 * CreateIdentity, so paths and versions are stored in canonical form. SelectReplacementPlan
 * consumes those identities, and MatchesOriginalProcess later compares a fresh snapshot with a
 * stored identity. Path equality and version normalization are delegated to PathSafety and
 * PeldedexServiceClient.
 */
using System.Diagnostics;
using System.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.IO;

namespace Peldedex.Desktop;

/// <summary>
/// Verifies supported Peldedex portable sidecar processes before an operator-approved stop. Every decision
/// is based on the canonical executable location, an exact portable marker, strict vendor metadata, and
/// full process start identity; understandable process names alone are never trusted.
/// </summary>
internal static class PeldedexCompanionTrust
{
    /// <summary>
    /// HasTrustedMetadata compares this ordinally against CompanyName, so any difference in case or
    /// spacing rejects the process.
    /// </summary>
    private const string ExpectedCompany = "Peldedex contributors";

    /// <summary>
    /// Accepts only the fixed portable layout, root\App\Service or Web\exe, with a .peldedex-root
    /// marker at root and no reparse point along the way.
    /// </summary>
    internal static bool TryCreatePortableIdentity(
        PeldedexCompanionProcessSnapshot snapshot,
        out PeldedexCompanionIdentity? identity)
    {
        // Cleared first so that each false return leaves identity null.
        identity = null;
        // The checks short-circuit in order: a name that is neither companion kind skips the
        // metadata and file-system probes, and the root is derived only after the metadata has
        // matched.
        if (!TryGetKind(snapshot.ProcessName, out PeldedexCompanionKind kind) ||
            !HasTrustedMetadata(snapshot, kind) ||
            !TryGetStrictPortableRoot(snapshot.ExecutablePath, kind, out string root))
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
        // Both expected paths are made absolute up front; a malformed path throws
        // ArgumentException here, and the exception propagates out of this method.
        string normalizedExecutable = Path.GetFullPath(expectedExecutable);
        // Trimmed so that "C:\Tools\Peldedex\" and "C:\Tools\Peldedex" compare equal as roots.
        string normalizedRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedRoot));
        // Unlike TryCreatePortableIdentity, no App folder layout is required. The snapshot's
        // executable must equal the expected one and sit at or within the expected root according
        // to PathSafety. The root must carry the marker, with no reparse point between root and
        // executable. The requested kind must also equal the kind read from the process name, so a
        // Web snapshot checked as Service fails.
        if (!TryGetKind(snapshot.ProcessName, out PeldedexCompanionKind actualKind) ||
            actualKind != kind ||
            !HasTrustedMetadata(snapshot, kind) ||
            !PathsEqual(snapshot.ExecutablePath, normalizedExecutable) ||
            !PathSafety.IsAtOrWithin(normalizedRoot, normalizedExecutable) ||
            !File.Exists(Path.Combine(normalizedRoot, ".peldedex-root")) ||
            HasReparsePointWithinRoot(normalizedRoot, normalizedExecutable))
        {
            return false;
        }

        // The trimmed root is passed on, so the identity's PortableRoot has the same form that
        // SelectReplacementPlan compares against.
        identity = CreateIdentity(snapshot, kind, normalizedRoot);
        return true;
    }

    internal static PeldedexCompanionReplacementPlan SelectReplacementPlan(
        IEnumerable<PeldedexCompanionIdentity> candidates,
        string currentRoot,
        string currentVersion,
        string incompatibleServiceVersion)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // Materialized once because the candidates are filtered twice below.
        PeldedexCompanionIdentity[] verified = candidates.ToArray();
        // The current root and both versions are canonicalized once, so each filter compares
        // values in the same form as the stored identities.
        string canonicalCurrentRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentRoot));
        string normalizedCurrentVersion = NormalizeVersion(currentVersion);
        string normalizedIncompatibleVersion = NormalizeVersion(incompatibleServiceVersion);

        // A Service qualifies when its version equals the reported incompatible version and it is
        // not the running bundle itself, meaning not both the same root and the same version as
        // current. Example: if the reported and current versions are both 2.1.0, only a 2.1.0
        // Service under a different root qualifies, and the current bundle's own Service is
        // excluded by the root test.
        PeldedexCompanionIdentity[] services = verified
            .Where(candidate =>
                candidate.Kind == PeldedexCompanionKind.Service &&
                VersionsEqual(candidate.Version, normalizedIncompatibleVersion) &&
                (!PathsEqual(candidate.PortableRoot, canonicalCurrentRoot) ||
                 !VersionsEqual(candidate.Version, normalizedCurrentVersion)))
            .ToArray();
        // No match means the pipe owner could not be tied to a verified identity; the throw
        // happens before any plan is returned.
        if (services.Length == 0)
        {
            throw new InvalidOperationException(
                "Peldedex could not verify which incompatible Service owns the local control pipe. No process was stopped. Close the older portable Peldedex copy manually, then retry.");
        }

        // Two bundles at the same reported version cannot be told apart by this rule, so the
        // method refuses instead of picking one.
        if (services.Length > 1)
        {
            throw new InvalidOperationException(
                "More than one verified incompatible Peldedex Service matches the reported version. Peldedex did not guess which process to stop. Close the older portable copies manually, then retry.");
        }

        PeldedexCompanionIdentity service = services[0];
        // Companions are the verified Service or Web identities that share the chosen Service's
        // root and version. OrderBy on a bool puts false first, so Web entries come before the
        // Service, each group ascending by process id. Example: Service pid 40 and Web pids 52 and
        // 31 give the order 31, 52, 40.
        PeldedexCompanionIdentity[] processes = verified
            .Where(candidate =>
                PathsEqual(candidate.PortableRoot, service.PortableRoot) &&
                VersionsEqual(candidate.Version, service.Version) &&
                candidate.Kind is PeldedexCompanionKind.Service or PeldedexCompanionKind.Web)
            .OrderBy(candidate => candidate.Kind != PeldedexCompanionKind.Web)
            .ThenBy(candidate => candidate.ProcessId)
            .ToArray();
        // The plan must carry exactly one Service entry.
        if (processes.Count(candidate => candidate.Kind == PeldedexCompanionKind.Service) != 1)
        {
            throw new InvalidOperationException(
                "The incompatible portable Peldedex bundle has an ambiguous Service process set. No process was stopped.");
        }

        // StopOrder is the sorted array, so the selected Service comes last.
        return new PeldedexCompanionReplacementPlan(
            service.PortableRoot,
            service.Version,
            service,
            processes);
    }

    /// <summary>
    /// Process id together with start time pins one process instance, so a reused id with a later
    /// start fails. Path, kind, metadata and version are compared again as well.
    /// </summary>
    internal static bool MatchesOriginalProcess(
        PeldedexCompanionProcessSnapshot snapshot,
        PeldedexCompanionIdentity identity) =>
        snapshot.ProcessId == identity.ProcessId &&
        snapshot.StartTimeUtc == identity.StartTimeUtc &&
        PathsEqual(snapshot.ExecutablePath, identity.ExecutablePath) &&
        TryGetKind(snapshot.ProcessName, out PeldedexCompanionKind kind) &&
        kind == identity.Kind &&
        HasTrustedMetadata(snapshot, identity.Kind) &&
        VersionsEqual(snapshot.ProductVersion, identity.Version);

    internal static bool IsTrustedCompanionExecutable(
        string executablePath,
        PeldedexCompanionKind kind,
        string portableRoot,
        string expectedVersion)
    {
        try
        {
            // Version resources are read straight from the file, so this judges an executable on
            // disk rather than a running process.
            FileVersionInfo version = FileVersionInfo.GetVersionInfo(executablePath);
            string product = kind == PeldedexCompanionKind.Service ? "Peldedex.Service" : "Peldedex.Web";
            // The process name is set from kind so that the name check passes.
            // TryCreateExpectedIdentity does not compare process id or start time, so only the
            // file's path, metadata and location decide the outcome.
            var snapshot = new PeldedexCompanionProcessSnapshot(
                1,
                product,
                DateTime.UnixEpoch,
                executablePath,
                version.ProductName ?? string.Empty,
                version.FileDescription ?? string.Empty,
                version.CompanyName ?? string.Empty,
                version.OriginalFilename ?? string.Empty,
                version.ProductVersion ?? string.Empty);
            // Besides the identity checks, the file's normalized version must equal
            // expectedVersion.
            return TryCreateExpectedIdentity(snapshot, kind, executablePath, portableRoot, out PeldedexCompanionIdentity? identity) &&
                   identity is not null &&
                   VersionsEqual(identity.Version, expectedVersion);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // File-system and path errors, including a missing file, yield false instead of an
            // exception.
            return false;
        }
    }

    internal static string NormalizeVersion(string value) =>
        PeldedexServiceClient.NormalizeVersion(value);

    /// <summary>
    /// The canonical executable path, trimmed root and normalized version are stored so that later
    /// PathsEqual and VersionsEqual calls see one form.
    /// </summary>
    private static PeldedexCompanionIdentity CreateIdentity(
        PeldedexCompanionProcessSnapshot snapshot,
        PeldedexCompanionKind kind,
        string root) =>
        new(
            snapshot.ProcessId,
            kind,
            snapshot.StartTimeUtc,
            Path.GetFullPath(snapshot.ExecutablePath),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)),
            NormalizeVersion(snapshot.ProductVersion));

    /// <summary>
    /// The match ignores case. On failure, kind is still assigned Service because out parameters
    /// must be set, so callers must rely on the return value.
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
        // Unlike the process-name match, each metadata field is compared case-sensitively, and a
        // version that normalizes to blank rejects the snapshot.
        string product = kind == PeldedexCompanionKind.Service ? "Peldedex.Service" : "Peldedex.Web";
        // OriginalFilename is the managed assembly, e.g. "Peldedex.Web.dll" for the Web host.
        return string.Equals(snapshot.ProductName, product, StringComparison.Ordinal) &&
               string.Equals(snapshot.FileDescription, product, StringComparison.Ordinal) &&
               string.Equals(snapshot.CompanyName, ExpectedCompany, StringComparison.Ordinal) &&
               string.Equals(snapshot.OriginalFilename, product + ".dll", StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(NormalizeVersion(snapshot.ProductVersion));
    }

    private static bool TryGetStrictPortableRoot(
        string executablePath,
        PeldedexCompanionKind kind,
        out string root)
    {
        root = string.Empty;
        try
        {
            string executable = Path.GetFullPath(executablePath);
            string appChild = kind == PeldedexCompanionKind.Service ? "Service" : "Web";
            string expectedFile = kind == PeldedexCompanionKind.Service
                ? "Peldedex.Service.exe"
                : "Peldedex.Web.exe";
            // Walks three parents up from the executable: its own folder, then App, then the
            // candidate root.
            DirectoryInfo? appDirectory = Directory.GetParent(executable);
            DirectoryInfo? appRoot = appDirectory?.Parent;
            DirectoryInfo? candidateRoot = appRoot?.Parent;
            // The name checks are ordinal, so app\web fails even on a case-insensitive file
            // system. Example: D:\Kits\Pd\App\Web\Peldedex.Web.exe passes only if D:\Kits\Pd holds
            // the marker, and then gives the root D:\Kits\Pd.
            if (appDirectory is null ||
                appRoot is null ||
                candidateRoot is null ||
                !string.Equals(appDirectory.Name, appChild, StringComparison.Ordinal) ||
                !string.Equals(appRoot.Name, "App", StringComparison.Ordinal) ||
                !string.Equals(Path.GetFileName(executable), expectedFile, StringComparison.Ordinal) ||
                !PathsEqual(executable, Path.Combine(candidateRoot.FullName, "App", appChild, expectedFile)) ||
                !File.Exists(Path.Combine(candidateRoot.FullName, ".peldedex-root")) ||
                HasReparsePointWithinRoot(candidateRoot.FullName, executable))
            {
                return false;
            }

            root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidateRoot.FullName));
            return true;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Failures in GetFullPath or the parent lookup reject the path instead of throwing.
            return false;
        }
    }

    private static bool HasReparsePointWithinRoot(string root, string target)
    {
        try
        {
            // Any result other than ReparsePointKind.None counts as a reparse point found.
            return PathSafety.CheckUnderRoot(root, target, ReparseWalk.AllExisting, null) != ReparsePointKind.None;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // An error during the check is treated as a reparse point, so callers reject the path.
            return true;
        }
    }

    /// <summary>
    /// Both sides are normalized before comparing, and case is ignored.
    /// </summary>
    private static bool VersionsEqual(string left, string right) =>
        string.Equals(
            NormalizeVersion(left),
            NormalizeVersion(right),
            StringComparison.OrdinalIgnoreCase);

    internal static bool PathsEqual(string left, string right) =>
        PathSafety.PathsEqual(left, right);
}
