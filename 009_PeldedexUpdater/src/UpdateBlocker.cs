namespace Peldedex.Updater;

/// <summary>One process found holding a file or folder the update had to move.</summary>
internal sealed record UpdateBlocker(string DisplayName, string? ExecutableName, int ProcessId);

/// <summary>
/// Why a move failed: security software or a process holding the target, with the holders found.
/// </summary>
internal sealed record UpdateBlock(UpdateBlockKind Kind, string Target, IReadOnlyList<UpdateBlocker> Holders, int? Win32Error)
{
    internal string LogLine() =>
        $"Blocked: {Target} ({Kind}, Win32 error {Win32Error?.ToString() ?? "none"}); held by {(Holders.Count == 0 ? "no process found" : Names(Holders))}.";

    /// <summary>The message the user reads, naming what blocked the update and where the previous version is.</summary>
    internal string Describe(bool restored, string requestId)
    {
        var cause = Kind == UpdateBlockKind.Antivirus
            ? $"Security software on this PC blocked {Target} while Peldedex was updating."
            : Holders.Count == 0
                ? $"{Target} was in use while Peldedex was updating."
                : $"{Target} was in use by {Names(Holders)} while Peldedex was updating.";
        var after = restored
            ? " The previous version was restored. Close what holds it, then run the update again."
            : $" The previous version is kept under Updates/Rollback/{requestId}; review Logs/Peldedex.Updater.log.";
        return cause + after;
    }

    private static string Names(IReadOnlyList<UpdateBlocker> holders) =>
        string.Join(", ", holders.Select(holder => holder.ExecutableName is null
            ? $"{holder.DisplayName} (PID {holder.ProcessId})"
            : $"{holder.DisplayName} ({holder.ExecutableName}, PID {holder.ProcessId})"));
}
