/*
 * Shows a themed modal dialog with a primary button, an optional cancel button and an optional
 * secondary button. Confirm, ShowMessage and Choose each build it through the private constructor
 * and read back Choice, which the click handlers set. When Confirm is called with
 * closeAfterConfirm false, it runs a nested dispatcher frame instead of ShowDialog and disables
 * the owner meanwhile. The frame ends on a primary click or on close, so Confirm returns while the
 * dialog is still open, and the dialog then closes once the dispatcher reaches idle.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Peldedex.Desktop;

public partial class DsmDialogWindow : Window
{
    private DsmDialogWindow(
        Window? owner,
        string title,
        string heading,
        string message,
        string primaryText,
        bool showCancel,
        DsmDialogKind kind,
        string cancelText = "Cancel",
        string? secondaryText = null,
        bool defaultToCancel = false)
    {
        InitializeComponent();
        PeldedexWindowChrome.Apply(this);
        NativeDialogPlacement.Attach(this);
        if (owner is not null && owner.IsVisible && !owner.Dispatcher.HasShutdownStarted && !owner.Dispatcher.HasShutdownFinished)
        {
            // WPF refuses a stale owner ("must be visible in order to be the owner").
            Owner = owner;
        }
        Title = title;
        HeadingText.Text = heading;
        MessageText.Text = message;
        PrimaryButton.Content = primaryText;
        CancelButton.Content = cancelText;
        CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        // Escape cancels only while the cancel button is visible.
        CancelButton.IsCancel = showCancel;
        CancelButton.IsDefault = showCancel && defaultToCancel;
        // Exactly one of the two buttons is the Enter default. Cancel takes it only when it is
        // shown and requested.
        PrimaryButton.IsDefault = !CancelButton.IsDefault;
        if (CancelButton.IsDefault)
        {
            FocusManager.SetFocusedElement(this, CancelButton);
        }
        SecondaryButton.Content = secondaryText;
        // Only Choose passes secondary text, so the other entry points never show this button.
        SecondaryButton.Visibility = string.IsNullOrWhiteSpace(secondaryText) ? Visibility.Collapsed : Visibility.Visible;
        // Danger and Warning get their own brushes, and every other kind falls back to the accent
        // brush.
        HeadingRule.Background = (Brush)FindResource(kind switch
        {
            DsmDialogKind.Danger => "BadBrush",
            DsmDialogKind.Warning => "WarningBrush",
            _ => "AccentBrush"
        });
        PrimaryButton.Style = (Style)FindResource(kind == DsmDialogKind.Danger ? "DangerButtonStyle" : kind == DsmDialogKind.Warning ? "SecondaryButtonStyle" : "GoodButtonStyle");
    }

    internal static bool Confirm(
        Window? owner,
        string title,
        string heading,
        string message,
        string primaryText = "Continue",
        DsmDialogKind kind = DsmDialogKind.Warning,
        string cancelText = "Cancel",
        bool defaultToCancel = false,
        bool isDestructive = false,
        bool defaultIsPrimary = true,
        bool closeAfterConfirm = true)
    {
        // A destructive question takes the Danger style, and it, like defaultIsPrimary: false,
        // leaves Enter on Cancel.
        var dialog = new DsmDialogWindow(owner, title, heading, message, primaryText, true,
            isDestructive ? DsmDialogKind.Danger : kind, cancelText, null,
            defaultToCancel || isDestructive || !defaultIsPrimary);
        // ShowDialog yields null or false when the window is closed without a primary click, and
        // both count as no.
        if (closeAfterConfirm)
        {
            return dialog.ShowDialog() == true;
        }
        // Kept open after confirming: the answer returns at once, and the dialog stays on screen,
        // its buttons off, until the work the caller starts has reached the idle dispatcher.
        var frame = new DispatcherFrame();
        dialog._confirmFrame = frame;
        dialog.Closed += (_, _) => frame.Continue = false;
        // The owner is disabled only if it was enabled, so the finally block re-enables only what
        // this call turned off, even when an exception is thrown.
        var blockedOwner = dialog.Owner is { IsEnabled: true } shown ? shown : null;
        if (blockedOwner is not null) blockedOwner.IsEnabled = false;
        try
        {
            dialog.Show();
            // PushFrame blocks here until frame.Continue becomes false, either from the primary
            // click or from the Closed handler.
            Dispatcher.PushFrame(frame);
        }
        finally
        {
            if (blockedOwner is not null) blockedOwner.IsEnabled = true;
        }
        // A close from the title bar leaves Choice unset by any button, so only a primary click
        // returns true.
        return dialog.Choice == DsmDialogChoice.Primary;
    }

    /// <summary>
    /// This field is set only in Confirm's kept-open mode, and it makes the click handlers call
    /// Close instead of setting DialogResult.
    /// </summary>
    private DispatcherFrame? _confirmFrame;

    internal static void ShowMessage(Window? owner, string title, string heading, string message, DsmDialogKind kind = DsmDialogKind.Info)
        => new DsmDialogWindow(owner, title, heading, message, "Close", false, kind).ShowDialog();

    internal static DsmDialogChoice Choose(
        Window? owner,
        string title,
        string heading,
        string message,
        string primaryText,
        string secondaryText,
        string cancelText = "Cancel",
        DsmDialogKind kind = DsmDialogKind.Warning)
    {
        var dialog = new DsmDialogWindow(owner, title, heading, message, primaryText, true, kind, cancelText, secondaryText);
        dialog.ShowDialog();
        // If the window is closed without a button, Choice keeps its default value.
        return dialog.Choice;
    }

    private DsmDialogChoice Choice { get; set; }
    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = DsmDialogChoice.Primary;
        if (_confirmFrame is { } frame)
        {
            // The buttons are disabled so a second click cannot run again while the dialog waits
            // to close.
            PrimaryButton.IsEnabled = CancelButton.IsEnabled = false;
            PrimaryButton.Content = "Working…";
            frame.Continue = false;
            // Close is queued at ApplicationIdle, so it runs only after the work the caller queued
            // at higher priorities has finished.
            Dispatcher.BeginInvoke(Close, DispatcherPriority.ApplicationIdle);
            return;
        }
        DialogResult = true;
    }
    private void SecondaryButton_Click(object sender, RoutedEventArgs e) { Choice = DsmDialogChoice.Secondary; DialogResult = true; }
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = DsmDialogChoice.Cancel;
        // A dialog shown without ShowDialog has no DialogResult to set.
        if (_confirmFrame is not null) Close();
        else DialogResult = false;
    }
}
