/*
 * Shows a first-run setup dialog built from an immutable snapshot of host facts that has already
 * been gathered. The constructor paints a readiness badge and fills each settings message from
 * that snapshot. The browser and backup-folder buttons act in place and leave the dialog open.
 * Every other button goes through Complete, which records whether setup counts as finished and
 * where to go next, then sets DialogResult so the caller can read both once ShowDialog returns.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace Peldedex.Desktop;

/// <summary>
/// Immutable facts gathered without writing to Windows, files, DD-WRT, routers,
/// browsers, or external services.
/// </summary>
internal sealed record FirstRunSetupSnapshot(
    bool WebReady,
    string LocalWebAddress,
    string FirewallProfile,
    string BackupDirectory,
    bool ManagedPortsEnabled,
    bool DiscordEnabled,
    bool ShowRestoreStep = false);

/// <summary>
/// Explains the runtime and optional host settings without presenting their
/// presence detection as proof that an explicitly configured value is valid.
/// </summary>
public partial class FirstRunSetupWindow : Window
{
    /// <summary>
    /// The snapshot is kept so the click handlers can reuse the web address and backup directory
    /// after construction.
    /// </summary>
    private readonly FirstRunSetupSnapshot _snapshot;

    internal FirstRunSetupWindow(FirstRunSetupSnapshot snapshot)
    {
        // This must run before any named element is touched, because those fields are only
        // assigned here.
        InitializeComponent();
        NativeWindowChrome.Attach(this);
        NativeDialogPlacement.Attach(this);
        _snapshot = snapshot;

        // A single brush chosen by WebReady is shared by the badge border and the badge text so
        // the two always match; FindResource throws if the key cannot be resolved.
        var badge = (System.Windows.Media.Brush)FindResource(
            snapshot.WebReady
                ? "GoodBrush"
                : "WarningBrush");
        PrerequisitesBadge.BorderBrush = badge;
        // The fill is a fixed dark color chosen by the same flag rather than a resource.
        PrerequisitesBadge.Background = new System.Windows.Media.SolidColorBrush(
            snapshot.WebReady
                ? System.Windows.Media.Color.FromRgb(10, 55, 43)
                : System.Windows.Media.Color.FromRgb(58, 45, 18));
        PrerequisitesBadgeText.Foreground = badge;
        PrerequisitesBadgeText.Text = snapshot.WebReady
            ? "Ready"
            : "Needs attention";
        PrerequisitesStatusText.Text = snapshot.WebReady
            ? "Microsoft .NET Desktop is running Peldedex, and ASP.NET Core is running Local Web Control."
            : "Microsoft .NET Desktop is running Peldedex. Local Web Control is not ready yet; Peldedex will offer the required ASP.NET Core runtime when it is missing.";

        LocalWebAddressText.Text = snapshot.LocalWebAddress;
        // The firewall profile name is inserted exactly as the snapshot reports it.
        FirewallProfileSetupText.Text =
            "Active Windows network profile: " + snapshot.FirewallProfile +
            ". Exact game rules are checked after a game is added.";
        BackupLocationText.Text =
            "Portable backup location: " + snapshot.BackupDirectory;
        ManagedPortsSetupText.Text = snapshot.ManagedPortsEnabled
            ? "Managed Ports is already enabled. Review the detected DD-WRT rules after adding a game."
            : "Managed Ports is off. Enable it only if you want Peldedex to manage DD-WRT forwarding.";
        DiscordSetupText.Text = snapshot.DiscordEnabled
            ? "Discord notifications are already enabled and can be reviewed at any time."
            : "Discord is off. You may leave it off or configure notifications after the host is ready.";

        // Scrolling waits for Loaded so the restore step has been laid out before it is brought
        // into view.
        if (snapshot.ShowRestoreStep)
            Loaded += (_, _) => RestoreWorldStep.BringIntoView();
    }

    /// <summary>
    /// This stays false unless Complete runs, so a dialog closed any other way reports setup as not
    /// completed.
    /// </summary>
    internal bool SetupCompleted { get; private set; }

    /// <summary>
    /// This keeps the enum's default value until a button calls Complete.
    /// </summary>
    internal FirstRunSetupDestination RequestedDestination { get; private set; }

    /// <summary>Opens the local web address in the default browser.</summary>
    private void OpenLocalWebButton_Click(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(_snapshot.LocalWebAddress)
        {
            UseShellExecute = true
        });

    /// <summary>Ensures the portable backup folder exists before it is opened.</summary>
    private void OpenBackupFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing when the folder already exists, and it makes sure Explorer
        // is given a real folder.
        Directory.CreateDirectory(_snapshot.BackupDirectory);
        // The path is wrapped in quotes so a directory containing spaces reaches Explorer as one
        // argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _snapshot.BackupDirectory + "\"")
        {
            UseShellExecute = true
        });
    }

    private void OpenGalleryButton_Click(object sender, RoutedEventArgs e) =>
        Complete(FirstRunSetupDestination.GameGallery);

    private void OpenGameServersButton_Click(object sender, RoutedEventArgs e) =>
        Complete(FirstRunSetupDestination.GameServers);

    private void ManagedPortsButton_Click(object sender, RoutedEventArgs e) =>
        Complete(FirstRunSetupDestination.ManagedPorts);

    private void DiscordButton_Click(object sender, RoutedEventArgs e) =>
        Complete(FirstRunSetupDestination.Discord);

    private void FinishButton_Click(object sender, RoutedEventArgs e) =>
        Complete(FirstRunSetupDestination.None);

    private void Complete(FirstRunSetupDestination destination)
    {
        // Whether a destination finishes setup is decided by FirstRunSetupRules, so choosing a
        // destination does not by itself mark setup done.
        SetupCompleted = FirstRunSetupRules.CompletesSetup(destination);
        RequestedDestination = destination;
        // Both properties are set before this line because assigning DialogResult closes a window
        // opened with ShowDialog.
        DialogResult = true;
    }
}
