using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// Pure presentation rules for the live SteamCMD console. The Service is always authoritative about
/// whether a console exists.
/// </summary>
internal static class SteamConsolePresentationRules
{
    internal const string Loading = "Loading the Steam console…";
    internal const string NothingYet = "SteamCMD has not printed anything yet.";
    internal const string GoneOperation = "Peldedex no longer has the SteamCMD output of this operation.";
    internal const string Unavailable = "The Steam console is temporarily unavailable.";

    /// <summary>
    /// Once a console is known to be gone there is little to learn, so ask again only on every fifth
    /// quiet tick, purely to notice a console that appeared while a placeholder was shown.
    /// </summary>
    internal static bool ShouldAskAgain(bool loaded, bool available, int quietTicks)
        => loaded && !available && quietTicks % 5 == 0;

    /// <summary>Polls while a console is visible: until the first answer, then while its SteamCMD runs.</summary>
    internal static bool ShouldRefresh(bool shown, bool loaded, bool running, bool probe)
        => probe || (shown && (!loaded || running));

    /// <summary>
    /// Replaces the held history when the Service reports a different SteamCMD session, otherwise
    /// appends, keeping only the newest 1000 lines.
    /// </summary>
    internal static void Merge(List<string> held, ref Guid? heldSession, SteamConsoleResult result)
    {
        // An unavailable answer leaves both the held lines and the session as they were.
        if (!result.Available)
            return;
        // Any session change, including the first one from null, drops the old lines.
        if (heldSession != result.SessionId)
        {
            heldSession = result.SessionId;
            held.Clear();
        }
        held.AddRange(result.Lines);
        // Trims the oldest lines: 900 held plus 300 new is 1200, so the first 200 go.
        if (held.Count > 1000)
            held.RemoveRange(0, held.Count - 1000);
    }

    /// <summary>Plain sentence shown in place of output; <c>null</c> once there is real output to draw.</summary>
    internal static string? Placeholder(int lineCount, bool loaded, bool available, bool failed)
    {
        // Real output beats a failure, and a failure beats the loading text.
        if (lineCount > 0)
            return null;
        if (failed)
            return Unavailable;
        if (!loaded)
            return Loading;
        return available ? NothingYet : GoneOperation;
    }
}
