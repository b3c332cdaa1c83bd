/*
 * Checks that the updater executable and apply-request paths returned by the Service sit under the
 * portable root's Updates\Runner and Updates\Staging folders and carry the same 32-hex ID.
 * IsExpected answers yes or no; Validate turns a no into UnauthorizedAccessException so the update
 * is not started.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Peldedex.Desktop;

internal static partial class PeldedexUpdateHandoffPaths
{
    public static void Validate(
        string portableRoot,
        string updaterExecutablePath,
        string applyRequestPath)
    {
        if (!IsExpected(
            portableRoot,
            updaterExecutablePath,
            applyRequestPath))
        {
            throw new UnauthorizedAccessException(
                "The Service returned an updater location outside Peldedex's Updates folder. The update was not started.");
        }
    }

    internal static bool IsExpected(
        string portableRoot,
        string updaterExecutablePath,
        string applyRequestPath)
    {
        // Blank or relative paths fail before any normalization.
        if (string.IsNullOrWhiteSpace(updaterExecutablePath)
            || string.IsNullOrWhiteSpace(applyRequestPath)
            || !Path.IsPathFullyQualified(updaterExecutablePath)
            || !Path.IsPathFullyQualified(applyRequestPath))
        {
            return false;
        }

        string normalizedRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(portableRoot));
        // The trailing separator stops a sibling folder such as Updates\RunnerX from passing the
        // prefix test.
        string runnerRoot = Path.Combine(
            normalizedRoot,
            "Updates",
            "Runner")
            + Path.DirectorySeparatorChar;
        string stagingRoot = Path.Combine(
            normalizedRoot,
            "Updates",
            "Staging")
            + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." first, so Runner\..\..\x.exe cannot pass the prefix check.
        string runnerPath = Path.GetFullPath(updaterExecutablePath);
        string applyPath = Path.GetFullPath(applyRequestPath);
        if (!runnerPath.StartsWith(runnerRoot, StringComparison.OrdinalIgnoreCase)
            || !applyPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        Match runnerMatch = RunnerRelative().Match(runnerPath[runnerRoot.Length..]);
        Match stagingMatch = StagingRelative().Match(applyPath[stagingRoot.Length..]);
        // Example: Runner\<32 hex>\Peldedex.Updater.exe pairs only with Staging\apply-<same 32
        // hex>.json; nested folders or other file names fail the anchored patterns.
        return runnerMatch.Success
            && stagingMatch.Success
            && string.Equals(
                runnerMatch.Groups["id"].Value,
                stagingMatch.Groups["id"].Value,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Anchored at both ends, it accepts only one ID folder directly under Runner holding
    /// Peldedex.Updater.exe.
    /// </summary>
    [GeneratedRegex(
        @"^(?<id>[0-9a-f]{32})\\Peldedex\.Updater\.exe$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RunnerRelative();

    [GeneratedRegex(
        @"^apply-(?<id>[0-9a-f]{32})\.json$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex StagingRelative();
}
