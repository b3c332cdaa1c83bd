/*
 * Rules for the heartbeat controls: editing needs outbound sending on and a saved webhook, the
 * interval also needs the heartbeat on, and ReadInterval accepts only the tags 20, 40, 60 or 180.
 */
namespace Peldedex.Desktop;

internal static class DiscordHeartbeatPresentation
{
    internal static bool CanEdit(bool outboundEnabled, bool hasSavedWebhook)
        => outboundEnabled && hasSavedWebhook;

    internal static bool CanEditInterval(bool outboundEnabled, bool hasSavedWebhook, bool heartbeatEnabled)
        => CanEdit(outboundEnabled, hasSavedWebhook) && heartbeatEnabled;

    /// <summary>
    /// NumberStyles.None rejects signs and spaces, so "+20", " 20" or a null tag throw just like an
    /// unlisted value.
    /// </summary>
    internal static int ReadInterval(string? selectedTag)
        => int.TryParse(selectedTag, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int value)
            && value is 20 or 40 or 60 or 180
            ? value
            : throw new InvalidOperationException(
                "Choose a running-server heartbeat interval of 20, 40, 60 or 180 minutes.");
}
