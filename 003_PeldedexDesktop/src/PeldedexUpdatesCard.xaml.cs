/*
 * Hosts the update controls, which do nothing until Attach builds their view model. Attach also
 * sets the view model as DataContext and hides the check and rollback buttons for Steam-managed
 * installs. Status colour changes are applied by looking up the StatusBrushKey resource whenever
 * that property changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Peldedex.Desktop;

public partial class PeldedexUpdatesCard : UserControl
{
    internal PeldedexUpdatesViewModel? ViewModel { get; private set; }

    public PeldedexUpdatesCard()
    {
        InitializeComponent();
    }

    internal void Attach(
        IDesktopShell shell,
        IPeldedexUpdateHandoff handoff,
        bool steamManaged)
    {
        ViewModel = new PeldedexUpdatesViewModel(
            shell,
            handoff,
            steamManaged);
        ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        DataContext = ViewModel;
        if (steamManaged)
        {
            CheckForPeldedexUpdateButton.Visibility =
                Visibility.Collapsed;
            RollbackPeldedexUpdateButton.Visibility =
                Visibility.Collapsed;
        }
    }

    private void ViewModel_PropertyChanged(
        object? sender,
        System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PeldedexUpdatesViewModel.StatusBrushKey))
        {
            PeldedexUpdateStatusText.Foreground =
                (Brush)FindResource(ViewModel!.StatusBrushKey);
        }
    }

    private async void CheckForPeldedexUpdateButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // ViewModel is assumed to be set, which means Attach must run before the button can be
        // clicked.
        await ViewModel!.CheckOrInstallAsync();
    }

    private async void RollbackPeldedexUpdateButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        await ViewModel!.RollbackAsync();
    }
}
