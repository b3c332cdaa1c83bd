/*
 * Builds small display records and helpers for the desktop server panel. It shows retired settings
 * with secrets masked, and it describes health signals that may link to managed ports. It also
 * finds server cards that show an error and builds a comparison key from them. Finally, it groups
 * server cards by game so that each card in a shared group gets tabs and a running count.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Presentation;

namespace Peldedex.Desktop;

internal sealed record RetiredSettingRow(string Label, string Value)
{
    /// <summary>
    /// A secret never shows its value, only "Set" or "Not set", while an empty non-secret value
    /// shows a dash.
    /// </summary>
    internal static RetiredSettingRow From(Peldedex.Core.Ipc.RetiredServerSetting setting) =>
        new(setting.Label, setting.IsSecret
            ? setting.IsSet ? "Set" : "Not set"
            : string.IsNullOrEmpty(setting.Value) ? "—" : setting.Value);
}

internal sealed record HealthSignalEntry(
    Guid ProfileId,
    string Name,
    string Symbol,
    string Detail,
    Brush Brush)
{
    public bool OpensManagedPorts => ServerHealthPresentationRules.OpensManagedPorts(Name);
    public string LinkName => DesktopLanguage.Translate("Open Managed Ports");
    public string LinkToolTip => DesktopLanguage.Translate("Open Managed Ports")
        + Environment.NewLine + Environment.NewLine + Detail;
}

internal sealed record InstallationNetworkGraphBar(double Height);

internal static class ServerErrorAttention
{
    internal static IReadOnlyList<ServerCardViewModel> Find(IEnumerable<ServerCardViewModel> cards) =>
        cards.Where(card => card.ServerErrorVisibility == Visibility.Visible).ToArray();

    /// <summary>
    /// Each erroring card contributes its id, name and message, so the key changes whenever the set
    /// or text of errors changes, and it is empty when no card has an error.
    /// </summary>
    internal static string Key(IEnumerable<ServerCardViewModel> cards) =>
        string.Join("\n", Find(cards).Select(card =>
            $"{card.ProfileId:N}\t{card.DisplayName}\t{card.ServerErrorMessage}"));
}

internal sealed record ServerGameTab(ServerCardViewModel Server, string Label, bool IsSelected)
{
    public Guid ProfileId => Server.ProfileId;
}

internal static class ServerGameTabs
{
    /// <summary>
    /// A blank group key falls back to the card's own id, so an ungrouped card is alone in its
    /// group, and trimming and lowercasing make "Ark " and "ark" match.
    /// </summary>
    internal static string GameKeyOf(ServerCardViewModel card) =>
        string.IsNullOrWhiteSpace(card.TileGroupKey)
            ? card.ProfileId.ToString("N")
            : card.TileGroupKey.Trim().ToLowerInvariant();

    internal static void Apply(IReadOnlyList<ServerCardViewModel> cards)
    {
        foreach (var group in cards.GroupBy(GameKeyOf, StringComparer.Ordinal))
        {
            var members = group.ToArray();
            // GroupBy yields no empty groups, so members[0] exists, and a lone card has its tabs
            // cleared.
            if (members.Length < 2) { members[0].SetGameTabs(Array.Empty<ServerGameTab>(), null, string.Empty); continue; }
            // This is null when no member has a non-blank game name.
            var name = members.Select(card => card.GameName).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));
            var count = members.Count(card => card.State == Peldedex.Core.Runtime.ServerState.Running);
            // For example, three cards with two Running give "2 of 3 running".
            var summary = $"{count} of {members.Length} running";
            foreach (var card in members)
            {
                // Every card gets its own array covering all members in group order, with only its
                // own tab selected.
                var tabs = members.Select(other => new ServerGameTab(
                    other,
                    Peldedex.Core.Configuration.ServerLabels.LabelOf(other.DisplayName, other.GameName),
                    other.ProfileId == card.ProfileId)).ToArray();
                card.SetGameTabs(tabs, name, summary);
            }
        }
    }
}
