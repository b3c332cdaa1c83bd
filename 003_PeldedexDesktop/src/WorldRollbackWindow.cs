/*
 * Builds the server's rollback dialog in code. It is 640 wide, at least 480 wide, and centred on
 * its owner, with colours taken from the theme's brush resources. The dialog holds a scrolling
 * WorldRollbackPanel that is given the server's profile id and name.
 */
using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

/// <summary>
/// A server's own dialog for World Rollback, hosting a <see cref="WorldRollbackPanel"/> for that server.
/// </summary>
internal sealed class WorldRollbackWindow : Window
{
    public WorldRollbackWindow(Guid profileId, string serverName)
    {
        Title = $"{serverName} world rollback — Peldedex";
        Width = 640;
        MinWidth = 480;
        // The height follows the content up to 760, and beyond that the ScrollViewer scrolls the
        // panel.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        PeldedexWindowChrome.Apply(this);
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new WorldRollbackPanel
            {
                ProfileId = profileId,
                ServerName = serverName,
                Margin = new Thickness(24, 20, 24, 12),
            },
        };
    }
}
