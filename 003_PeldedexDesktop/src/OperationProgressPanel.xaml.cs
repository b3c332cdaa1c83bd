using System.Windows; using System.Windows.Controls;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>An operation's progress, shown the moment it starts rather than after it finishes.</summary>
public partial class OperationProgressPanel : UserControl
{
    /// <summary>What the panel shows now: hidden, or one operation's progress.</summary>
    internal OperationProgressView View { get; private set; } = OperationProgressView.Hidden;

    public OperationProgressPanel()
    {
        InitializeComponent();
    }

    /// <summary>Shows one operation's progress.</summary>
    internal void Show(OperationProgressView view)
    {
        View = view;
        // A hidden view collapses the panel and stops here. The bar, text and steps keep their
        // last values until the next visible view.
        Visibility = view.IsVisible ? Visibility.Visible : Visibility.Collapsed;
        if (!view.IsVisible)
        {
            return;
        }

        Bar.IsIndeterminate = view.IsIndeterminate;
        Bar.Maximum = view.Maximum;
        Bar.Value = view.Value;
        StepText.Text = view.Text;
        StepCounter.Text = view.Counter;
        // An empty counter or step list collapses so it leaves no blank space.
        StepCounter.Visibility = view.Counter.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        StepList.ItemsSource = view.Steps;
        StepList.Visibility = view.Steps.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void Hide()
    {
        Show(OperationProgressView.Hidden);
    }

    /// <summary>Sends an operation while showing its progress, and hides it in all cases.</summary>
    internal async Task<TResult> RunRequestAsync<TPayload, TResult>(
        PeldedexServiceClient client, PipeOperation operation, TPayload payload)
    {
        // Shown before anything is sent, so the panel appears the moment the operation starts.
        Show(OperationProgressPresentationRules.Starting("Starting…"));
        try
        {
            return await OperationProgressWatcher.RunAsync(
                id => client.SendAsync<TPayload, TResult>(operation, payload, id),
                client.ReadOperationProgressAsync,
                progress => Show(OperationProgressPresentationRules.Next(View, progress)));
        }
        finally
        {
            // Hidden in finally, so a failed or thrown request also clears the panel.
            Hide();
        }
    }
}
