/*
 * Turns the updater's raw arguments into one immutable result: either a valid mode with its
 * optional path, or an invalid marker carrying an error text. Parse accepts exactly two shapes, a
 * lone status flag or one flag followed by one path argument, and rejects everything else.
 */
namespace Peldedex.Updater;

internal sealed record UpdaterCommandLine(
    bool IsValid,
    UpdaterMode Mode,
    string? RequestPath,
    string? Error)
{
    /// <summary>
    /// Checks each accepted shape in turn and returns on the first match. Flags compare ordinally,
    /// so "--Status" or "--apply " does not match.
    /// </summary>
    internal static UpdaterCommandLine Parse(IReadOnlyList<string> arguments)
    {
        // A null list throws instead of producing an invalid result.
        ArgumentNullException.ThrowIfNull(arguments);

        if (arguments.Count == 1 && string.Equals(arguments[0], "--status", StringComparison.Ordinal))
        {
            return new UpdaterCommandLine(true, UpdaterMode.Status, null, null);
        }

        // The path must be non-blank and at most 32,767 characters long. For example, ["--apply"]
        // alone has a count of 1 and falls through to the invalid result.
        if (arguments.Count == 2
            && string.Equals(arguments[0], "--inspect-request", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(arguments[1])
            && arguments[1].Length <= 32_767)
        {
            return new UpdaterCommandLine(true, UpdaterMode.InspectRequest, arguments[1], null);
        }

        if (arguments.Count == 2
            && string.Equals(arguments[0], "--apply", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(arguments[1])
            && arguments[1].Length <= 32_767)
        {
            return new UpdaterCommandLine(true, UpdaterMode.Apply, arguments[1], null);
        }

        if (arguments.Count == 2
            && string.Equals(arguments[0], "--rollback", StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(arguments[1])
            && arguments[1].Length <= 32_767)
        {
            return new UpdaterCommandLine(true, UpdaterMode.Rollback, arguments[1], null);
        }

        // The invalid result still reports Mode Status, so callers must test IsValid before
        // trusting Mode.
        return new UpdaterCommandLine(
            false,
            UpdaterMode.Status,
            null,
            "Peldedex.Updater accepts status, request inspection, one prepared apply request, or one retained rollback directory.");
    }
}
