/*
 * Code-behind for a diagnostics card that forwards button clicks to a DiagnosticsViewModel and
 * pushes its progress values into two progress controls. Attach must run before any click, because
 * ViewModel is null until then.
 */
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Paths;
using System;
using Microsoft.Win32;
using System.ComponentModel;

namespace Peldedex.Desktop;

public partial class DiagnosticsCard : UserControl
{
    internal DiagnosticsViewModel ViewModel { get; private set; } = null!;
    public DiagnosticsCard()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Each call builds a new view model for the shell and makes it the card's DataContext.
    /// </summary>
    internal void Attach(IDesktopShell shell)
    {
        ViewModel = new(shell);
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        DataContext = ViewModel;
    }
    private void ViewModel_PropertyChanged(object? sender,
        PropertyChangedEventArgs e)
    {
        // The two progress displays are updated by property name through Show rather than by
        // binding.
        if (e.PropertyName == nameof(ViewModel.Progress))
            DiagnosticProgress.Show(ViewModel.Progress);
        if (e.PropertyName == nameof(ViewModel.SendLogProgress))
            SendLogProgress.Show(ViewModel.SendLogProgress);
    }

    private async void FullDebugLogsToggle_Click(object sender,
        RoutedEventArgs e) => await ViewModel.ApplyFullDebugLogsAsync();
    private async void SendLogButton_Click(object sender, RoutedEventArgs e) =>
        await ViewModel.SendLogAsync();

    private async void DownloadLogsButton_Click(object sender,
        RoutedEventArgs e)
    {
        // Passes in the save-path prompt. The callback receives a suggested file name and returns
        // the chosen path, or null when the dialog is cancelled.
        await ViewModel.DownloadAsync(fileName =>
        {
            var dialog = new SaveFileDialog
            {
                Title = "Download Peldedex logs",
                FileName = fileName,
                DefaultExt = ".zip",
                Filter = "ZIP diagnostic bundle (*.zip)|*.zip",
                AddExtension = true,
                OverwritePrompt = true
            };
            return dialog.ShowDialog(Window.GetWindow(this)) == true
                ? dialog.FileName : null;
        });
    }
}
