/*
 * Lists a game's worlds on this PC and moves them with SaveTransferEngine. The chosen game drives
 * LoadWorlds, which refreshes the Steam lookup in _steam, the world list and, with a host, the
 * server list. The copy-out, put-in and import handlers all read that shared state. They run their
 * work through RunAsync, which disables the window and turns expected failures into status text.
 * Report writes every outcome to the status line and forwards it to the host when there is one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Peldedex.Core.SaveTransfer;

namespace Peldedex.Desktop;

/// <summary>
/// Finds a game's worlds on this PC and moves them through Core's SaveTransfer: copies one out to a
/// transfer zip, or puts a transfer zip in. Opened by the Desktop with its host, it also turns a world into
/// a server import zip and hands that to the host.
/// </summary>
public partial class MoveWorldsWindow : Window
{
    /// <summary>
    /// Null when the window is opened without a host; then the server panel stays hidden, importing
    /// is refused and Report notifies no one.
    /// </summary>
    private readonly IMoveWorldsHost? _host;
    private readonly ClientUserFolders _folders = ClientUserFolders.Current();
    private readonly SaveTransferEngine _engine;
    /// <summary>
    /// Set again on every LoadWorlds and reused by the copy, put-in and import handlers; it stays
    /// null until the first load.
    /// </summary>
    private SteamInstallation? _steam;

    public MoveWorldsWindow(IMoveWorldsHost? host)
    {
        InitializeComponent();
        _host = host;
        _engine = new SaveTransferEngine(_folders);
        ServerPanel.Visibility = host is null ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            // Reading the catalog can fail; the window still opens, with an empty game list and
            // the error in the status line.
            GameList.ItemsSource = ClientTransferCatalog.Games;
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or System.Text.Json.JsonException)
        {
            Report(exception.Message, false);
        }
        if (GameList.Items.Count > 0)
        {
            // Selecting the first game raises SelectionChanged, which loads its worlds.
            GameList.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Falls back to "0" when the assembly has no version; the value is recorded through PullAsync.
    /// </summary>
    private static string ToolVersion =>
        typeof(MoveWorldsWindow).Assembly.GetName().Version?.ToString() ?? "0";

    private ClientTransferDeclaration? Game => GameList.SelectedItem as ClientTransferDeclaration;

    private ClientWorld? SelectedWorld => (WorldList.SelectedItem as WorldItem)?.World;

    private void GameList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => LoadWorlds();

    private void RefreshButton_Click(object sender, RoutedEventArgs e) => LoadWorlds();

    private void LoadWorlds()
    {
        // Cleared first so that with no game selected no stale worlds remain listed.
        WorldList.ItemsSource = null;
        if (Game is not { } game)
        {
            return;
        }
        _steam = SteamLibraryScanner.Find(new WindowsSteamRootSource());
        var worlds = ClientWorldFinder.FindWorlds(game, _folders, _steam);
        WorldList.ItemsSource = worlds.Select(world => new WorldItem(world)).ToArray();
        if (_host is not null)
        {
            ServerList.ItemsSource = _host.ServersFor(game.PackageId);
            // With no servers the index is -1, so nothing is selected and ImportButton_Click
            // reports instead of importing.
            ServerList.SelectedIndex = ServerList.Items.Count > 0 ? 0 : -1;
        }
        StatusText.Text = worlds.Count == 0
            ? $"No {game.DisplayName} worlds were found on this PC."
            : string.Format(CultureInfo.CurrentCulture, "{0} {1} world(s) found on this PC.", worlds.Count, game.DisplayName);
    }

    private async void CopyOutButton_Click(object sender, RoutedEventArgs e)
    {
        if (Game is not { } game || SelectedWorld is not { } world)
        {
            Report("Choose a world first.", null);
            return;
        }
        // Created first so the save dialog can open inside the transfers folder.
        Directory.CreateDirectory(_engine.TransfersFolder);
        var dialog = new SaveFileDialog
        {
            Title = "Copy the world out to a zip",
            Filter = "Zip files (*.zip)|*.zip",
            InitialDirectory = _engine.TransfersFolder,
            FileName = world.Name + ".zip",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The save dialog has already asked before overwriting, so an existing zip is removed
            // and PullAsync starts from no file.
            if (File.Exists(dialog.FileName))
            {
                File.Delete(dialog.FileName);
            }
            var manifest = await _engine.PullAsync(game, world, dialog.FileName, _steam, ToolVersion);
            Report($"\"{manifest.WorldName}\" was copied to {dialog.FileName}.", true);
        });
    }

    private async void PutInButton_Click(object sender, RoutedEventArgs e)
    {
        if (Game is not { } game)
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "Put a world in from a zip",
            Filter = "Zip files (*.zip)|*.zip",
            InitialDirectory = Directory.Exists(_engine.TransfersFolder) ? _engine.TransfersFolder : string.Empty,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        await RunAsync(async () =>
        {
            // The manifest is read before anything else because its world variant decides the push
            // targets; only the first target is used.
            var manifest = SaveTransferArchive.ReadManifest(dialog.FileName);
            var target = _engine.PushTargets(game, _steam, manifest.WorldVariant).FirstOrDefault();
            if (target is null)
            {
                Report($"{game.DisplayName} has no save folder on this PC yet. Start the game once, then try again.", false);
                return;
            }
            var plan = _engine.PlanPush(game, dialog.FileName, target, _steam);
            // Nothing is written until the user accepts the plan text; Cancel leaves the save
            // folder untouched.
            if (MessageBox.Show(this, Describe(plan), "Put the world in", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }
            var result = await _engine.PushAsync(plan);
            Report(result.MovedAsideFolder is null
                ? $"\"{result.WorldName}\" is now in {result.TargetFolder}."
                : $"\"{result.WorldName}\" is now in {result.TargetFolder}. The world it replaced is in {result.MovedAsideFolder}.", true);
            // Reloads so the world just put in shows up in the list.
            LoadWorlds();
        });
    }

    private async void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        // Importing needs the host, because only the host can reach the server.
        if (_host is null || Game is not { } game || SelectedWorld is not { } world || ServerList.SelectedItem is not MoveWorldsServer server)
        {
            Report("Choose a world and a server first.", null);
            return;
        }
        await RunAsync(async () =>
        {
            // Each import gets its own temp folder named by a new GUID, so runs never share or
            // overwrite each other's zips.
            var work = Path.Combine(Path.GetTempPath(), "Peldedex-move-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                var transferZip = Path.Combine(work, "transfer.zip");
                var importZip = Path.Combine(work, "import.zip");
                // The order is fixed: a transfer zip from the world, then an import zip built from
                // it, then the host imports that file.
                await _engine.PullAsync(game, world, transferZip, _steam, ToolVersion);
                await ServerWorldTransfer.MakeImportZipAsync(game, transferZip, importZip);
                await _host.ImportIntoServerAsync(server, game.DisplayName, importZip);
                Report($"\"{world.Name}\" was imported into {server.Name}.", true);
            }
            finally
            {
                // Cleanup errors are swallowed so a locked temp file cannot hide the import result
                // or the exception already in flight.
                try
                {
                    Directory.Delete(work, recursive: true);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        });
    }

    /// <summary>
    /// Builds the confirmation text: the final name and target path, any existing items to be moved
    /// aside (file names only), then each warning as its own paragraph.
    /// </summary>
    private static string Describe(SaveTransferPushPlan plan)
    {
        var text = new StringBuilder()
            .AppendLine(CultureInfo.CurrentCulture, $"\"{plan.Manifest.WorldName}\" goes in as \"{plan.FinalName}\" in:")
            .AppendLine(plan.Target.Path);
        if (plan.MovedAsidePaths.Count > 0)
        {
            text.AppendLine().AppendLine("What already carries that name is moved aside first:");
            foreach (var path in plan.MovedAsidePaths)
            {
                text.AppendLine("  " + Path.GetFileName(path));
            }
        }
        foreach (var warning in plan.Warnings)
        {
            text.AppendLine().AppendLine(warning);
        }
        return text.ToString();
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Disabling the window blocks a second click while the action runs; the finally block
        // enables it again on every path.
        IsEnabled = false;
        try
        {
            await action();
        }
        catch (Exception exception) when (exception is InvalidDataException or InvalidOperationException or IOException
            or UnauthorizedAccessException or NotSupportedException)
        {
            Report(exception.Message, false);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// The succeeded value is true or false for outcomes and null for prompts such as asking for a
    /// choice.
    /// </summary>
    private void Report(string message, bool? succeeded)
    {
        StatusText.Text = message;
        _host?.Notify(message, succeeded);
    }

    /// <summary>One line of the world list.</summary>
    private sealed record WorldItem(ClientWorld World)
    {
        /// <summary>
        /// A world with a problem shows that instead of its size; otherwise bytes are shown as
        /// megabytes (2097152 bytes gives 2.0) with the local write time.
        /// </summary>
        public string Label => World.Problem is { } problem
            ? $"{World.Name}  ({problem})"
            : string.Format(CultureInfo.CurrentCulture, "{0}  ({1:N1} MB, {2:g})", World.Name, World.TotalBytes / 1048576.0, World.LastWriteUtc.ToLocalTime());
    }
}
