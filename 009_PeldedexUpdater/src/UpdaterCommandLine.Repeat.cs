/*
 * Defines the updater's modes and exit codes, and parses the argument list into one of four
 * accepted forms, each matched exactly by argument count and case-sensitive flag.
 */
namespace Peldedex.Updater;

internal enum UpdaterMode
{
    Status,
    InspectRequest,
    Apply,
    Rollback
}

internal enum UpdaterExitCode
{
    ApplySucceeded = 0,
    PublisherTrustUnavailable = 20,
    InvalidCommandLine = 21,
    InvalidRequest = 22,
    ApplyFailed = 23
}

internal sealed record UpdaterCommandLine(
    bool IsValid,
    UpdaterMode Mode,
    string? RequestPath,
    string? Error)
{
    /// <summary>
    /// Returns at the first matching form: ["--status"] gives Status, and ["--apply", "C:\r.req"]
    /// gives Apply with that path. A missing path, an extra argument, "--Apply", or a path that is
    /// null, blank or longer than 32767 characters falls through to an invalid result.
    /// </summary>
    internal static UpdaterCommandLine Parse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);

        if (arguments.Count == 1
            && string.Equals(arguments[0], "--status", StringComparison.Ordinal))
        {
            return new UpdaterCommandLine(true, UpdaterMode.Status, null, null);
        }

        if (arguments.Count == 2
            && string.Equals(arguments[0], "--inspect-request", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(arguments[1])
            && arguments[1].Length <= 32767)
        {
            return new UpdaterCommandLine(true, UpdaterMode.InspectRequest, arguments[1], null);
        }

        if (arguments.Count == 2
            && string.Equals(arguments[0], "--apply", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(arguments[1])
            && arguments[1].Length <= 32767)
        {
            return new UpdaterCommandLine(true, UpdaterMode.Apply, arguments[1], null);
        }
        if (arguments.Count == 2
            && string.Equals(arguments[0], "--rollback", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(arguments[1])
            && arguments[1].Length <= 32767)
        {
            return new UpdaterCommandLine(true, UpdaterMode.Rollback, arguments[1], null);
        }

        // Invalid results still carry Mode Status, so callers must test IsValid before Mode, as
        // Main does.
        return new UpdaterCommandLine(
            false,
            UpdaterMode.Status,
            null,
            "Peldedex.Updater accepts status, request inspection, one prepared apply request, or one retained rollback directory.");
    }
}
