/*
 * Runs the service's deletion of one server's offsite copies inside a modal progress window and
 * turns the outcome into shell feedback. Delete opens the window, which starts the pipe request
 * once it has loaded. The window then records either the Result or the exception's message in
 * Problem, and closes itself. Delete reads those two properties afterwards: a result is worded by
 * RemovalRules, and anything else becomes an error.
 */
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>
/// Deletes one removed server's offsite copies through the service, showing its progress while
/// it runs.
/// </summary>
internal static class OffsiteCopiesRemoval
{
    internal static void Delete(
        IDesktopShell shell, PeldedexServiceClient client, Guid profileId, string displayName)
    {
        shell.Feedback("Deleting " + displayName + "'s offsite backups…", FeedbackKind.Info);
        DeleteOffsiteCopiesWindow window = new(client, profileId, displayName);
        shell.ShowDialog(window);
        if (window.Result is { } deleted)
        {
            (string text, FeedbackKind kind) = RemovalRules.DeletedCopiesFeedback(deleted);
            shell.Feedback(text, kind);
        }
        else
        {
            // Problem is null when no exception was caught but no result arrived either, so a
            // general sentence takes its place.
            shell.Feedback(displayName + "'s offsite backups were not deleted: " +
                (window.Problem ?? "the request did not finish."), FeedbackKind.Error);
        }
    }

    /// <summary>
    /// Deletes one removed server's copies from every enabled offsite target and reports what
    /// happened, with the server's name.
    /// </summary>
    private sealed class DeleteOffsiteCopiesWindow : Window
    {
        private readonly OperationProgressPanel _progress =
            new() { Margin = new Thickness(0, 12, 0, 0) };
        /// <summary>
        /// Starts true so the window refuses to close even before the request has begun.
        /// </summary>
        private bool _running = true;

        public DeleteOffsiteCopiesWindow(PeldedexServiceClient client, Guid profileId, string displayName)
        {
            Title = "Delete offsite backups — Peldedex";
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "BackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextBrush");
            PeldedexWindowChrome.Apply(this);

            TextBlock title = new()
            {
                Text = "Deleting " + displayName + "'s offsite backups",
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap,
            };
            Content = new StackPanel { Margin = new Thickness(22), Children = { title, _progress } };
            // Cancels every attempt to close the window while the request runs, so it can't be
            // dismissed partway through the deletion.
            Closing += (_, e) => e.Cancel = _running;

            Loaded += async (_, _) =>
            {
                try
                {
                    Result = await _progress.RunRequestAsync<DeleteOffsiteServerCopiesPayload, DeleteOffsiteServerCopiesResult>(
                        client, PipeOperation.DeleteOffsiteServerCopies,
                        new DeleteOffsiteServerCopiesPayload(profileId, "DELETE"));
                }
                catch (Exception error)
                {
                    Problem = error.Message;
                }
                finally
                {
                    // Cleared before Close; otherwise the Closing handler would cancel this close
                    // and the window would stay open.
                    _running = false;
                    Close();
                }
            };
        }

        public DeleteOffsiteServerCopiesResult? Result { get; private set; }

        public string? Problem { get; private set; }
    }
}
