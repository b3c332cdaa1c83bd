/*
 * Shows a confirmation dialog for removing a game server, with text built from the constructor
 * arguments: either a list of what will be deleted or a reason why removal is unavailable. The
 * confirm button starts disabled and is enabled on each text change only when removal is supported
 * and the box holds exactly "REMOVE". The click handler checks the same condition again before
 * closing with a true DialogResult, and Cancel closes with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

public partial class RemoveGameWindow : Window
{
    /// <summary>
    /// Fixed at construction; both the text-change gate and the click gate read it.
    /// </summary>
    private readonly bool _supportsPermanentRemoval;
    public RemoveGameWindow(
        string displayName = "Game Server",
        string packageName = "the selected game package",
        bool removesFirewallRules = true,
        bool supportsPermanentRemoval = false,
        string? unavailableReason = null)
    {
        InitializeComponent();
        NativeWindowChrome.Attach(this);
        NativeDialogPlacement.Attach(this);
        _supportsPermanentRemoval = supportsPermanentRemoval;
        Title = $"Remove {displayName} — Peldedex";
        HeadingText.Text = $"Remove {displayName}";
        RemovalHeadingText.Text = supportsPermanentRemoval
            ? $"Peldedex will remove {displayName}:"
            : "Permanent removal unavailable";
        // When removal is unsupported, the caller's reason is shown only if it is non-empty, at
        // most 256 characters and free of control characters; a null, empty, 257-character or
        // newline-containing reason gets the generic message instead.
        RemovalDetailText.Text = supportsPermanentRemoval
            ? $"• the {displayName} tile and active Peldedex server profile\n" +
              (removesFirewallRules
                  ? "• the game's declared local Windows Firewall rules\n"
                  : "• no game firewall rule is declared for this package\n") +
              $"• the managed {packageName} installation, local data, backups, logs, and runtime state\n\n" +
              "These managed files are permanently deleted; there is no recovery quarantine or undo. The server " +
              "must be stopped, and Peldedex.Service independently checks this typed confirmation."
            : unavailableReason == null ||
              unavailableReason.Length == 0 ||
              unavailableReason.Length > 256 ||
              unavailableReason.Any(char.IsControl)
                ? "Permanent removal is unavailable until Peldedex Service verifies this server's removal support."
                : unavailableReason;
        // Starts disabled, so confirmation needs an explicit text change that matches.
        ConfirmRemoveButton.IsEnabled = false;
    }

    public string ConfirmationText => ConfirmationTextBox.Text;

    private void ConfirmationTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The comparison is ordinal and case-sensitive: "remove" or "REMOVE " leaves the button
        // disabled.
        ConfirmRemoveButton.IsEnabled = _supportsPermanentRemoval &&
            string.Equals(ConfirmationTextBox.Text, "REMOVE", StringComparison.Ordinal);
    }

    private void ConfirmRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // If either condition fails, the handler returns without setting DialogResult, so the
        // window stays open.
        if (!_supportsPermanentRemoval ||
            !string.Equals(ConfirmationTextBox.Text, "REMOVE", StringComparison.Ordinal))
        {
            return;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
