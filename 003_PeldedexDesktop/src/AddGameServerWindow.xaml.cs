/*
 * On load, the catalog is read from the service over the pipe, and a newer signed list is applied
 * when either gallery rule asks for it. The packages are then filtered by the search box. Choosing
 * a package decides whether Add is allowed by comparing its minimum version with this assembly's
 * version. Add closes the dialog with true and sets AddedProfile. The update button closes it with
 * false and sets RequestedPeldedexUpdates, and the caller reads both after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>
/// The Game Gallery: the games the signed list offers, filtered by the search box, and the one
/// chosen added as a new server. When the list on this PC is out of date the newer signed list is
/// switched to as the gallery rules allow.
/// </summary>
public partial class AddGameServerWindow : Window
{
    private readonly PeldedexServiceClient _client;
    /// <summary>
    /// Empty until the catalog loads, so filtering before then shows nothing.
    /// </summary>
    private IReadOnlyList<GamePackageCatalogItem> _packages = [];

    internal AddGameServerWindow(PeldedexServiceClient client)
    {
        InitializeComponent();
        _client = client;
        // LoadCatalogAsync catches its own failures, so the async handler doesn't throw them into
        // the UI loop.
        Loaded += async (_, _) => await LoadCatalogAsync();
    }

    /// <summary>The servers already set up, so the gallery can say how many of a game exist.</summary>
    internal IReadOnlyList<ServerProfile> ExistingServers { get; init; } = [];

    /// <summary>Set when the user chose to update Peldedex for a game that needs a newer one.</summary>
    internal bool RequestedPeldedexUpdates { get; private set; }

    /// <summary>
    /// Set only after the service confirmed the add; otherwise it stays null.
    /// </summary>
    internal ServerProfile? AddedProfile { get; private set; }

    /// <summary>A message to show instead of the default one once the server was added.</summary>
    internal string? AddedMessage { get; private set; }

    private GamePackageCatalogItem? SelectedPackage => PackageList.SelectedItem as GamePackageCatalogItem;

    private async Task LoadCatalogAsync()
    {
        BusyProgressBar.Visibility = Visibility.Visible;
        StatusText.Text = "Reading the game list…";
        try
        {
            var catalog = await _client.SendAsync<GamePackageCatalogResult>(PipeOperation.RefreshGamePackages);
            // The token from the first answer goes back with ApplyGamePackageCatalogUpdate, and
            // the reply replaces the catalog that was read first.
            if (GameGalleryRefreshRules.ShouldActivateOnOpen(catalog)
                || GameGalleryRefreshRules.ShouldAutomaticallyActivate(catalog))
            {
                StatusText.Text = "Switching to the latest signed game list…";
                catalog = await _client.SendAsync<ApplyGamePackageCatalogUpdatePayload, GamePackageCatalogResult>(
                    PipeOperation.ApplyGamePackageCatalogUpdate,
                    new ApplyGamePackageCatalogUpdatePayload(catalog.ExpectedUpdateToken!));
            }
            _packages = catalog.Packages;
            // An empty catalog shows the repository's message, which says why it is empty, instead
            // of the general status.
            StatusText.Text = catalog.Packages.Count == 0 ? catalog.RepositoryStatusMessage : catalog.StatusMessage;
            ApplyFilter();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Every failure except running out of memory ends up as status text. The list keeps
            // what it held before, which is empty on the first load.
            StatusText.Text = "The game list could not be read: " + exception.Message;
        }
        finally
        {
            BusyProgressBar.Visibility = Visibility.Collapsed;
        }
    }

    private void ApplyFilter()
    {
        // The filter is taken as an array snapshot, so the list holds only the packages that
        // matched the text at that moment.
        PackageList.ItemsSource = _packages
            .Where(package => GameGallerySearchRules.Matches(
                SearchBox.Text, package.DisplayName, package.Description, package.PackageId))
            .ToArray();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    private void PackageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var package = SelectedPackage;
        // The version check comes first because it both shows the update button and blocks Add,
        // even for a package that could otherwise be added.
        var needsUpdate = package is not null && NeedsNewerPeldedex(package);
        UpdatePeldedexButton.Visibility = needsUpdate ? Visibility.Visible : Visibility.Collapsed;
        AddButton.IsEnabled = package is { CanAdd: true } && !needsUpdate;
        if (package is null)
        {
            DetailText.Text = string.Empty;
            return;
        }
        // Counts the existing servers whose package id matches exactly, compared ordinally.
        var existing = ExistingServers.Count(profile =>
            string.Equals(profile.Package.PackageId, package.PackageId, StringComparison.Ordinal));
        // Each extra line is added only when it applies: the existing-server count when it is
        // nonzero, the version need, and the reason only when the package can't be added and a
        // reason is given.
        DetailText.Text = package.Description
            + (existing == 0 ? string.Empty : $"\n{existing} server(s) of this game already set up.")
            + (needsUpdate ? $"\nThis game needs Peldedex {package.MinimumPeldedexVersion} or newer." : string.Empty)
            + (package.CanAdd || package.CannotAddReason is null ? string.Empty : "\n" + package.CannotAddReason);
    }

    private static bool NeedsNewerPeldedex(GamePackageCatalogItem package) =>
        Version.TryParse(package.MinimumPeldedexVersion, out var minimum)
        && typeof(AddGameServerWindow).Assembly.GetName().Version is { } running
        && running < minimum;

    private void UpdatePeldedexButton_Click(object sender, RoutedEventArgs e)
    {
        RequestedPeldedexUpdates = true;
        // Setting DialogResult closes the dialog, and false tells the caller nothing was added.
        DialogResult = false;
    }

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedPackage is not { } package)
        {
            return;
        }
        // The button stays off while the request runs, so a second click can't add the same game
        // twice. Only a failure turns it back on, because success closes the window.
        AddButton.IsEnabled = false;
        BusyProgressBar.Visibility = Visibility.Visible;
        StatusText.Text = $"Adding {package.DisplayName}…";
        try
        {
            var result = await _client.SendAsync<AddGameServerPayload, AddGameServerResult>(
                PipeOperation.AddGameServer, new AddGameServerPayload(package.PackageId));
            AddedProfile = result.Profile;
            // Closes the dialog with true once AddedProfile holds the new server.
            DialogResult = true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            StatusText.Text = $"{package.DisplayName} was not added: {exception.Message}";
            AddButton.IsEnabled = true;
        }
        finally
        {
            BusyProgressBar.Visibility = Visibility.Collapsed;
        }
    }
}
