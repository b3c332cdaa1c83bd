using System.Windows;
using System.Windows.Controls;

namespace Peldedex.Desktop;

public partial class RemoveGameWindow : Window
{
    // An explicit allow-list, because this is a fail-closed decision rather than a default. A
    // server that does not positively declare that its removal is complete keeps the tile and
    // stays stopped.
    private readonly bool _supportsPermanentRemoval;

    // Kept rather than pulled back out of the Title after construction. A caller's name may itself
    // contain " — Peldedex", which would make a later IndexOf-and-Substring cut in the middle of the
    // caller's own sentence instead of at the separator this window wrote.
    private readonly string _displayName;

    /// <summary>
    /// The defaults fail closed. With no arguments the window shows the unavailable wording, and
    /// Remove can never be enabled.
    /// </summary>
    public RemoveGameWindow(
        string displayName = "Game Server",
        string packageName = "the selected game package",
        bool removesFirewallRules = true,
        bool supportsPermanentRemoval = false,
        string? unavailableReason = null,
        bool blockedServer = false)
    {
        InitializeComponent();
        PeldedexWindowChrome.Apply(this);
        NativeDialogPlacement.Attach(this);
        _supportsPermanentRemoval = supportsPermanentRemoval;
        _displayName = displayName;
        Title = $"Remove {displayName} — Peldedex";
        HeadingText.Text = $"Remove {displayName}";
        RemovalHeadingText.Text = supportsPermanentRemoval
            ? $"Peldedex will remove {displayName}:"
            : "Permanent removal unavailable";
        // A blocked server is the one case where deleting the game folder is offered at all, and
        // in that case the panel's wording has to be the honest version rather than the default.
        // An unavailable reason is shown only when it is a bounded, legible sentence without
        // control characters; otherwise a truthful generic sentence stands in for it.
        RemovalDetailText.Text = supportsPermanentRemoval
            ? (blockedServer
                ? RemovalRules.BlockedServerDetail(displayName)
                : $"• the {displayName} tile and active Peldedex server profile\n" +
                  (removesFirewallRules
                      ? "• the game's declared local Windows Firewall rules\n"
                      : "• no game firewall rule is declared for this package\n") +
                  $"• the managed {packageName} installation, local data, backups, logs, and runtime state\n\n" +
                  "These managed files are permanently deleted; there is no recovery quarantine or undo. " +
                  "The server must be stopped, and Peldedex.Service independently checks this typed confirmation.")
            : unavailableReason is { Length: > 0 and <= 256 } reason && !reason.Any(char.IsControl)
                ? reason
                : "Permanent removal is unavailable until Peldedex Service verifies this server's removal support.";
        GameFolderPanel.Visibility = blockedServer ? Visibility.Visible : Visibility.Collapsed;
        // Even when removal is supported, Remove stays off until TextChanged sees the exact word.
        ConfirmRemoveButton.IsEnabled = false;
    }

    /// <summary>
    /// The raw typed text is exposed, not just a flag, so the caller can pass it on exactly as
    /// typed.
    /// </summary>
    public string ConfirmationText => ConfirmationTextBox.Text;
    public bool DeleteOffsiteCopies { get; private set; }
    public bool DeleteGameFolder { get; private set; }

    /// <summary>
    /// The match is ordinal and exact. "remove", "REMOVE " or pasted text with a trailing newline
    /// all leave the button off.
    /// </summary>
    private void ConfirmationTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
        ConfirmRemoveButton.IsEnabled = _supportsPermanentRemoval &&
                                        string.Equals(ConfirmationTextBox.Text, "REMOVE", StringComparison.Ordinal);

    private void ConfirmRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        // The same rule is checked again here, so the result never rests on the button's enabled
        // state alone.
        if (!_supportsPermanentRemoval || !string.Equals(ConfirmationTextBox.Text, "REMOVE", StringComparison.Ordinal))
        {
            return;
        }

        // The checkbox counts only while its panel is shown, which happens only for a blocked
        // server. A ticked but hidden box is ignored.
        var deleteGameFolder = GameFolderPanel.Visibility == Visibility.Visible
                               && DeleteGameFolderCheckBox.IsChecked == true;
        if (deleteGameFolder
            && !DsmDialogWindow.Confirm(
                this,
                "Delete game folder",
                $"Delete {_displayName}'s game folder too?",
                RemovalRules.DeleteGameFolderWarning(_displayName),
                "Delete the folder",
                DsmDialogKind.Danger,
                "Keep the folder",
                true))
        {
            // Declining a follow-up returns without a DialogResult, so the window stays open with
            // the choices as they were.
            return;
        }

        var deleteOffsite = DeleteOffsiteRadio.IsChecked == true;
        if (deleteOffsite
            && !DsmDialogWindow.Confirm(
                this,
                "Delete offsite backups",
                $"Delete {_displayName}'s offsite backups?",
                RemovalRules.DeleteOffsiteWarning(_displayName),
                "Delete offsite backups",
                DsmDialogKind.Danger,
                "Keep them",
                true))
        {
            return;
        }

        // The results are set only after every confirmation has passed. On cancel or close both
        // stay false.
        DeleteGameFolder = deleteGameFolder;
        DeleteOffsiteCopies = deleteOffsite;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
