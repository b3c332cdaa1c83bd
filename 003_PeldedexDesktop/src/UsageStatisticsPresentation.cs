using System;
using System.Windows;

namespace Peldedex.Desktop;

/// <summary>
/// One display rule for the usage statistics decision, shared by every surface that asks it, because two
/// surfaces asking the same question have to say it the same way.
/// </summary>
internal static class UsageStatisticsPresentation
{
    /// <summary>
    /// The one and only sentence of the question.
    /// </summary>
    internal const string Question = "Share anonymous usage statistics with usage.example?";

    /// <summary>The answer that shares.</summary>
    internal const string ShareAnswer = "Share";

    /// <summary>The answer that does not share.</summary>
    internal const string DontShareAnswer = "Don't share";

    /// <summary>The page-local label for showing the disclosure.</summary>
    internal const string SeeWhatIsSent = "See what is sent";

    /// <summary>The label of the setting.</summary>
    internal const string SettingLabel = "Share anonymous usage statistics";

    /// <summary>Whether the exception is a failed request to the Service.</summary>
    /// <param name="exception">The exception parameter.</param>
    /// <returns>The result.</returns>
    internal static bool IsRequestFailure(Exception exception)
    {
        // Delegates to the shared check, so this panel and the view models treat the same
        // exceptions as request failures.
        return ViewModelBase.IsServiceRequestFailure(exception);
    }

    /// <summary>
    /// The one reason a save that did not land is ever shown: the exception's own type and nothing of what
    /// it says, because its message can carry a local path that includes the Windows account name.
    /// </summary>
    /// <param name="exception">The exception parameter.</param>
    /// <returns>The NotSavedReason.</returns>
    internal static string NotSavedReason(Exception exception)
    {
        // Only the short type name appears, for example "Peldedex could not save it
        // (IOException)."
        return "Peldedex could not save it (" + exception.GetType().Name + ").";
    }

    /// <summary>
    /// The disclosure, shown in a message dialog.
    /// </summary>
    /// <param name="owner">The owner parameter.</param>
    /// <param name="previewJson">The published sample object.</param>
    internal static void ShowWhatIsSent(Window? owner, string previewJson)
    {
        // The same label is used for both the dialog's title and its heading.
        DsmDialogWindow.ShowMessage(owner, SeeWhatIsSent, SeeWhatIsSent, previewJson, DsmDialogKind.Info);
    }
}
