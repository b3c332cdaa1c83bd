/*
 * Declares the actions a server tile template invokes on its host. These are the shared
 * GameServersViewModel, opening a server page by profile Guid, and routed-event handlers for the
 * ports badge, focus jump and pop-out, and the load, unload, scroll and data-context events of the
 * log and player-activity views.
 */
using System;
using System.Windows;

namespace Peldedex.Desktop;

/// <summary>
/// The per-server tile actions.
/// </summary>
internal interface IServerTemplateHost
{
    GameServersViewModel Servers { get; }

    void OpenServerPage(Guid profileId);

    void OpenManagedPortsBadge(object sender, RoutedEventArgs e);

    void FocusJump(object sender, RoutedEventArgs e);
    void FocusPopOut(object sender, RoutedEventArgs e);
    void FocusLogLoaded(object sender, RoutedEventArgs e);
    void FocusLogUnloaded(object sender, RoutedEventArgs e);
    void TileRecentLogScrolled(object sender, System.Windows.Controls.ScrollChangedEventArgs e);
    void FocusPlayerActivityLoaded(object sender, RoutedEventArgs e);
    void FocusPlayerActivityUnloaded(object sender, RoutedEventArgs e);
    void FocusPlayerActivityDataContextChanged(object sender, DependencyPropertyChangedEventArgs e);
}
