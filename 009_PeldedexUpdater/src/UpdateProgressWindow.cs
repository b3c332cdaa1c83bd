/*
 * Shows the progress of applying or restoring an update in a fixed-size window built entirely in
 * code. Report and Complete can be called from any thread: both queue their changes onto the
 * window's dispatcher with BeginInvoke. Closing is refused until Complete has run. On success the
 * window closes itself after two seconds. On failure it stays open and shows buttons to open the
 * updater log, start the Desktop app from the portable root, or close.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldedex.Updater;

/// <summary>
/// Progress window for applying or restoring an update. Its controls are only changed on the WPF
/// dispatcher.
/// </summary>
internal sealed class UpdateProgressWindow : Window
{
    private readonly TextBlock _version;
    private readonly System.Windows.Controls.TextBlock _stage;
    private readonly System.Windows.Controls.TextBlock _detail;
    private readonly System.Windows.Controls.ProgressBar _progress;
    private readonly Button _openLog;
    private readonly Button _startPeldedex;
    private readonly Button _close;
    private readonly Button _titleBarClose;
    private readonly string _portableRoot;
    /// <summary>
    /// Set only by Complete. OnClosing cancels every close attempt until then, including the
    /// title-bar button and Alt+F4.
    /// </summary>
    private bool _completed;

    internal UpdateProgressWindow(string portableRoot, bool rollback)
    {
        _portableRoot = portableRoot;
        Title = rollback ? "Restoring Peldedex" : "Updating Peldedex";
        Width = 590;
        MinWidth = 480;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = Brush("#081221");
        Foreground = Brushes.White;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        ShowInTaskbar = true;

        var panel = new StackPanel { Margin = new Thickness(28) };
        // The window title is reused as the on-screen heading, so it also reflects whether this is
        // a rollback.
        panel.Children.Add(new TextBlock { Text = Title, FontSize = 25, FontWeight = FontWeights.Bold });
        _version = new TextBlock
        {
            Margin = new Thickness(0, 7, 0, 22),
            Foreground = Brush("#B9C8E4"),
            FontSize = 16,
            Text = rollback ? "Preparing the retained Peldedex version…" : "Preparing the signed Peldedex update…"
        };
        panel.Children.Add(_version);
        _progress = new ProgressBar
        {
            Height = 16,
            Minimum = 0,
            Maximum = 100,
            Value = 3,
            Foreground = Brush("#65A8FF"),
            Background = Brush("#172842")
        };
        panel.Children.Add(_progress);
        _stage = new TextBlock { Margin = new Thickness(0, 18, 0, 5), FontSize = 18, FontWeight = FontWeights.SemiBold, Text = "Preparing…" };
        panel.Children.Add(_stage);
        _detail = new TextBlock
        {
            Foreground = Brush("#B9C8E4"),
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Text = "Peldedex will close its Desktop, Web, and Service companions before replacing application files."
        };
        panel.Children.Add(_detail);

        var actions = new StackPanel { Margin = new Thickness(0, 26, 0, 0), Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        _openLog = CreateButton("Open updater log", OpenLog_Click);
        _startPeldedex = CreateButton("Start Peldedex", StartPeldedex_Click);
        _close = CreateButton("Close", delegate { Close(); });
        _openLog.Visibility = Visibility.Collapsed;
        _startPeldedex.Visibility = Visibility.Collapsed;
        _close.Visibility = Visibility.Collapsed;
        actions.Children.Add(_openLog);
        actions.Children.Add(_startPeldedex);
        actions.Children.Add(_close);
        panel.Children.Add(actions);

        // The returned close button is kept so Complete can make it visible after a failure.
        _titleBarClose = UpdaterTitleBar.Apply(this, panel);
    }

    internal void Report(PeldedexUpdaterProgress progress) => Dispatcher.BeginInvoke(() =>
    {
        _progress.Value = progress.Percent;
        _stage.Text = progress.Stage;
        _detail.Text = progress.Detail;
        // The version line changes only for details that begin with "Updating Peldedex ". Other
        // details leave the preparing text in place.
        if (progress.Detail.StartsWith("Updating Peldedex ", StringComparison.Ordinal)) _version.Text = progress.Detail;
    });

    /// <summary>
    /// The async lambda awaits the delay without blocking the dispatcher, so the window keeps
    /// redrawing during the two seconds.
    /// </summary>
    internal void Complete(PeldedexUpdateApplyResult result) => Dispatcher.BeginInvoke(async () =>
    {
        // This is set before Close is called below; otherwise OnClosing would cancel the window's
        // own close.
        _completed = true;
        // A failure keeps the bar where it stopped and only turns it red, showing how far the
        // update got.
        _progress.Value = result.Succeeded ? 100 : _progress.Value;
        _progress.Foreground = Brush(result.Succeeded ? "#5DE092" : "#EC6671");
        _stage.Text = result.Succeeded ? "Peldedex started" : "Update could not complete";
        _detail.Text = result.Summary;
        if (result.Succeeded)
        {
            await System.Threading.Tasks.Task.Delay(TimeSpan.FromSeconds(2));
            Close();
            return;
        }
        _openLog.Visibility = Visibility.Visible;
        _startPeldedex.Visibility = Visibility.Visible;
        _close.Visibility = Visibility.Visible;
        _titleBarClose.Visibility = Visibility.Visible;
    });

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_completed) e.Cancel = true;
        base.OnClosing(e);
    }

    private static Button CreateButton(string text, RoutedEventHandler click)
    {
        var button = new Button { Content = text, Padding = new Thickness(16, 8, 16, 8), Margin = new Thickness(8, 0, 0, 0), Background = Brush("#324461"), Foreground = Brushes.White, BorderBrush = Brush("#91BDF2") };
        button.Click += click;
        return button;
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // Shell execution opens the log with whatever application is associated with .log files.
        // Nothing happens if the log does not exist.
        var log = Path.Combine(_portableRoot, "Logs", "Peldedex.Updater.log");
        if (File.Exists(log)) Process.Start(new ProcessStartInfo { FileName = log, UseShellExecute = true });
    }

    private void StartPeldedex_Click(object sender, RoutedEventArgs e)
    {
        var desktop = Path.Combine(_portableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
        // The working directory is set to the executable's folder, so the app starts the same way
        // as when launched from its own directory.
        if (File.Exists(desktop)) Process.Start(new ProcessStartInfo { FileName = desktop, WorkingDirectory = Path.GetDirectoryName(desktop), UseShellExecute = true });
    }

    /// <summary>
    /// Parses a "#RRGGBB" string into a brush. The null-forgiving cast assumes every caller passes
    /// a valid colour string.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) => (System.Windows.Media.SolidColorBrush)new System.Windows.Media.BrushConverter().ConvertFromString(hex)!;
}
