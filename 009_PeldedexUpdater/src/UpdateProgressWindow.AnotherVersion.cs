/*
 * Builds, in code, the WPF window that shows apply or rollback progress. It holds a heading, a
 * version line, a 0–100 progress bar, a stage line and a wrapped detail line, plus three buttons
 * hidden until a failure. Report and Complete marshal onto the window's dispatcher, so the update
 * code can call them from any thread, and queued updates run in the order they were posted. The
 * _completed flag links Complete to OnClosing: the window refuses to close until an outcome is
 * shown. On success it closes itself after two seconds; on failure it offers to open the updater
 * log, start the Desktop app from the portable root, or close.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldedex.Updater;

internal sealed class UpdateProgressWindow : Window
{
    private readonly TextBlock _version;
    private readonly TextBlock _stage;
    private readonly TextBlock _detail;
    private readonly ProgressBar _progress;
    private readonly Button _openLog;
    private readonly Button _startPeldedex;
    private readonly Button _close;
    /// <summary>
    /// Root of the portable install; the log and Desktop executable paths are resolved beneath it.
    /// </summary>
    private readonly string _portableRoot;
    /// <summary>
    /// Set only on the UI thread inside Complete; until then OnClosing cancels every close attempt.
    /// </summary>
    private bool _completed;

    internal UpdateProgressWindow(string portableRoot, bool rollback)
    {
        _portableRoot = portableRoot;
        Title = rollback ? "Restoring Peldedex" : "Updating Peldedex";
        Width = 590;
        MinWidth = 480;
        // Width is fixed and height follows the content, so long wrapped details grow the window
        // downward.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        Background = Brush("#081221");
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        ShowInTaskbar = true;

        var panel = new StackPanel { Margin = new Thickness(28) };
        panel.Children.Add(new TextBlock
        {
            Text = Title,
            FontSize = 25,
            FontWeight = FontWeights.Bold
        });
        _version = new TextBlock
        {
            Margin = new Thickness(0, 7, 0, 22),
            Foreground = Brush("#B9C8E4"),
            FontSize = 16,
            Text = rollback
                ? "Preparing the retained Peldedex version…"
                : "Preparing the signed Peldedex update…"
        };
        panel.Children.Add(_version);
        // Starts at 3 rather than 0, so a sliver of the bar is filled before the first report
        // arrives.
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
        _stage = new TextBlock
        {
            Margin = new Thickness(0, 18, 0, 5),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Text = "Preparing…"
        };
        panel.Children.Add(_stage);
        _detail = new TextBlock
        {
            Foreground = Brush("#B9C8E4"),
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            Text = "Peldedex will close its Desktop, Web, and Service companions before replacing application files."
        };
        panel.Children.Add(_detail);

        var buttons = new StackPanel
        {
            Margin = new Thickness(0, 26, 0, 0),
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        _openLog = CreateButton("Open updater log", OpenLog_Click);
        _startPeldedex = CreateButton("Start Peldedex", StartPeldedex_Click);
        // This button is shown only after Complete has set _completed, so this Close is not
        // cancelled.
        _close = CreateButton("Close", (_, _) => Close());
        _openLog.Visibility = Visibility.Collapsed;
        _startPeldedex.Visibility = Visibility.Collapsed;
        _close.Visibility = Visibility.Collapsed;
        buttons.Children.Add(_openLog);
        buttons.Children.Add(_startPeldedex);
        buttons.Children.Add(_close);
        panel.Children.Add(buttons);
        Content = panel;
    }

    internal void Report(PeldedexUpdaterProgress progress)
    {
        // BeginInvoke queues the update without waiting, so a caller on a worker thread is not
        // blocked by rendering.
        Dispatcher.BeginInvoke(() =>
        {
            // A Percent outside 0–100 is coerced by the ProgressBar to its Minimum or Maximum.
            _progress.Value = progress.Percent;
            _stage.Text = progress.Stage;
            _detail.Text = progress.Detail;
            // A detail starting with "Updating Peldedex " also replaces the version line, so the
            // heading shows the target version once known.
            if (progress.Detail.StartsWith("Updating Peldedex ", StringComparison.Ordinal))
            {
                _version.Text = progress.Detail;
            }
        });
    }

    internal void Complete(PeldedexUpdateApplyResult result)
    {
        Dispatcher.BeginInvoke(async () =>
        {
            _completed = true;
            // A failure keeps the last reported percent, so the bar shows how far the operation
            // got.
            _progress.Value = result.Succeeded ? 100 : _progress.Value;
            _progress.Foreground = result.Succeeded ? Brush("#5DE092") : Brush("#EC6671");
            _stage.Text = result.Succeeded ? "Peldedex started" : "Update could not complete";
            _detail.Text = result.Summary;
            if (result.Succeeded)
            {
                // ConfigureAwait(true) keeps the continuation on the UI thread, where Close must
                // run.
                await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
                Close();
                return;
            }

            // The buttons appear only on failure; the success path returns before reaching here.
            _openLog.Visibility = Visibility.Visible;
            _startPeldedex.Visibility = Visibility.Visible;
            _close.Visibility = Visibility.Visible;
        });
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_completed)
        {
            // Blocks any close request while work runs, since closing the main window would end
            // Application.Run and the process.
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    private static Button CreateButton(string text, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = text,
            Padding = new Thickness(16, 8, 16, 8),
            Margin = new Thickness(8, 0, 0, 0),
            Background = Brush("#324461"),
            Foreground = Brushes.White,
            BorderBrush = Brush("#91BDF2")
        };
        button.Click += click;
        return button;
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        var log = Path.Combine(_portableRoot, "Logs", "Peldedex.Updater.log");
        if (File.Exists(log))
        {
            // UseShellExecute opens the log with the program the shell associates with its
            // extension; a missing file does nothing.
            Process.Start(new ProcessStartInfo { FileName = log, UseShellExecute = true });
        }
    }

    private void StartPeldedex_Click(object sender, RoutedEventArgs e)
    {
        var desktop = Path.Combine(_portableRoot, "App", "Desktop", "Peldedex.Desktop.exe");
        if (File.Exists(desktop))
        {
            // Starts the Desktop executable in its own folder rather than in the updater's working
            // directory.
            Process.Start(new ProcessStartInfo
            {
                FileName = desktop,
                WorkingDirectory = Path.GetDirectoryName(desktop)!,
                UseShellExecute = true
            });
        }
    }

    private static SolidColorBrush Brush(string hex)
        => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
