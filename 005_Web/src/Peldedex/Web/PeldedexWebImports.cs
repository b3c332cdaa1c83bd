/*
 * Defines the immutable result shapes the web layer returns for a world import and for a
 * per-server player activity report. It also parses the web host's arguments into a home directory
 * and a loopback-only flag. Parsing is strict: every argument must be a recognised option, and
 * each option may appear only once.
 */
using Peldedex.Core;
using Peldedex.Core.Ipc;

namespace Peldedex.Web;

/// <summary>
/// The last two fields default to null, so callers with no selected world or save presentation can
/// leave them out.
/// </summary>
internal sealed record WebWorldImportResult(
    int ActiveWorldCount,
    int FilesCopied,
    long BytesCopied,
    bool CreatedSafetyBackup,
    string SafetyBackupId,
    string SettingsStatus,
    int SelectedSettingCount,
    string? SelectedWorldName = null,
    SaveProviderPresentation? SavePresentation = null);

internal sealed record WebPlayerActivityReport(
    DateTimeOffset GeneratedAtUtc,
    int RetentionDays,
    IReadOnlyList<PlayerActivityDate> Dates,
    IReadOnlyList<WebServerPlayerActivity> Servers);

internal sealed record WebServerPlayerActivity(
    Guid ProfileId,
    string DisplayName,
    string PackageId,
    string AccentColor,
    WebCurrentPlayerActivity Current,
    int TodayUniquePlayers,
    int TodayConnections,
    IReadOnlyList<string> TodayPlayerNames,
    int WeekUniquePlayers,
    int WeekConnections,
    IReadOnlyList<string> WeekPlayerNames,
    IReadOnlyList<PlayerActivityDailySummary> Daily);

internal sealed partial record WebCommandLine(string HomeDirectory, bool LoopbackOnly)
{
    public static WebCommandLine Parse(IReadOnlyList<string> arguments)
    {
        string? home = null;
        var loopback = false;
        for (var index = 0; index < arguments.Count; index++)
        {
            if (string.Equals(arguments[index], "--loopback-only=true", StringComparison.Ordinal))
            {
                if (loopback)
                    throw new ArgumentException("--loopback-only=true may be supplied only once.");
                loopback = true;
            }
            else if (string.Equals(arguments[index], "--home", StringComparison.Ordinal))
            {
                // The pre-increment takes the next argument as the directory. The repeat check
                // runs first, so a second --home fails. A trailing --home pushes the index to
                // Count, so the method throws before any out-of-range read.
                if (home is not null || ++index >= arguments.Count ||
                    string.IsNullOrWhiteSpace(arguments[index]) ||
                    !Path.IsPathFullyQualified(arguments[index]))
                    throw new ArgumentException("--home requires one fully qualified directory.");
                // Normalises the accepted path, for example by collapsing '..' segments.
                home = Path.GetFullPath(arguments[index]);
            }
            else
            {
                throw new ArgumentException("Unknown Peldedex.Web argument '" + arguments[index] + "'.");
            }
        }

        return new WebCommandLine(home!, loopback);
    }
}
