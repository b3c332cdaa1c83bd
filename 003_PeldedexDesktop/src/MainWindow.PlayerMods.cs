/*
 * Turns one server's player-mod item and a busy flag into the set of enabled or visible actions.
 */
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Ipc;
using Wpf = System.Windows.Controls;

namespace Peldedex.Desktop;

internal sealed record PlayerModsActions(
    bool SaveClientPack,
    bool OpenCollection,
    bool CopyForPlayers,
    bool ShareToggle,
    bool ShareToggleEnabled,
    bool ShareLinkVisible)
{
    /// <summary>
    /// While not busy, sharing that is already on can always be switched off, but turning it on
    /// needs a null UnavailableReason. For example, disabled with a reason gives false. The link
    /// shows only when sharing is on and has a URL.
    /// </summary>
    public static PlayerModsActions For(ServerPlayerModsItem players, bool busy) => new(
        players.CanSaveClientPack && !busy,
        players.CollectionUrl is not null,
        true,
        true,
        !busy && (players.Share.Enabled || players.Share.UnavailableReason is null),
        players.Share?.Enabled == true && players.Share.Url is not null);
}
