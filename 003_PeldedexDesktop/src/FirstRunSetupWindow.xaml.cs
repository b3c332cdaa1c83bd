/*
 * Runs the first-run setup dialog from a snapshot taken before it opens. The constructor fills the
 * status lines and badges from that snapshot. Once the window loads, it separately fetches the
 * game list, checks for a Peldedex update and loads the usage-statistics choice through the
 * desktop service client. Each step button closes the dialog through one method, which records the
 * chosen destination and whether that finishes setup for the caller to read. A helper at the end
 * picks one server's player-activity entry by profile id and shows it under the current name.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

public partial class FirstRunSetupWindow : Window
{
    private readonly FirstRunSetupSnapshot _snapshot;

    internal FirstRunSetupWindow(FirstRunSetupSnapshot snapshot)
    {
        InitializeComponent();
        PeldedexWindowChrome.Apply(this);
        NativeDialogPlacement.Attach(this);
        _snapshot = snapshot;

        // The badge border and text share one brush, and the fill is a fixed dark colour chosen by
        // the same flag, so the two states never mix.
        var ready = (Brush)FindResource(snapshot.WebReady ? "GoodBrush" : "WarningBrush");
        PrerequisitesBadge.BorderBrush = ready;
        PrerequisitesBadge.Background = new SolidColorBrush(snapshot.WebReady
            ? Color.FromRgb(10, 55, 43)
            : Color.FromRgb(58, 45, 18));
        PrerequisitesBadgeText.Foreground = ready;
        PrerequisitesBadgeText.Text = snapshot.WebReady ? "Ready" : "Needs attention";
        PrerequisitesStatusText.Text = snapshot.WebReady
            ? "Microsoft .NET Desktop is running Peldedex, and ASP.NET Core is running Local Web Control."
            : "Microsoft .NET Desktop is running Peldedex. Local Web Control is not ready yet; Peldedex will offer the required ASP.NET Core runtime when it is missing.";
        LocalWebAddressText.Text = snapshot.LocalWebAddress;
        FirewallProfileSetupText.Text = $"Active Windows network profile: {snapshot.FirewallProfile}. Exact game rules are checked after a game is added.";
        BackupLocationText.Text = $"Portable backup location: {snapshot.BackupDirectory}";
        ManagedPortsSetupText.Text = snapshot.ManagedPortsEnabled
            ? "Managed Ports is already enabled. Review the detected router rules after adding a game."
            : "Managed Ports is off. Enable it only if you want Peldedex to manage router port forwarding.";
        DiscordSetupText.Text = snapshot.DiscordEnabled
            ? "Discord notifications are already enabled and can be reviewed at any time."
            : "Discord is off. You may leave it off or configure notifications after the host is ready.";
        var edition = snapshot.Edition;
        // A null edition leaves the demo card and the Discord step untouched. For a demo edition,
        // the no-licence reason replaces the card's title and badge, and the Discord step is
        // collapsed when the edition holds the discord feature.
        if (edition is not null && edition.IsDemo)
        {
            DemoIntroCard.Visibility = Visibility.Visible;
            if (edition.LimitedBecause == PeldedexLimitReason.NoLicence)
            {
                DemoIntroTitle.Text = "This Peldedex has no licence yet";
                DemoIntroBadge.Text = "NO LICENCE";
            }
            DemoIntroText.Text = FirstRunSetupRules.DemoIntro(edition);
            DemoIntroLimitsText.Text = FirstRunSetupRules.DemoLimitLines(edition);
            if (edition.IsHeld("discord"))
            {
                DiscordStep.Visibility = Visibility.Collapsed;
            }
        }
        if (snapshot.ShowRestoreStep)
        {
            // Once the dialog has loaded, scroll the restore step into view.
            Loaded += (_, _) => RestoreWorldStep.BringIntoView();
        }
        // The three loads start independently on Loaded, so their status lines can fill in any
        // order; the update check and the game-list load catch their own failures.
        Loaded += async (_, _) => await LoadGameListAsync();
        Loaded += async (_, _) => await CheckPeldedexUpdateAsync();
        Loaded += async (_, _) => await UsageStatisticsChoice.LoadAsync(DesktopServiceClients.Create());
    }

    private async Task CheckPeldedexUpdateAsync()
    {
        try
        {
            // Steam-managed installs never ask the service. DescribePeldedexUpdate gets a null
            // result and words that case itself.
            PeldedexUpdateCheckResult? result = _snapshot.SteamManaged
                ? null
                : await DesktopServiceClients.Create().SendAsync<PeldedexUpdateCheckResult>(PipeOperation.CheckForPeldedexUpdate);
            ShowPeldedexUpdate(FirstRunSetupRules.DescribePeldedexUpdate(_snapshot.SteamManaged, result));
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Any failure other than running out of memory becomes a warning line, and a step with
            // no version keeps the update button hidden.
            ShowPeldedexUpdate(new FirstRunPeldedexUpdateStep(
                $"Peldedex update: could not be checked yet ({exception.Message}). Check for Updates on the main window tries again.",
                "WarningBrush",
                null));
        }
    }

    private void ShowPeldedexUpdate(FirstRunPeldedexUpdateStep step)
    {
        PeldedexUpdateStatusText.Text = step.Text;
        PeldedexUpdateStatusText.Foreground = (Brush)FindResource(step.BrushKey);
        PeldedexUpdateProgressBar.Visibility = Visibility.Collapsed;
        PeldedexUpdateButton.Visibility = step.UpdateToVersion is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (step.UpdateToVersion is not null)
        {
            PeldedexUpdateButton.Content = $"Update to {step.UpdateToVersion}";
        }
    }

    private async Task LoadGameListAsync()
    {
        PeldedexServiceClient client = DesktopServiceClients.Create();
        try
        {
            GameListStatusText.Text = "Game list: checking peldedex.ca…";
            GamePackageCatalogResult result = await client.SendAsync<GamePackageCatalogResult>(
                PipeOperation.RefreshGamePackages);
            // The on-open rule already requires the automatic rule, so this passes exactly when an
            // update is available with a 64-character token. That is why the null-forgiving token
            // use below cannot see null.
            if (GameGalleryRefreshRules.ShouldActivateOnOpen(result)
                || GameGalleryRefreshRules.ShouldAutomaticallyActivate(result))
            {
                GameListStatusText.Text = "Game list: switching to the latest signed list…";
                result = await client.SendAsync<ApplyGamePackageCatalogUpdatePayload, GamePackageCatalogResult>(
                    PipeOperation.ApplyGamePackageCatalogUpdate,
                    new ApplyGamePackageCatalogUpdatePayload(result.ExpectedUpdateToken!));
            }
            // After a switch the count reads the activated list: for example, an empty catalog
            // that switches to 12 packages reports "12 games" in the good brush. A list still
            // empty shows the repository's status message in the warning brush.
            GameListStatusText.Text = result.Packages.Count == 0
                ? $"Game list: none yet. {result.RepositoryStatusMessage}"
                : $"Game list ready: {result.Packages.Count} games.";
            GameListStatusText.Foreground = (Brush)FindResource(
                result.Packages.Count == 0 ? "WarningBrush" : "GoodBrush");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            GameListStatusText.Text = $"Game list: could not be fetched yet ({error.Message}). The Game Gallery tries again when you open it.";
            GameListStatusText.Foreground = (Brush)FindResource("WarningBrush");
        }
        finally
        {
            // This runs on success and failure alike, so the progress bar is hidden once the
            // attempt ends.
            GameListProgressBar.Visibility = Visibility.Collapsed;
        }
    }

    internal bool SetupCompleted { get; private set; }
    internal FirstRunSetupDestination RequestedDestination { get; private set; }

    /// <summary>
    /// Shell execute lets Windows open the address with its default handler instead of running it
    /// as a program.
    /// </summary>
    private void OpenLocalWebButton_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(_snapshot.LocalWebAddress) { UseShellExecute = true });

    private void OpenBackupFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first gives Explorer an existing path even before any backup exists;
        // for a folder that already exists this does nothing.
        Directory.CreateDirectory(_snapshot.BackupDirectory);
        Process.Start(new ProcessStartInfo("explorer.exe", _snapshot.BackupDirectory) { UseShellExecute = true });
    }

    private void OpenGalleryButton_Click(object sender, RoutedEventArgs e)
        => Complete(FirstRunSetupDestination.GameGallery);

    private void OpenGameServersButton_Click(object sender, RoutedEventArgs e)
        => Complete(FirstRunSetupDestination.GameServers);

    private void ManagedPortsButton_Click(object sender, RoutedEventArgs e)
        => Complete(FirstRunSetupDestination.ManagedPorts);

    private void DiscordButton_Click(object sender, RoutedEventArgs e)
        => Complete(FirstRunSetupDestination.Discord);

    private void PeldedexUpdateButton_Click(object sender, RoutedEventArgs e)
        => Complete(FirstRunSetupDestination.PeldedexUpdate);

    private void FinishButton_Click(object sender, RoutedEventArgs e)
        => Complete(FirstRunSetupDestination.None);

    /// <summary>
    /// DialogResult is true even for destinations that do not complete setup, so the caller tells
    /// them apart through SetupCompleted and RequestedDestination.
    /// </summary>
    private void Complete(FirstRunSetupDestination destination)
    {
        SetupCompleted = FirstRunSetupRules.CompletesSetup(destination);
        RequestedDestination = destination;
        DialogResult = true;
    }
}

internal static class FocusPlayerActivity
{
    /// <summary>
    /// Returns null when the report is null or no server has the profile id. Otherwise it returns
    /// the first match, renamed only when the current name is non-blank and differs. For example,
    /// an entry named "Alpha" with the current name "Beta" comes back as "Beta", while a blank
    /// current name keeps "Alpha".
    /// </summary>
    internal static ServerPlayerActivityReport? For(
        PlayerActivityReportResult? report,
        Guid profileId,
        string? currentName)
    {
        ServerPlayerActivityReport? server = report?.Servers
            .FirstOrDefault(server => server.ProfileId == profileId);
        return server is null || string.IsNullOrWhiteSpace(currentName)
               || string.Equals(server.DisplayName, currentName, StringComparison.Ordinal)
            ? server
            : server with { DisplayName = currentName };
    }
}
