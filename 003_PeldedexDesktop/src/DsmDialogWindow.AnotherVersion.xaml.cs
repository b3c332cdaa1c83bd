/*
 * Builds a modal dialog with up to three buttons. It has three entry points: Confirm returns true
 * only for the primary button, ShowMessage shows a single Close button, and Choose reports whether
 * primary, secondary or cancel was pressed. Each entry point runs the private constructor, which
 * fills in the text, picks the default and cancel buttons, and takes the accent brush and button
 * style from resources according to the dialog kind. The click handlers then record Choice and set
 * DialogResult, and setting DialogResult ends ShowDialog.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Peldedex.Desktop;

public partial class DsmDialogWindow : Window
{
    private DsmDialogWindow(Window owner, string title, string heading, string message, string primaryText, bool showCancel, DsmDialogKind kind, string cancelText = "Cancel", string? secondaryText = null, bool defaultToCancel = false)
    {
        InitializeComponent();
        NativeWindowChrome.Attach(this);
        NativeDialogPlacement.Attach(this);
        // The owner is attached only when it is visible and its dispatcher is not shutting down;
        // otherwise the dialog opens with no owner.
        if (owner.IsVisible &&
            !owner.Dispatcher.HasShutdownStarted &&
            !owner.Dispatcher.HasShutdownFinished)
        {
            Owner = owner;
        }
        Title = title;
        HeadingText.Text = heading;
        MessageText.Text = message;
        PrimaryButton.Content = primaryText;
        CancelButton.Content = cancelText;
        CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        // Without a cancel button, no button answers Escape and the primary button is the default.
        // For example, Confirm with defaultToCancel true makes Cancel the default and focuses it,
        // so Enter declines.
        CancelButton.IsCancel = showCancel;
        CancelButton.IsDefault = showCancel && defaultToCancel;
        PrimaryButton.IsDefault = !CancelButton.IsDefault;
        if (CancelButton.IsDefault)
        {
            FocusManager.SetFocusedElement(this, CancelButton);
        }
        SecondaryButton.Content = secondaryText;
        SecondaryButton.Visibility = string.IsNullOrWhiteSpace(secondaryText)
            ? Visibility.Collapsed
            : Visibility.Visible;
        Brush accent = (Brush)FindResource(kind switch { DsmDialogKind.Warning => "WarningBrush", DsmDialogKind.Danger => "BadBrush", _ => "AccentBrush" });
        HeadingRule.Background = accent;
        // Danger gets the danger style, Warning gets the secondary style, and any other kind gets
        // the good style; FindResource throws if a key is missing.
        PrimaryButton.Style = (Style)FindResource(kind == DsmDialogKind.Danger ? "DangerButtonStyle" : kind == DsmDialogKind.Warning ? "SecondaryButtonStyle" : "GoodButtonStyle");
    }

    internal static bool Confirm(Window owner, string title, string heading, string message, string primaryText = "Continue", DsmDialogKind kind = DsmDialogKind.Warning, string cancelText = "Cancel", bool defaultToCancel = false)
    {
        DsmDialogWindow dialog = new(owner, title, heading, message, primaryText, true, kind, cancelText, null, defaultToCancel);
        return dialog.ShowDialog() == true;
    }

    internal static void ShowMessage(Window owner, string title, string heading, string message, DsmDialogKind kind = DsmDialogKind.Info)
    {
        new DsmDialogWindow(owner, title, heading, message, "Close", false, kind).ShowDialog();
    }

    internal static DsmDialogChoice Choose(Window owner, string title, string heading, string message, string primaryText, string secondaryText, string cancelText = "Cancel", DsmDialogKind kind = DsmDialogKind.Warning)
    {
        DsmDialogWindow dialog = new(owner, title, heading, message, primaryText, true, kind, cancelText, secondaryText);
        dialog.ShowDialog();
        // If the window is closed without pressing a button, Choice keeps its default enum value.
        return dialog.Choice;
    }

    private DsmDialogChoice Choice { get; set; }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = DsmDialogChoice.Primary;
        DialogResult = true;
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = DsmDialogChoice.Secondary;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Choice = DsmDialogChoice.Cancel;
        DialogResult = false;
    }
}
