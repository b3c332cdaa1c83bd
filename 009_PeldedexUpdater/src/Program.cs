/*
 * Runs the updater executable. It parses the arguments, then does one of three things: answers a
 * status probe at once, checks a request without showing any window, or applies or rolls back an
 * update behind a progress window. Every path ends in an UpdaterExitCode cast to int, so the
 * caller reads the outcome from the process exit code. Apply and rollback start only after the
 * window has rendered, send their progress into it, and return once the window closes.
 */
using System.IO;
using System.Windows;

namespace Peldedex.Updater;

internal static class Program
{
    /// <summary>
    /// WPF requires the thread that creates windows to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        var commandLine = UpdaterCommandLine.Parse(args);
        if (!commandLine.IsValid)
        {
            return (int)UpdaterExitCode.InvalidCommandLine;
        }

        // Status does no work; returning exit code 0 only confirms that the updater can start.
        if (commandLine.Mode == UpdaterMode.Status)
        {
            return (int)UpdaterExitCode.ApplySucceeded;
        }

        if (commandLine.Mode == UpdaterMode.InspectRequest)
        {
            // Inspection has no UI, so the async call is blocked on directly instead of running
            // under a WPF dispatcher.
            return RunInspectionAsync(commandLine).GetAwaiter().GetResult();
        }

        return RunVisibleOperation(commandLine);
    }

    private static int RunVisibleOperation(UpdaterCommandLine commandLine)
    {
        // Goes two folders above the executable's folder, e.g. base C:\P\App\Updater\ gives C:\P;
        // the window resolves the log and Desktop paths beneath it.
        var portableRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", ".."));
        // Run returns when the main window closes, and the window allows that only after Complete.
        var app = new Application
        {
            ShutdownMode = ShutdownMode.OnMainWindowClose
        };
        var window = new UpdateProgressWindow(portableRoot, commandLine.Mode == UpdaterMode.Rollback);
        PeldedexUpdateApplyResult? completedResult = null;
        app.MainWindow = window;

        // Work starts once the window is drawn so progress is visible; ConfigureAwait(true)
        // resumes the handler on the UI thread.
        window.ContentRendered += async (_, _) =>
        {
            PeldedexUpdateApplyResult result;
            try
            {
                result = commandLine.Mode == UpdaterMode.Apply
                    ? await PeldedexUpdateApplyBoundary.ApplyAsync(
                        commandLine.RequestPath!,
                        TimeProvider.System,
                        CancellationToken.None,
                        progress: window.Report).ConfigureAwait(true)
                    : await PeldedexUpdateApplyBoundary.RollbackAsync(
                        commandLine.RequestPath!,
                        TimeProvider.System,
                        CancellationToken.None,
                        progress: window.Report).ConfigureAwait(true);
            }
            catch (Exception)
            {
                // Any exception becomes a failed result, so the window still reaches its completed
                // state and can be closed.
                result = new PeldedexUpdateApplyResult(
                    false,
                    "Peldedex could not complete the update. Existing application files were retained or restored; review Logs/Peldedex.Updater.log.");
            }

            completedResult = result;
            window.Complete(result);
        };

        window.Show();
        app.Run();
        // If the loop ended without a result, completedResult is still null, and that counts as
        // failure (exit 23).
        return completedResult is { Succeeded: true }
            ? (int)UpdaterExitCode.ApplySucceeded
            : (int)UpdaterExitCode.ApplyFailed;
    }

    private static async Task<int> RunInspectionAsync(UpdaterCommandLine commandLine)
    {
        try
        {
            var verification = await PeldedexUpdateApplyBoundary.InspectAsync(
                commandLine.RequestPath!,
                TimeProvider.System,
                CancellationToken.None).ConfigureAwait(false);
            // A request that cannot be applied, or whose inspection throws, yields 22, never 23.
            return verification.CanApply
                ? (int)UpdaterExitCode.ApplySucceeded
                : (int)UpdaterExitCode.InvalidRequest;
        }
        catch (Exception)
        {
            return (int)UpdaterExitCode.InvalidRequest;
        }
    }
}
