namespace Peldedex.Core.Power;

/// <summary>
/// The text shown for a wake request: a title, a one-line account and the details.
/// </summary>
public static class WakeRequestText
{
    /// <summary>The title for a wake request.</summary>
    public const string Title = "Wake request";

    /// <summary>Did the request come through Discord rather than the portal's Wake button.</summary>
    public static bool FromDiscord(RemotePortalWakeRequest request) =>
        string.Equals(request.Source, "discord", StringComparison.Ordinal);

    /// <summary>Did the PC come back, rather than the request giving up in some other way.</summary>
    public static bool Succeeded(RemotePortalWakeRequest request) =>
        string.Equals(request.Outcome, "awake", StringComparison.Ordinal);

    /// <summary>The one-line account of how a request ended.</summary>
    public static string Describe(RemotePortalWakeRequest request, TimeZoneInfo localZone)
    {
        ArgumentNullException.ThrowIfNull(request);

        bool discord = FromDiscord(request);

        // A blank name and any Discord request both read as "Someone", so a name sent with a
        // Discord request is never shown.
        string asker = string.IsNullOrWhiteSpace(request.By) || discord ? "Someone" : request.By.Trim();
        // The invariant culture keeps AM/PM in English on any machine, so 14:05 in localZone reads
        // " at 2:05 PM". Without CreatedAt the clause is dropped.
        string asked = request.CreatedAt is { } createdAt
            ? " at " + TimeZoneInfo.ConvertTime(createdAt, localZone).ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;

        // Discord has no name for the person behind it, and no server of its own to
        // start, so it gets its own account rather than one with the holes filled in.
        string serverName = string.IsNullOrWhiteSpace(request.ServerName)
            ? string.Empty
            : " and start " + request.ServerName.Trim();
        // The Discord opening leaves out both the asker and the server name.
        string opening = discord
            ? "Someone typed !wake in Discord" + asked + "."
            : $"{asker} asked the Remote Portal to wake this PC{serverName}{asked}.";

        string waker = string.IsNullOrWhiteSpace(request.WakerName)
            ? "Peldedex Waker"
            : "Peldedex Waker on " + request.WakerName.Trim();

        // Only an exact, case-sensitive "awake" counts as success.
        if (Succeeded(request))
        {
            // The count needs both times, with AwakeAt not before CreatedAt, or the sentence
            // leaves it out. Math.Round sends halves to even, so 36.5 s shows 36.
            int? seconds = request.CreatedAt is { } madeAt && request.AwakeAt is { } awoke && awoke >= madeAt
                ? (int?)Math.Round((awoke - madeAt).TotalSeconds)
                : null;
            if (seconds is int shownTo)
                return $"{opening} {waker} sent the wake signal, and this PC was awake {shownTo} seconds later.";

            return $"{opening} {waker} sent the wake signal, and this PC woke.";
        }

        // Any other FailedStep, including none, reads as a signal that went out to a PC that never
        // woke.
        return request.FailedStep switch
        {
            "cancelled" => $"{opening} The request was cancelled before this PC woke.",
            "pickup" => $"{opening} Peldedex Waker did not pick the request up, so no wake signal was sent. Check that the PC running Peldedex Waker is on.",
            "send" => string.IsNullOrWhiteSpace(request.Error)
                ? $"{opening} {waker} could not send the wake signal."
                : $"{opening} {waker} could not send the wake signal: {request.Error.Trim()}",
            _ => $"{opening} {waker} sent the wake signal, but this PC did not wake in time.",
        };
    }

    /// <summary>
    /// The rest of the request, for someone who wants to confirm a wake actually happened.
    /// </summary>
    public static string Details(RemotePortalWakeRequest request, TimeZoneInfo localZone)
    {
        string When(DateTimeOffset? value)
        {
            if (!value.HasValue)
                return "not recorded";

            return TimeZoneInfo.ConvertTime(value.Value, localZone)
                .ToString("MMM d, h:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture);
        }

        // When is only declared above, so this check still runs before any line is built.
        ArgumentNullException.ThrowIfNull(request);

        // What the request named answers who asked and which server it was for; Discord
        // has neither, so it says so instead of implying the portal was involved.
        bool discord = FromDiscord(request);

        var lines = new List<string>
        {
            "Asked through: " + (discord ? "Discord (!wake)" : "the Remote Portal"),
            "Asked at: " + When(request.CreatedAt),
        };
        // Index 1 puts "Asked by" between the channel and the time.
        if (!discord && !string.IsNullOrWhiteSpace(request.By))
            lines.Insert(1, "Asked by: " + request.By.Trim());
        if (!string.IsNullOrWhiteSpace(request.ServerName))
            lines.Add("Server to start: " + request.ServerName.Trim());
        if (!string.IsNullOrWhiteSpace(request.WakerName))
            lines.Add("Peldedex Waker PC: " + request.WakerName.Trim());

        // Whether the magic packet went out at all, so a wake that failed can be told
        // apart from one that was never sent.
        lines.Add("Wake signal: " + request.Sent switch
        {
            true when request.Packets > 0 => $"sent {request.Packets} times",
            true => "sent",
            false when string.IsNullOrWhiteSpace(request.Error) => "not sent",
            false => "not sent (" + request.Error.Trim() + ")",
            null => "Peldedex Waker did not answer",
        });

        // A successful request shows when the PC woke, and any other shows when it ended.
        lines.Add(Succeeded(request)
            ? "This PC was awake at: " + When(request.AwakeAt)
            : "Ended at: " + When(request.FinishedAt));

        return string.Join('\n', lines);
    }
}
