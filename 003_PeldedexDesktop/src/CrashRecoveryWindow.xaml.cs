/*
 * Displays a recovery dialog for one crash diagnostic record, which may be absent. The constructor
 * chooses the wording for either a startup recovery or a live failure, and disables export when no
 * record exists. The download handler asks the user for a destination, then passes the record and
 * chosen path to PortableCrashDiagnostics.CreateDiagnosticBundle. It reports the result through
 * the status text and a themed brush. Closing runs the optional restart delegate before the window
 * shuts.
 */
using System.Windows;

namespace Peldedex.Desktop;

/// <summary>Shows a local diagnostic report without sending it anywhere.</summary>
public partial class CrashRecoveryWindow : Window
{
    private readonly PortableCrashDiagnostics _diagnostics;
    private readonly CrashDiagnosticRecord? _record;
    private readonly Func<bool>? _restart;

    internal CrashRecoveryWindow(PortableCrashDiagnostics diagnostics, CrashDiagnosticRecord? record, bool isStartupRecovery, Func<bool>? restart = null)
    {
        InitializeComponent();
        NativeWindowChrome.Attach(this);
        NativeDialogPlacement.Attach(this);
        _diagnostics = diagnostics;
        _record = record;
        _restart = restart;
        IntroText.Text = isStartupRecovery
            ? "Peldedex found a diagnostic from the previous Desktop launch. You can save a private ZIP for troubleshooting before continuing."
            : "Peldedex Desktop encountered an unexpected problem and stopped safely. You can save a private ZIP for troubleshooting before closing.";
        // Startup recovery always shows the continue label; otherwise the label depends on whether
        // a restart delegate was supplied, so passing null gives "Close Peldedex".
        CloseButton.Content = isStartupRecovery ? "Continue to Peldedex" : restart is null ? "Close Peldedex" : "Restart Peldedex";
        ReportPathText.Text = record is null ? "Peldedex could not write a report. Check that the portable Logs folder is writable." : record.ReportPath;
        // Without a record there is nothing to bundle, so the download button is disabled here and
        // the click handler also returns early.
        if (record is null)
        {
            DownloadLogButton.IsEnabled = false;
            ExportStatusText.Foreground = (System.Windows.Media.Brush)FindResource("BadBrush");
            ExportStatusText.Text = "No diagnostic file is available to export.";
        }
    }

    private void DownloadLogButton_Click(object sender, RoutedEventArgs e)
    {
        if (_record is null) return;
        // The suggested ZIP name embeds the record's UTC timestamp formatted as yyyyMMdd-HHmmss,
        // so exports from different reports get distinct default names.
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save Peldedex diagnostic bundle",
            FileName = $"Peldedex-diagnostics-{_record.RecordedAtUtc:yyyyMMdd-HHmmss}.zip",
            DefaultExt = ".zip",
            Filter = "ZIP diagnostic bundle (*.zip)|*.zip",
            AddExtension = true,
            OverwritePrompt = true,
            CheckPathExists = true,
        };
        // ShowDialog returns a nullable bool, so both false and null count as cancelled and no
        // bundle is attempted.
        if (dialog.ShowDialog(this) != true)
        {
            ExportStatusText.Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush");
            ExportStatusText.Text = "Download cancelled; no ZIP was created.";
            return;
        }

        // Any exception from bundle creation is caught and shown as a save failure, leaving the
        // window open so the user can pick another folder.
        try
        {
            _diagnostics.CreateDiagnosticBundle(_record, dialog.FileName);
            ExportStatusText.Foreground = (System.Windows.Media.Brush)FindResource("GoodBrush");
            ExportStatusText.Text = $"Diagnostic ZIP saved: {System.IO.Path.GetFileName(dialog.FileName)}";
        }
        catch
        {
            ExportStatusText.Foreground = (System.Windows.Media.Brush)FindResource("BadBrush");
            ExportStatusText.Text = "Windows could not save the diagnostic ZIP there. Choose Download Log and try another writable folder.";
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The bool returned by the restart delegate is not consulted; the window closes either
        // way.
        _restart?.Invoke();
        Close();
    }
}
