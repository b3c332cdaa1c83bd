/*
 * Defines the callbacks the Operations Center shell needs from its host. These cover buttons for
 * activity, updates, prerequisites and servers, tracking of the Steam console's lifecycle and
 * scroll position, and async work for batch updates, portal install and alert dismissal. Most
 * members take a sender and event-args pair, matching WPF handler delegates, so they can be
 * attached directly as event handlers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

/// <summary>Host services required by the Operations Center shell.</summary>
internal interface IOperationsCenterHost
{
    void StopActivity(object sender, RoutedEventArgs e);
    void RunMissedSchedule(object sender, RoutedEventArgs e);
    void UpdateGame(object sender, RoutedEventArgs e);
    void UpdateAdapterPackage(object sender, RoutedEventArgs e);
    void DownloadPrerequisite(object sender, RoutedEventArgs e);
    void ManageServer(object sender, RoutedEventArgs e);
    /// <summary>
    /// Unlike its neighbours it takes no sender or event args, so it is called directly rather than
    /// attached to an event.
    /// </summary>
    void HistoryPageFailed();
    void SteamConsoleLoaded(object sender, RoutedEventArgs e);
    void SteamConsoleScrolled(object sender, ScrollChangedEventArgs e);
    void SteamConsoleUnloaded(object sender, RoutedEventArgs e);
    void SteamConsoleVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e);
    void SteamConsoleDataContextChanged(object sender, DependencyPropertyChangedEventArgs e);
    /// <summary>
    /// Takes package and server cards in separate lists, alongside the portal notice.
    /// </summary>
    Task UpdateAllAsync(
        PortalOperationsUpdateNotice portal,
        IReadOnlyList<ServerCardViewModel> packages,
        IReadOnlyList<ServerCardViewModel> servers);
    Task InstallPortalUpdateAsync();
    Task DismissAlertsAsync(IEnumerable<string> keys);
}
