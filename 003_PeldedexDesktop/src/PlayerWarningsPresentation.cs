using System;
using System.Collections.Generic;
using System.Linq;
using Peldedex.Core.Notifications;

namespace Peldedex.Desktop;

/// <summary>The in-game warnings card's wording and small decisions, kept
/// static and free of any window.</summary>
internal static class PlayerWarningsPresentation
{
    /// <summary>The switch is offered only when at least one server can be warned.</summary>
    public static bool AnyCanWarn(PlayerWarningStatusResult status) => status.Servers.Any(server => server.CanWarn);

    /// <summary>Only warnable servers belong on this card.</summary>
    public static IReadOnlyList<PlayerWarningServer> ListedServers(PlayerWarningStatusResult status) => status.Servers.Where(server => server.CanWarn).ToArray();

    /// <summary>When the display name is the game this launcher already names,
    /// repeating it would only be noise; otherwise the game joins in brackets.</summary>
    public static string ServerLabel(PlayerWarningServer server) => string.Equals(server.DisplayName, server.GameName, StringComparison.Ordinal) ? server.DisplayName : $"{server.DisplayName} ({server.GameName})";

    /// <summary>The label of a lead-time choice.</summary>
    public static string LeadChoice(int minutes) => minutes == 1 ? "1 minute before" : $"{minutes} minutes before";

    /// <summary>The honest summary of the chosen lead's warning order: the
    /// in-between warnings and the final one, plainly.</summary>
    public static string TimesLine(int leadMinutes)
    {
        // Formats the list with all but the last milestone joined by commas and the last after
        // "and". For milestones 10, 5, 1 this reads "10, 5 and 1 minutes before the stop".
        var milestones = PlayerWarningPlan.Milestones(leadMinutes);
        return milestones.Count switch
        {
            1 when milestones[0] == 1 => "Players are warned 1 minute before the stop.",
            1 => $"Players are warned {milestones[0]} minutes before the stop.",
            _ => $"Players are warned {string.Join(", ", milestones.Take(milestones.Count - 1))} and {milestones[^1]} minutes before the stop.",
        };
    }

    /// <summary>
    /// Both sentences say the change was saved automatically, because there is no separate save
    /// button.
    /// </summary>
    public static string SavedMessage(bool enabled) => enabled ? "In-game warnings are on. Saved automatically." : "In-game warnings are off. Saved automatically.";
}
