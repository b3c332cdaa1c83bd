/*
 * Lets an administrator send a typed message to the players of one server profile, chosen by the
 * ProfileId property. Loading the control or changing ProfileId asks the service for warning
 * status. The control then shows either the message panel or a sentence explaining why messaging
 * is not possible. A send runs through the service client behind a progress panel and reports its
 * outcome to the main window, while the _sending flag stops a second send from starting during the
 * first.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;

namespace Peldedex.Desktop;

public partial class PlayerMessageBox
{
    public static readonly DependencyProperty ProfileIdProperty =
        DependencyProperty.Register(nameof(ProfileId), typeof(Guid), typeof(PlayerMessageBox), new PropertyMetadata(Guid.Empty, (box, change) => ((PlayerMessageBox)box).RefreshAsync().ContinueWith(task => task.Exception, TaskScheduler.Default)));

    private bool _sending;
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();

    public PlayerMessageBox()
    {
        InitializeComponent();
    }

    public Guid ProfileId
    {
        get => (Guid)GetValue(ProfileIdProperty);
        set => SetValue(ProfileIdProperty, value);
    }

    private async void Box_Loaded(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        // Before loading, or while no profile is set, nothing is fetched; Box_Loaded refreshes
        // again once loading completes, so an earlier ProfileId change is still applied.
        if (!IsLoaded || ProfileId == Guid.Empty) return;
        try
        {
            var status = await _client.SendAsync<PlayerWarningStatusResult>(PipeOperation.GetPlayerWarningStatus);
            // A profile missing from the status list passes null, which hides both the message
            // panel and the explanation.
            Show(status.Servers.FirstOrDefault(server => server.ProfileId == ProfileId));
        }
        catch (Exception)
        {
            // A failure to reach the service is shown the same way as an unknown profile: nothing
            // at all.
            Show(null);
        }
    }

    private void Show(PlayerWarningServer? server)
    {
        MessagePanel.Visibility = server?.CanWarn == true ? Visibility.Visible : Visibility.Collapsed;
        var sentence = PlayerMessagePresentation.CannotMessageLine(server);
        CannotMessageText.Text = sentence ?? string.Empty;
        CannotMessageText.Visibility = sentence is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SendMessage_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async void MessageTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Return sends, and marking the event handled keeps the key from reaching the text
        // box.
        if (e.Key is not Key.Return) return;
        e.Handled = true;
        await SendAsync();
    }

    private async Task SendAsync()
    {
        // A click or Return while a send is still running is ignored.
        if (_sending) return;

        var text = MessageTextBox.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            Notify("Type a message with letters or numbers. Quotes, slashes and line breaks are removed before it is sent.", false);
            return;
        }

        _sending = true;
        SendMessageButton.IsEnabled = false;
        Notify("Sending your message to the players…", true);

        var progress = new OperationProgressPanel();
        progress.Show(OperationProgressPresentationRules.Starting("Starting…"));
        ProgressHost.Content = progress;
        try
        {
            // RunAsync is handed the send call, which takes an operation id, and the progress
            // reader; each update is folded into the panel's current view by Next.
            var result = await OperationProgressWatcher.RunAsync(
                operationId => _client.SendAsync<SendPlayerMessagePayload, PlayerMessageResult>(
                    PipeOperation.SendPlayerMessage, new SendPlayerMessagePayload(ProfileId, text), operationId),
                _client.ReadOperationProgressAsync, update => progress.Show(OperationProgressPresentationRules.Next(progress.View, update)));
            // The text is kept when the message was not sent, so it can be sent again without
            // retyping.
            if (result.Sent) MessageTextBox.Clear();
            Notify(result.Detail, result.Sent);
        }
        catch (Exception ex)
        {
            // Only an InvalidOperationException's message is shown as it is; any other error gets
            // general advice to check the service.
            Notify($"Your message was not sent: {(ex is InvalidOperationException operation ? operation.Message : "Check that Peldedex Service is running and try again.")}", false);
        }
        finally
        {
            // This cleanup runs after success and failure alike, so the button comes back and the
            // next send can start.
            ProgressHost.Content = null;
            _sending = false;
            SendMessageButton.IsEnabled = true;
        }
    }

    private void Notify(string message, bool succeeded)
    {
        // Prefers the window that hosts this control and falls back to the application's main
        // window; if neither is a MainWindow the message is dropped.
        if ((Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow) is { } window) window.ReportCardResult(message, succeeded);
    }
}
