/*
 * Starts the standalone Move Worlds app by building a MoveWorldsWindow with a null host, setting
 * its title and pack-resource icon, then showing it.
 */
using System;
using System.Windows;
using Peldedex.Desktop;

namespace Peldedex.MoveWorlds;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // The icon's pack URI points into this assembly's Assets folder, so the .ico has to be
        // compiled into it as a resource.
        MainWindow = new MoveWorldsWindow(host: null)
        {
            Title = "Peldedex Move Worlds",
            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(
                "pack://application:,,,/Peldedex.MoveWorlds;component/Assets/PeldedexMoveWorlds.ico"))
        };
        MainWindow.Show();
    }
}
