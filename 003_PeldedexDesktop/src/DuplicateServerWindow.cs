/*
 * Collects the choices for copying an existing server (new name, ports, where the world comes
 * from, whether settings and mods are copied, whether it gets its own game files), checks them
 * against the catalog's names and port reservations, and then sends one DuplicateGameServer
 * request to the service. The name and port editors both call RefreshValidation on every change,
 * and the Duplicate button stays off until _loaded, _package and _catalog are set and no run is
 * active. While the request runs, the window asks the service for its activity report once a
 * second to move the progress bar. Closing the window cancels _lifetime, which stops the polling
 * but does not abandon the request.
 */
using System.IO;
using System.Windows;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

// <summary>
// Makes another server from a running one: its own ports, its own world, its own
// backups and, when it is not sharing, its own copy of the game it was built from.
// </summary>
// <remarks>
// The service does the reserving and the copying; this window only gathers the
// choices and reports what the operations stream says.
// </remarks>
public partial class DuplicateServerWindow : Window
{
    /// <summary>
    /// How long each wait in the progress loop lasts; the wait ends sooner if the request completes
    /// first.
    /// </summary>
    private static readonly TimeSpan ProgressPoll = TimeSpan.FromSeconds(1);

    private readonly PeldedexServiceClient _client;
    private readonly ServerProfile _source;
    private readonly string _gameName;
    private readonly ServerManagementDetailsResult? _details;
    /// <summary>
    /// Cancelled by the Closed handler. Once cancelled, the progress loop stops waiting on the
    /// timer, and the window no longer sets DialogResult or shows the failure dialog.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The server name is stored in this editor under the key "peldedex:server-name", which
    /// TypedName reads.
    /// </summary>
    private readonly GamePackageSetupEditor _nameEditor;
    private readonly GamePackageSetupEditor _portEditor;

    private GamePackageCatalogResult? _catalog;
    private GamePackageCatalogItem? _package;
    private DateTimeOffset? _latestBackupUtc;
    private bool _loaded;
    /// <summary>
    /// Set for the length of a run. It makes RefreshValidation bail out, and it makes
    /// Window_Closing ask before closing.
    /// </summary>
    private bool _running;

    internal DuplicateServerWindow(
        PeldedexServiceClient client,
        ServerProfile source,
        string gameName,
        ServerManagementDetailsResult? details)
    {
        InitializeComponent();
        PeldedexWindowChrome.Apply(this);
        NativeDialogPlacement.Attach(this);
        _client = client;
        _source = source;
        _gameName = gameName;
        _details = details;
        _nameEditor = new GamePackageSetupEditor(NamePanel);
        _portEditor = new GamePackageSetupEditor(PortFieldsPanel);
        _nameEditor.Changed += RefreshValidation;
        _portEditor.Changed += RefreshValidation;
        Title = $"Duplicate {source.DisplayName} — Peldedex";
        HeadingText.Text = $"Duplicate {source.DisplayName}";
        IntroText.Text = $"Makes another {gameName} server with its own tile, ports, world, backups and copy of the game files.";
        // The backup option starts with no backup details and is checked, so World is LatestBackup
        // until the user picks another option.
        WorldBackupOption.Content = DuplicateServerPresentation.LatestBackupOption(null, null);
        WorldBackupOption.IsChecked = true;
        Loaded += Window_Loaded;
        Closed += (_, _) => _lifetime.Cancel();
    }

    // <summary>The imported server, once the duplicate is registered.</summary>
    internal ServerProfile? CreatedProfile { get; private set; }

    // <summary>What the service says happened.</summary>
    internal string? ResultMessage { get; private set; }

    /// <summary>
    /// Turns InvalidOperationException, IOException and TimeoutException into null; any other
    /// exception still propagates. The class constraint is what allows null as the result.
    /// </summary>
    private static async Task<T?> TryAsync<T>(Func<Task<T>> call) where T : class
    {
        try
        {
            return await call();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
            return null;
        }
    }

    private Task<ServerBackupCatalogResult> GetBackupsAsync() =>
        _client.SendAsync<ServerIdPayload, ServerBackupCatalogResult>(PipeOperation.GetServerBackups, new ServerIdPayload(_source.Id), default);

    private Task<ServerModsResult> GetModsAsync() =>
        _client.SendAsync<ServerIdPayload, ServerModsResult>(PipeOperation.GetServerMods, new ServerIdPayload(_source.Id), default);

    private bool ItemIsServer(GamePackageCatalogItem item) =>
        string.Equals(item.PackageId, _source.Package.PackageId, StringComparison.Ordinal);

