using System;
using System.Threading.Tasks;
using Peldedex.Core.Ipc;
using Peldedex.Core.Networking;

namespace Peldedex.Desktop;

/// <summary>
/// The optional Web Control password: shows whether it is on, validates what is typed, and sets or clears
/// it through the Service.
/// </summary>
internal sealed class WebAccessPasswordViewModel(IDesktopShell shell) : ViewModelBase
{
    /// <summary>
    /// This default is also what the card keeps when the Service cannot be read.
    /// </summary>
    private string _status = "Web Control password is Off.";
    private string _stateStatus = "Web Control password is Off.";
    private bool _canSet;
    private bool _canClear;

    /// <summary>
    /// One line: On or Off, and the consequence for other devices.
    /// </summary>
    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// <summary>
    /// True while what is typed could be saved: Set is a separate action from typing, so a password that
    /// fails the shared rules can never reach the Service.
    /// </summary>
    public bool CanSet
    {
        get => _canSet;
        private set => SetProperty(ref _canSet, value);
    }

    /// <summary>
    /// True while a password is stored: there is nothing to turn off otherwise.
    /// </summary>
    public bool CanClear
    {
        get => _canClear;
        private set => SetProperty(ref _canClear, value);
    }

    /// <summary>
    /// Refresh.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            var result = await shell.Client
                .SendAsync<WebAccessPasswordStatusResult>(PipeOperation.GetWebAccessPasswordStatus)
                .ConfigureAwait(true);
            ShowState(result.State);
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            // The card keeps its default (Off, nothing to turn off, Set disabled).
        }
    }

    /// <summary>
    /// On, Off or unreadable, with what each means for other devices on the network.
    /// </summary>
    /// <param name="state">The state parameter.</param>
    private void ShowState(WebAccessPasswordState state)
    {
        // Any state other than NotConfigured, including an unreadable one, can be turned off.
        CanClear = state != WebAccessPasswordState.Off;
        Status = _stateStatus = state switch
        {
            WebAccessPasswordState.Off =>
                "Web Control password is Off: any device on your network can use Web Control.",
            WebAccessPasswordState.On =>
                "Web Control password is On: other devices must sign in.",
            _ =>
                "Web Control password setting is unreadable, so other devices are blocked. "
                + "Set it again or turn it off.",
        };
    }

    /// <summary>
    /// Called on every keystroke: enables Save only for a password that already passes the one shared rule,
    /// so Save never opens only to be refused again for a reason already visible on the card. The mismatch
    /// is mentioned only while no validation failure has been said.
    /// </summary>
    /// <param name="password">The password parameter.</param>
    /// <param name="confirmation">The confirmation parameter.</param>
    public void InputChanged(string password, string confirmation)
    {
        // An empty password skips validation, so empty boxes show no rule failure and Status shows
        // the current state again.
        var rejected = password.Length == 0 ? null : WebAccessPassword.Validate(password);
        var matches = password == confirmation;
        // For example, "abc" with a confirmation of "ab" keeps Set off. The mismatch is only
        // reported once the confirmation box is non-empty, so filling the first box alone says
        // nothing.
        CanSet = password.Length > 0 && rejected == null && matches;
        if (rejected != null)
        {
            Status = rejected;
        }
        else if (password.Length > 0 && confirmation.Length > 0 && !matches)
        {
            Status = "The two passwords do not match.";
        }
        else
        {
            Status = _stateStatus;
        }
    }

    /// <summary>
    /// Applies the typed password. Returns true on success so the card can clear its two boxes; a rejected
    /// password or a mismatch is refused before anything is sent.
    /// </summary>
    /// <param name="password">The password parameter.</param>
    /// <param name="confirmation">The confirmation parameter.</param>
    /// <returns>The result.</returns>
    public async Task<bool> SetAsync(string password, string confirmation)
    {
        // The rules are checked again here because this method does not depend on CanSet. Unlike
        // InputChanged, an empty password is also passed to Validate.
        if (WebAccessPassword.Validate(password) is { } rejected)
        {
            Status = rejected;
            return false;
        }

        if (password != confirmation)
        {
            Status = "The two passwords do not match.";
            return false;
        }

        // Set stays off during the request, so a second press cannot send the password twice.
        CanSet = false;
        shell.Feedback("Setting the Web Control password…", FeedbackKind.Info);
        try
        {
            var result = await shell.Client
                .SendAsync<SetWebAccessPasswordPayload, WebAccessPasswordStatusResult>(
                    PipeOperation.SetWebAccessPassword,
                    new SetWebAccessPasswordPayload(password))
                .ConfigureAwait(true);
            ShowState(result.State);
            shell.Feedback(
                "Web Control password is On. "
                + "Other devices must sign in; devices that were signed in must sign in again.",
                FeedbackKind.Success);
            return true;
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            shell.Feedback("Web Control password could not be saved.", FeedbackKind.Error);
            // The boxes are not cleared on failure, so Set is enabled again for a retry.
            CanSet = true;
            return false;
        }
    }

    /// <summary>
    /// Turns the password off after confirmation: any device on the network can then use Web Control
    /// without signing in.
    /// </summary>
    public async Task ClearAsync()
    {
        // Nothing is sent unless the user confirms.
        if (!shell.Confirm(
            "Turn off Web Control password",
            "Turn off the Web Control password?",
            "Any device on your network will be able to use Web Control without signing in.",
            "Turn off password",
            "Keep password",
            DsmDialogKind.Warning))
        {
            return;
        }

        shell.Feedback("Turning off the Web Control password…", FeedbackKind.Info);
        try
        {
            var result = await shell.Client
                .SendAsync<WebAccessPasswordStatusResult>(PipeOperation.ClearWebAccessPassword)
                .ConfigureAwait(true);
            ShowState(result.State);
            // The message repeats the new Status. If the Service still reports a password after
            // the clear, it is shown as an error.
            shell.Feedback(Status, result.State == WebAccessPasswordState.Off ? FeedbackKind.Success : FeedbackKind.Error);
        }
        catch (Exception exception) when (IsServiceRequestFailure(exception))
        {
            shell.Feedback("Web Control password could not be turned off.", FeedbackKind.Error);
        }
    }
}
