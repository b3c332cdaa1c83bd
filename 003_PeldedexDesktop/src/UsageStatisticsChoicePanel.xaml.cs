using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// The whole panel: two buttons, Share and Don't share, each with a mark showing the current answer, and a
/// button that shows what is sent. The answer may be changed at any time.
/// </summary>
public partial class UsageStatisticsChoicePanel : UserControl
{
    private PeldedexServiceClient? _client;
    private string? _previewJson;
    /// <summary>
    /// Blocks a second save while one is still waiting on the Service.
    /// </summary>
    private bool _saving;

    /// <summary>Starts a new instance of the UsageStatisticsChoicePanel class.</summary>
    public UsageStatisticsChoicePanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The current answer, or null when the customer has not chosen.
    /// </summary>
    internal bool? Share { get; private set; }

    /// <summary>
    /// Raised only for a change made after <see cref="LoadAsync"/> has shown the current answer, never for
    /// that first showing: a consumer reacting to a change must not react to the page merely being opened.
    /// </summary>
    internal event Action<bool>? Answered;

    /// <summary>
    /// Loads the current answer from the Service.
    /// </summary>
    /// <param name="client">The service client.</param>
    /// <param name="known">The current answer already read by another page, when there is one.</param>
    internal async Task LoadAsync(PeldedexServiceClient client, UsageStatisticsResult? known = null)
    {
        _client = client;
        try
        {
            // A known answer is shown as given, and no request is made.
            var result = known ?? await client
                .SendAsync<UsageStatisticsResult>(PipeOperation.GetUsageStatistics)
                .ConfigureAwait(true);
            // Show runs only after a successful read. Until then the buttons keep their disabled
            // state from the XAML.
            Show(result);
        }
        catch (Exception exception) when (UsageStatisticsPresentation.IsRequestFailure(exception))
        {
            // The Service could not be reached: the buttons stay disabled rather than appearing ready and
            // failing later.
        }
    }

    /// <summary>
    /// Shows the chosen mark for the answer and enables the buttons.
    /// </summary>
    /// <param name="result">The result.</param>
    private void Show(UsageStatisticsResult result)
    {
        Share = result.Share;
        _previewJson = result.PreviewJson;
        // A null answer (nothing chosen yet) shows neither mark.
        ShareChosenMark.Visibility = result.Share == true ? Visibility.Visible : Visibility.Hidden;
        DontShareChosenMark.Visibility = result.Share == false ? Visibility.Visible : Visibility.Hidden;
        ShareButton.IsEnabled = true;
        DontShareButton.IsEnabled = true;
        SeeWhatIsSentButton.IsEnabled = true;
    }

    /// <summary>
    /// Share pressed.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private async void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        await AnswerAsync(true).ConfigureAwait(true);
    }

    /// <summary>
    /// Don't share pressed.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private async void DontShareButton_Click(object sender, RoutedEventArgs e)
    {
        await AnswerAsync(false).ConfigureAwait(true);
    }

    /// <summary>
    /// Saves the answer. On success <see cref="Answered"/> is raised; a failure to save is shown on the panel
    /// and the buttons are enabled again.
    /// </summary>
    /// <param name="share">The share parameter.</param>
    private async Task AnswerAsync(bool share)
    {
        // A null client means LoadAsync has not run, so there is nowhere to save to.
        if (_saving || _client == null)
        {
            return;
        }

        _saving = true;
        // Only the two answer buttons are disabled, so the disclosure stays available during the
        // save.
        ShareButton.IsEnabled = false;
        DontShareButton.IsEnabled = false;
        try
        {
            var saved = await _client
                .SendAsync<SetUsageStatisticsPayload, UsageStatisticsResult>(
                    PipeOperation.SetUsageStatistics,
                    new SetUsageStatisticsPayload(share))
                .ConfigureAwait(true);
            // The marks and preview come from the Service's reply, not from the button that was
            // pressed.
            Show(saved);
            ErrorText.Visibility = Visibility.Collapsed;
            // Raised after Show, so Share already holds the saved answer when handlers run.
            Answered?.Invoke(share);
        }
        catch (Exception exception) when (UsageStatisticsPresentation.IsRequestFailure(exception))
        {
            ErrorText.Text = UsageStatisticsPresentation.NotSavedReason(exception);
            ErrorText.Visibility = Visibility.Visible;
            // Show was not called, so the previous mark stays while the buttons come back.
            ShareButton.IsEnabled = true;
            DontShareButton.IsEnabled = true;
        }
        finally
        {
            // Reset on every path, including exceptions the filter lets through.
            _saving = false;
        }
    }

    /// <summary>
    /// See what is sent pressed.
    /// </summary>
    /// <param name="sender">The event source.</param>
    /// <param name="e">The event data.</param>
    private void SeeWhatIsSentButton_Click(object sender, RoutedEventArgs e)
    {
        // Null until a load or save has succeeded.
        var preview = _previewJson;
        if (preview != null)
        {
            UsageStatisticsPresentation.ShowWhatIsSent(Window.GetWindow(this), preview);
        }
    }
}