    private static long? FreeBytes()
    {
        try
        {
            var path = PeldedexPaths.Discover(AppContext.BaseDirectory).DataDirectory;
            // Reports free space on the drive that holds the data directory. The full path is
            // resolved first so that GetPathRoot works on a relative path. Any failure gives null,
            // which means the free space is unknown.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// While the game-files panel is hidden this counts as true, and only a visible panel lets the
    /// radio button decide. The request still sends false for a hidden panel (see the payload
    /// below).
    /// </summary>
    private bool OwnGameFiles => GameFilesPanel.Visibility == Visibility.Visible
        ? OwnGameFilesOption.IsChecked == true : true;

    private void GameFilesOption_Checked(object sender, RoutedEventArgs e)
    {
        RefreshGameFilesText();
    }

    private void RefreshGameFilesText()
    {
        // Checked events can fire during InitializeComponent, before the named elements exist or
        // before a package is known, so the method returns early in that case.
        if (GameFilesText is null || GameFilesNoteText is null || _package is null)
        {
            return;
        }

        // True only when the package has a Steam app id above zero and the source's details say it
        // is Installed. A null id or missing details gives false.
        var sharesInstall = _package.SteamAppId is > 0u
            && _details?.Package.InstallationState == GamePackageInstallationState.Installed;
        var showing = GameFilesPanel.Visibility == Visibility.Visible;
        GameFilesNoteText.Text = showing ? DuplicateServerPresentation.GameFilesNote(OwnGameFiles) : string.Empty;
        // When the source shares game files, the size shown is the package's estimated required
        // bytes; otherwise it is the source's installed size. Both are null if there are no
        // details.
        GameFilesText.Text = showing && !OwnGameFiles ? string.Empty : DuplicateServerPresentation.GameFilesSentence(
            _source.DisplayName,
            sharesInstall,
            _details?.SharesGameFiles == true ? _package.EstimatedRequiredDiskBytes : _details?.Package.InstalledSizeBytes,
            FreeBytes());
    }

    /// <summary>
    /// Now is checked first, then New, and Latest backup is the fallback. Even with no option
    /// checked, the result is LatestBackup.
    /// </summary>
    private DuplicateWorldChoice World => WorldNowOption.IsChecked == true
        ? DuplicateWorldChoice.CurrentWorld
        : WorldNewOption.IsChecked == true ? DuplicateWorldChoice.NewWorld : DuplicateWorldChoice.LatestBackup;

    private void WorldOption_Checked(object sender, RoutedEventArgs e)
    {
        // This also fires during InitializeComponent, before WorldNoteText is assigned.
        if (WorldNoteText is null)
        {
            return;
        }

        WorldNoteText.Text = DuplicateServerPresentation.WorldNote(World, _source.DisplayName);
    }

    private string TypedName => _nameEditor.RawValues.TryGetValue("peldedex:server-name", out var value)
        ? value : string.Empty;

    private void RefreshValidation()
    {
        // The button is turned off first so that every early return leaves it disabled; only the
        // last line turns it on.
        DuplicateButton.IsEnabled = false;
        if (!_loaded || _package is null || _catalog is null || _running)
        {
            return;
        }

        // The name is checked before the ports, so only one problem is shown at a time, and a name
        // problem comes first.
        var nameProblem = DuplicateServerPresentation.NameProblem(TypedName, _catalog.ServerNamesInUse);
        if (nameProblem is not null)
        {
            StatusText.Text = nameProblem;
            return;
        }

        // No reservation reading is not an empty one: Peldedex says it is unverified
        // and leaves the button off.
        if (_catalog.SetupPortReservations is not { } reservations)
        {
            StatusText.Text = "Configured ports are not verified. Refresh the Gallery before duplicating.";
            return;
        }

        var fields = DuplicateServerPresentation.PortFields(_package);
        // The raw port values are checked against the ports reserved by other servers. Every issue
        // is marked in the editor, but the status line shows only the first one.
        var issues = GameSetupPortPolicy.Validate(fields, _portEditor.RawValues, reservations);
        _portEditor.SetPortIssues(issues);
        if (issues.Count > 0)
        {
            StatusText.Text = issues[0].Message;
            return;
        }

        try
        {
            // A second check that catches values the policy accepted but the editor cannot parse.
            // Its result is thrown away here and read again on click.
            _portEditor.ReadAndValidate(fields);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            StatusText.Text = ex.Message;
            return;
        }

        StatusText.Text = "Ports are clear of your other servers. The new server is stopped until you start it.";
        DuplicateButton.IsEnabled = true;
    }

    private async void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the guard so that a second click, or a click during a run, does nothing.
        if (_running || _package is null || !DuplicateButton.IsEnabled)
        {
            return;
        }

        IReadOnlyDictionary<string, string> chosen;
        try
        {
            chosen = _portEditor.ReadAndValidate(DuplicateServerPresentation.PortFields(_package));
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        {
            StatusText.Text = ex.Message;
            return;
        }

        // The name is trimmed only here; NameProblem was given the untrimmed text.
        var name = TypedName.Trim();
        var request = new DuplicateGameServerPayload(
            _source.Id,
            name,
            World,
            CopySettingsOption.IsChecked == true,
            CopyModsOption.Visibility == Visibility.Visible && CopyModsOption.IsChecked == true,
            chosen,
            GameFilesPanel.Visibility == Visibility.Visible && OwnGameFiles);

        // Set before sending so that any editor change during the run stops in RefreshValidation,
        // and so that closing asks first.
        _running = true;
        DuplicateButton.IsEnabled = false;
        CancelButton.Content = "Hide";
        FormPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressHeadingText.Text = DuplicateServerPresentation.ProgressHeading(_source.DisplayName);
        ProgressFooterText.Text = DuplicateServerPresentation.ProgressFooter(_source.DisplayName);
        StatusText.Text = $"Making {name} from {_source.DisplayName}…";
        // A percent of 0 shows an indeterminate bar with no percent text until the first report
        // arrives.
        SetProgress($"Making {name} from {_source.DisplayName}", 0);

        try
        {
            var operation = _client.SendAsync<DuplicateGameServerPayload, DuplicateGameServerResult>(
                PipeOperation.DuplicateGameServer, request, default);
            // Each pass waits for either the request or a one-second delay. If the window has
            // closed, the delay is cancelled and the loop breaks, but the await that follows still
            // waits for the service's answer.
            while (!operation.IsCompleted)
            {
                await Task.WhenAny(operation, Task.Delay(ProgressPoll, _lifetime.Token));
                if (_lifetime.IsCancellationRequested)
                {
                    break;
                }

                if (!operation.IsCompleted)
                {
                    await PollProgressAsync();
                }
            }

            // Rethrows any failure from the request, which then goes to the catch below.
            var result = await operation;
            CreatedProfile = result.Profile;
            ResultMessage = result.Message;
            CompleteSteps();
            SetProgress(result.Message, 100);
            StatusText.Text = result.Message;
            if (!_lifetime.IsCancellationRequested)
            {
                DialogResult = true;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException or OperationCanceledException)
        {
            // _running is cleared before RefreshValidation so that the check runs again and the
            // form can be retried.
            _running = false;
            StatusText.Text = DuplicateServerPresentation.FailedToast(_source.DisplayName, ex.Message);
            ProgressPanel.Visibility = Visibility.Collapsed;
            FormPanel.Visibility = Visibility.Visible;
            CancelButton.Content = "Cancel";
            RefreshValidation();
            // The failure dialog appears only while the window is still open; after a close, only
            // the status text is updated.
            if (!_lifetime.IsCancellationRequested)
            {
                DsmDialogWindow.ShowMessage(this, "Duplicate server", $"{_source.DisplayName} was not duplicated", ex.Message, DsmDialogKind.Danger);
            }
        }
    }

    private async Task PollProgressAsync()
    {
        try
        {
            // A failed poll is ignored; the next tick tries again and the bar keeps its last
            // value.
            var report = await _client.SendAsync<PeldedexActivityReportResult>(PipeOperation.GetPeldedexActivity, default);
            // Progress gives null when the report has nothing for this source, and the bar is then
            // left unchanged.
            if (DuplicateServerPresentation.Progress(report.Activities, _source.Id) is { } progress)
            {
                SetProgress(progress.Item1, progress.Item2);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException)
        {
        }
    }

    private void SetProgress(string step, int percent)
    {
        // Zero or negative values show an indeterminate bar with blank percent text; 100 is what
        // the finished result uses.
        ProgressBar.IsIndeterminate = percent <= 0;
        ProgressBar.Value = percent;
        ProgressPercentText.Text = percent <= 0 ? string.Empty : DuplicateServerPresentation.OverallPercent(percent);
        var label = StepLabel(step);
        StepsTrail.Report(label);
    }

    private void CompleteSteps()
    {
        StepsTrail.Complete();
    }

    // <summary>
    // The activity step is a summary ("Copy the game · 02:11"); the trail wants
    // the step on its own, because the elapsed time is not a step.
    // </summary>
    internal static string StepLabel(string step)
    {
        // For example, "Copy the game · 02:11" gives "Copy the game". A step with no marker, or
        // one that starts with the marker (index 0), is returned unchanged.
        var marker = step.IndexOf(" · ", StringComparison.Ordinal);
        return marker > 0 ? step[..marker] : step;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // During a run, Close goes through Window_Closing, which asks whether to keep the work
        // going in the background.
        Close();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Past the copy the service keeps going even if this window closes — the
        // Operations Center says so, and the sidebar shows the new server when it
        // is ready — so leaving is only a question while it is still running.
        if (!_running || CreatedProfile is not null)
        {
            return;
        }

        // If the user does not confirm hiding the window, the close is cancelled and the progress
        // view stays open.
        if (!DsmDialogWindow.Confirm(
            this,
            "Duplicate server",
            "Keep duplicating in the background?",
            "Peldedex Service keeps making the new server. Its progress stays in the Operations Center and the new server appears in the sidebar when it is ready.",
            "Hide this window",
            DsmDialogKind.Info,
            "Keep watching",
            true))
        {
            e.Cancel = true;
        }
    }
}
