using System.Windows;
using System.Windows.Input;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// Asks the usage statistics question in its own window. The window closes with a true result once an
/// answer has been saved by the Service.
/// </summary>
public partial class UsageStatisticsAskWindow : Window
{
    /// <summary>Starts a new instance of the UsageStatisticsAskWindow class.</summary>
    /// <param name="client">The service client.</param>
    /// <param name="status">The status parameter.</param>
    internal UsageStatisticsAskWindow(PeldedexServiceClient client, UsageStatisticsResult status)
    {
        InitializeComponent();
        PeldedexWindowChrome.Apply(this);
        NativeDialogPlacement.Attach(this);
        // Setting DialogResult closes the window. Answered fires only after a save succeeds, so
        // the window never closes on a failed save.
        ChoicePanel.Answered += (_) => DialogResult = true;
        Loaded += async (_, _) =>
        {
            Keyboard.ClearFocus();
            // The status already read is passed in, so the panel does not ask the Service again.
            await ChoicePanel.LoadAsync(client, status).ConfigureAwait(true);
        };
    }
}
