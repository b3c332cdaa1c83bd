using System.Windows;

namespace Peldedex.Desktop;

public partial class PeldedexWindowTemplate : ResourceDictionary
{
    /// <summary>
    /// Loads the XAML dictionary that holds PeldedexWindowControlTemplate.
    /// </summary>
    public PeldedexWindowTemplate()
    {
        InitializeComponent();
    }

    // The caption buttons act on the window whose template holds them, as PeldedexTitleBar does.
    private void PeldedexMinimizeButton_Click(object sender, RoutedEventArgs e) =>
        SystemCommands.MinimizeWindow(Window.GetWindow((DependencyObject)sender));

    private void PeldedexMaximizeButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow((DependencyObject)sender);
        if (window.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(window);
        else SystemCommands.MaximizeWindow(window);
    }

    private void PeldedexCloseButton_Click(object sender, RoutedEventArgs e) =>
        SystemCommands.CloseWindow(Window.GetWindow((DependencyObject)sender));
}
