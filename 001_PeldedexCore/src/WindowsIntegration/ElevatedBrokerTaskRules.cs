/*
 * Builds the expected scheduled task that starts the service executable as a firewall broker, and
 * checks an observed task against it. For derives a task name from a hash of the install root, so
 * each root gets its own task under one shared folder. FindMismatch compares an observation and
 * the caller's user ids with that definition. It returns the first failing rule as text, or null
 * when every check passes.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Paths;

namespace Peldedex.Core.WindowsIntegration;

public sealed record ElevatedBrokerTaskDefinition(
    string FolderPath,
    string Name,
    string ExecutablePath,
    string Arguments,
    string WorkingDirectory)
{
    /// <summary>
    /// Joins folder and name with a backslash, giving for example \Peldedex\Firewall broker
    /// 0123456789abcdef.
    /// </summary>
    public string TaskPath => $@"{FolderPath}\{Name}";
}

public sealed record ElevatedBrokerTaskObservation(
    string UserId,
    int LogonType,
    int RunLevel,
    bool Enabled,
    int TriggerCount,
    int ActionCount,
    int ActionType,
    string ActionPath,
    string ActionArguments,
    string ActionWorkingDirectory);

public sealed record ElevatedBrokerTaskStatus(
    bool Registered,
    bool Usable,
    string TaskPath,
    string Detail);

public static class ElevatedBrokerTaskRules
{
    public const string FolderPath = @"\Peldedex";
    public const string PipeArgumentPlaceholder = "$(Arg0)";
    /// <summary>
    /// These numbers are compared directly with the observed LogonType, RunLevel and ActionType
    /// fields in FindMismatch.
    /// </summary>
    public const int InteractiveTokenLogonType = 3;
    public const int HighestRunLevel = 1;
    public const int ExecActionType = 0;

    public static ElevatedBrokerTaskDefinition For(PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Normalizing to a full path and trimming a trailing separator makes "C:\X\" and "C:\X"
        // give the same root, and so the same hash and task name.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.RootDirectory));
        // Upper-casing before hashing makes the name ignore the case of the root path. Only the
        // first 16 lowercase hex characters (64 bits) of the SHA-256 are kept.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant())))
            .ToLowerInvariant()[..16];
        var installDirectory = Path.Combine(root, "App", "Service");
        // The $(Arg0) placeholder stays literal here, so an observed argument string must contain
        // it unexpanded to match.
        return new ElevatedBrokerTaskDefinition(
            FolderPath: FolderPath,
            Name: $"Firewall broker {hash}",
            ExecutablePath: Path.Combine(installDirectory, "Peldedex.Service.exe"),
            Arguments: $"--firewall-broker --authorization-pipe {PipeArgumentPlaceholder} --home \"{root}\"",
            WorkingDirectory: installDirectory);
    }

    public static string? FindMismatch(
        ElevatedBrokerTaskDefinition expected,
        ElevatedBrokerTaskObservation actual,
        IReadOnlyCollection<string> currentUserIds)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(actual);
        ArgumentNullException.ThrowIfNull(currentUserIds);
        // Checks run in a fixed order and the first failure wins. A disabled task reports only
        // that, even if other fields also differ.
        if (!actual.Enabled)
            return "the task is disabled";
        if (actual.RunLevel != HighestRunLevel)
            return "the task does not run with the highest privileges";
        if (actual.LogonType != InteractiveTokenLogonType)
            return "the task does not run in the signed-in user's session";
        // A blank observed id, or an empty currentUserIds collection, always fails. Otherwise any
        // supplied id may match, ignoring case.
        if (string.IsNullOrWhiteSpace(actual.UserId) ||
            !currentUserIds.Any(id => string.Equals(id, actual.UserId, StringComparison.OrdinalIgnoreCase)))
            return "the task belongs to a different Windows account";
        if (actual.TriggerCount != 0)
            return "the task has triggers; Peldedex's runs on demand only";
        if (actual.ActionCount != 1 || actual.ActionType != ExecActionType)
            return "the task does not have exactly one program action";
        if (!PathEquals(actual.ActionPath, expected.ExecutablePath))
            return "the task starts a different program";
        // Only the observed side is trimmed, and the comparison is ordinal, so quoting or case
        // differences in arguments count as mismatches.
        if (!string.Equals(actual.ActionArguments?.Trim(), expected.Arguments, StringComparison.Ordinal))
            return "the task's arguments differ";
        if (!PathEquals(actual.ActionWorkingDirectory, expected.WorkingDirectory))
            return "the task's working directory differs";
        return null;
    }

    /// <summary>
    /// A blank observed path never matches. Surrounding whitespace and quotes are stripped before
    /// both sides are normalized and compared ignoring case.
    /// </summary>
    private static bool PathEquals(string? actual, string expected)
    {
        if (string.IsNullOrWhiteSpace(actual))
            return false;
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(actual.Trim().Trim('"'))),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(expected)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A path that cannot be normalized counts as a mismatch instead of throwing.
            return false;
        }
    }
}
