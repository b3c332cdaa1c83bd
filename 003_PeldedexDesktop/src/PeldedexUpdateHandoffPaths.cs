/*
 * Checks the updater executable path and apply-request path returned by the Service before an
 * update is launched. IsExpected resolves both paths and requires them to sit directly inside the
 * portable root's Updates\Runner and Updates\Staging folders with a shared id. Validate turns a
 * false result into UnauthorizedAccessException, so callers stop before starting anything.
 */
using System;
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
            throw new System.UnauthorizedAccessException(
                "The Service returned an updater location outside Peldedex's Updates folder. The update was not started.");
        }
    }

    /// <summary>
    /// Both paths must be non-blank and fully qualified. The executable must be
    /// Updates\Runner\&lt;id&gt;\Peldedex.Updater.exe and the request
    /// Updates\Staging\apply-&lt;id&gt;.json, with the same 32-hex id.
    /// </summary>
    internal static bool IsExpected(
        string portableRoot,
        string updaterExecutablePath,
        string applyRequestPath)
    {
        if (string.IsNullOrWhiteSpace(updaterExecutablePath)
            || string.IsNullOrWhiteSpace(applyRequestPath)
            || !Path.IsPathFullyQualified(updaterExecutablePath)
            || !Path.IsPathFullyQualified(applyRequestPath))
        {
            return false;
        }

        // Trimming the trailing separator makes the prefixes below end in exactly one separator,
        // whether or not portableRoot ends with one.
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRoot));
        string runnerDirectoryPrefix =
            Path.Combine(root, "Updates", "Runner") + Path.DirectorySeparatorChar;
        string stagingDirectoryPrefix =
            Path.Combine(root, "Updates", "Staging") + Path.DirectorySeparatorChar;
        // GetFullPath collapses segments such as "..", so the prefix checks below compare resolved
        // locations rather than the raw text.
        string executablePath = Path.GetFullPath(updaterExecutablePath);
        string requestPath = Path.GetFullPath(applyRequestPath);
        if (!executablePath.StartsWith(
                runnerDirectoryPrefix,
                StringComparison.OrdinalIgnoreCase)
            || !requestPath.StartsWith(
                stagingDirectoryPrefix,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The regexes must match the whole remainder after the prefix. A path with an extra
        // subfolder, such as Runner\x\id\Peldedex.Updater.exe, therefore fails.
        Match executableName = RunnerRelative().Match(
            executablePath[runnerDirectoryPrefix.Length..]);
        Match requestName = StagingRelative().Match(
            requestPath[stagingDirectoryPrefix.Length..]);
        // For example, Runner\<32 hex>\Peldedex.Updater.exe pairs only with Staging\apply-<same 32
        // hex>.json. Because of IgnoreCase, the two ids may differ in letter case.
        return executableName.Success
            && requestName.Success
            && string.Equals(
                executableName.Groups["id"].Value,
                requestName.Groups["id"].Value,
                StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex(
        @"^(?<id>[0-9a-f]{32})\\Peldedex\.Updater\.exe$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RunnerRelative();

    [GeneratedRegex(
        @"^apply-(?<id>[0-9a-f]{32})\.json$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex StagingRelative();
}
