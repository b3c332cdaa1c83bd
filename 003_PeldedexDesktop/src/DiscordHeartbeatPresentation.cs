using System.Globalization;

namespace Peldedex.Desktop;

/// <summary>
/// Gating and parsing rules for the running-server heartbeat interval controls.
/// </summary>
internal static class DiscordHeartbeatPresentation
{
    // Interval choice means nothing while heartbeats are off, and editing the
    // (empty) text box without a saved webhook could be mistaken for a save —
    // keep it disabled until the prerequisite sections are both populated.
    internal static bool CanEdit(bool outboundEnabled, bool hasSavedWebhook)
        => outboundEnabled && hasSavedWebhook;

    /// <summary>
    /// The interval is editable only when CanEdit holds and heartbeats are also switched on.
    /// </summary>
    internal static bool CanEditInterval(bool outboundEnabled, bool hasSavedWebhook, bool heartbeatEnabled)
        => CanEdit(outboundEnabled, hasSavedWebhook) && heartbeatEnabled;

    // The combo holds exactly the four finite cadences in minutes, so this is a
    // plain mapping; InvariantCulture keeps the text culture-neutral.
    internal static int ReadInterval(string selectedTag)
    {
        // NumberStyles.None rejects signs, whitespace and separators, so a null, empty or " 20"
        // tag throws just like an unlisted number.
        if (!int.TryParse(selectedTag, NumberStyles.None, CultureInfo.InvariantCulture, out int days)
            || (days != 20 && days != 40 && days != 60 && days != 180))
        {
            throw new InvalidOperationException("Choose a running-server heartbeat interval of 20, 40, 60 or 180 minutes.");
        }

        return days;
    }
}
