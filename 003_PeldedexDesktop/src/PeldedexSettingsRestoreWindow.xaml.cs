/*
 * Lists Peldedex settings backups found on this PC and in offsite locations, reads the chosen one
 * through the service client to show its settings groups, and restores the groups the owner ticks.
 * When the window loads, the backup list fills in two passes, local first and offsite second.
 * Picking a backup or changing the phrase leads to InspectAsync, and ShowGroups turns its result
 * into GroupRow items whose tick changes refresh the Restore button and the no-phrase line.
 * Restore_Click confirms the choice, sends the restore request and hands the outcome to
 * ShowResults. The flags _inspecting, _inspectAgain and _restoring order these requests, and
 * Notify sends feedback to the main window's tile.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Peldedex.Core;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

public sealed partial class PeldedexSettingsRestoreWindow
{
    /// <summary>
    /// Entries built from a file (Source.FileText set) are carried over each time ShowChoices
    /// rebuilds this list; all other entries are rebuilt from the service's answers.
    /// </summary>
    private readonly ObservableCollection<PeldedexSettingsBackupChoice> _choices = [];
    private readonly ObservableCollection<GroupRow> _groups = [];
    private readonly ObservableCollection<ResultRow> _results = [];
    private readonly PeldedexServiceClient _client;
    /// <summary>
    /// Decides whether the first automatic selection is a local backup, made right after the local
    /// listing, or an offsite one, made after the offsite search.
    /// </summary>
    private readonly bool _preferOffsite;
    /// <summary>
    /// Both progress panels are created here and placed into their host controls by the
    /// constructor.
    /// </summary>
    private readonly OperationProgressPanel ListProgress = new() { Visibility = Visibility.Collapsed };
    private readonly OperationProgressPanel WorkProgress = new() { Visibility = Visibility.Collapsed };
    /// <summary>
    /// Holds the last successful inspection. It is null before the first read, after a failed read
    /// and after a restore, and the Restore button and the no-phrase line both depend on it.
    /// </summary>
    private InspectPeldedexSettingsBackupResult? _inspected;
    /// <summary>
    /// These record the choice and phrase sent to the last inspection, not the last one that
    /// succeeded. They are set before the request returns, so the selection and focus handlers
    /// compare against what was asked.
    /// </summary>
    private PeldedexSettingsBackupChoice? _inspectedChoice;
    private string? _inspectedPhrase;
    private bool _inspecting;
    /// <summary>
    /// Set when InspectAsync is called while a read is still running, so the running loop drops its
    /// result and reads again with the current selection and phrase.
    /// </summary>
    private bool _inspectAgain;
    /// <summary>
    /// While true, this blocks inspection, a second restore and closing the window.
    /// </summary>
    private bool _restoring;

    internal PeldedexSettingsRestoreWindow(PeldedexServiceClient client, bool preferOffsite)
    {
        _client = client;
        _preferOffsite = preferOffsite;
        // InitializeComponent must run first, because the named elements used below do not exist
        // until it has.
        InitializeComponent();
        PeldedexWindowChrome.Apply(this);
        ListProgressHost.Content = ListProgress;
        WorkProgressHost.Content = WorkProgress;
        BackupsList.ItemsSource = _choices;
        GroupsList.ItemsSource = _groups;
        ResultsList.ItemsSource = _results;
        // Backups are listed only once the window has loaded, so the list controls and progress
        // hosts are in place.
        Loaded += async (_, _) => await LoadBackupsAsync();
    }

    /// <summary>True if any settings were replaced, so the caller can bring the dashboard's state up to date.</summary>
    public bool RestoredAny { get; private set; }

    /// <summary>
    /// Walks up the owner chain to the first MainWindow, then falls back to the application's main
    /// window. If neither is a MainWindow, the message goes nowhere. A null succeeded marks an
    /// in-progress message.
    /// </summary>
    private void Notify(string message, bool? succeeded)
    {
        for (Window? owner = Owner; owner is not null; owner = owner.Owner)
        {
            if (owner is MainWindow main)
            {
                main.ShowTileFeedback(message, succeeded);
                return;
            }
        }

        (Application.Current?.MainWindow as MainWindow)?.ShowTileFeedback(message, succeeded);
    }

    private async Task LoadBackupsAsync()
    {
        // Backups already saved on this PC answer at once.
        IReadOnlyList<PeldedexSettingsBackupSummary> local = Array.Empty<PeldedexSettingsBackupSummary>();
        try
        {
            // If this fails, local stays empty, the reason goes to the note line, and the offsite
            // search still runs.
            local = (await _client.SendAsync<PeldedexSettingsBackupStatus>(PipeOperation.GetPeldedexSettingsBackupStatus)).Backups;
        }
        catch (Exception exception)
        {
            ListNoteText.Text = "Settings backups on this PC could not be listed: " + exception.Message;
        }

        // The list is shown with local backups only, so they appear before the slower offsite
        // search finishes.
        ShowChoices(local, []);

        if (!_preferOffsite)
        {
            // A local backup is one with neither an offsite target nor file text. Selecting it
            // fires SelectionChanged, so its inspection can start while the offsite search is
            // still running.
            SelectFirst(choice => choice.Source.OffsiteTarget is null && choice.Source.FileText is null);
        }

        // Then the offsite locations.
        ListProgress.Show(OperationProgressPresentationRules.Starting("Looking for settings backups in your offsite locations…"));
        try
        {
            var offsite = await _client.SendAsync<OffsitePeldedexSettingsResult>(PipeOperation.ListOffsitePeldedexSettings);
            // Rebuilding the list keeps the current selection if the rebuilt list still contains
            // that item.
            ShowChoices(local, offsite.Backups);
            OffsiteProblemsText.Text = string.Join(" ", offsite.Problems);
            OffsiteProblemsText.Visibility = offsite.Problems.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception exception)
        {
            OffsiteProblemsText.Text = "Your offsite locations could not be searched: " + exception.Message;
            OffsiteProblemsText.Visibility = Visibility.Visible;
        }
        finally
        {
            ListProgress.Hide();
        }

        // The fallbacks apply only when nothing is selected yet: first an offsite entry if one was
        // preferred, then any entry at all.
        if (BackupsList.SelectedItem is null)
        {
            if (_preferOffsite)
            {
                SelectFirst(choice => choice.Source.OffsiteTarget is not null);
            }

            if (BackupsList.SelectedItem is null)
            {
                SelectFirst(_ => true);
            }
        }

        // This can replace the note about a failed local listing, since both are written to
        // ListNoteText.
        if (_choices.Count == 0)
        {
            ListNoteText.Text = "No settings backups were found. Choose a file, or turn on Peldedex Settings Backup on your old PC.";
        }
    }

    private void ShowChoices(
        IReadOnlyList<PeldedexSettingsBackupSummary> local,
        IReadOnlyList<OffsitePeldedexSettingsBackup> offsite)
    {
        // The selection is saved before Clear, because emptying the items source drops it.
        var selected = BackupsList.SelectedItem as PeldedexSettingsBackupChoice;
        // ToArray copies the file entries before _choices is cleared on the next line.
        var files = _choices.Where(choice => choice.Source.FileText is not null).ToArray();
        _choices.Clear();
        foreach (var file in files)
        {
            _choices.Add(file);
        }

        foreach (var choice in PeldedexSettingsPresentation.Choices(local, offsite))
        {
            _choices.Add(choice);
        }

        if (selected is not null && _choices.Contains(selected))
        {
            BackupsList.SelectedItem = selected;
        }
    }

    /// <summary>
    /// Does nothing when no entry matches, which is why callers check SelectedItem again
    /// afterwards.
    /// </summary>
    private void SelectFirst(Func<PeldedexSettingsBackupChoice, bool> match)
    {
        var choice = _choices.FirstOrDefault(match);
        if (choice is not null)
        {
            BackupsList.SelectedItem = choice;
        }
    }

    private async void BackupsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reselecting the choice that was already inspected, as ShowChoices can do, does not start
        // another read. A null selection is ignored.
        if (BackupsList.SelectedItem is PeldedexSettingsBackupChoice choice && !ReferenceEquals(choice, _inspectedChoice))
        {
            await InspectAsync();
        }
    }

    private void PhraseText_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Editing the phrase clears its problem line so a retry does not show the old one; it is checked again
        // when a ticked group needs it, or when the backup is re-read.
        ShowPhraseProblem(null);
        UpdateNoPhraseLine();
    }

    private async void PhraseText_LostFocus(object sender, RoutedEventArgs e)
    {
        // Retry with a corrected phrase: re-read the backup and ask what still needs it.
        if (_inspectedChoice is not null && !string.Equals(PeldedexSettingsPresentation.Phrase(PhraseText.Text), _inspectedPhrase, StringComparison.Ordinal))
        {
            await InspectAsync();
        }
    }

    /// <summary>
    /// Runs at most one inspection loop at a time. Each pass reads the current selection and
    /// phrase, so a request that arrives mid-read is served by the loop that is already running.
    /// </summary>
    private async Task InspectAsync()
    {
        // No reads during a restore, because the choice and phrase are locked and the groups must
        // not change under the request.
        if (_restoring)
        {
            return;
        }

        if (_inspecting)
        {
            _inspectAgain = true;
            return;
        }

        _inspecting = true;
        try
        {
            // Example: backup A is selected and its read is in flight, then B is selected. The
            // second call only sets _inspectAgain. When A answers, continue jumps to the while
            // test, which is true, so B is read and A's result is never shown.
            do
            {
                _inspectAgain = false;
                if (BackupsList.SelectedItem is not PeldedexSettingsBackupChoice choice)
                {
                    // With nothing selected, the loop ends and the groups from the last read stay
                    // on screen; finally still clears _inspecting.
                    return;
                }

                var phrase = PeldedexSettingsPresentation.Phrase(PhraseText.Text);
                _inspectedChoice = choice;
                _inspectedPhrase = phrase;
                // Because _inspecting is true, this disables Restore for as long as the request
                // runs.
                UpdateRestoreButton();
                try
                {
                    var result = await WorkProgress.RunRequestAsync<InspectPeldedexSettingsBackupPayload, InspectPeldedexSettingsBackupResult>(
                        _client,
                        PipeOperation.InspectPeldedexSettingsBackup,
                        new InspectPeldedexSettingsBackupPayload(choice.Source, phrase));
                    if (_inspectAgain)
                    {
                        continue;
                    }

                    ShowGroups(result);
                    ShowPhraseProblem(result.PhraseProblem);
                }
                catch (Exception exception)
                {
                    if (_inspectAgain)
                    {
                        continue;
                    }

                    // A failed read clears the groups and _inspected, so Restore stays disabled
                    // and the error is shown in place of the backup's date line.
                    _inspected = null;
                    _groups.Clear();
                    GroupsPanel.Visibility = Visibility.Visible;
                    MadeText.Text = exception.Message;
                    MadeText.Foreground = (System.Windows.Media.Brush)FindResource("BadBrush");
                    NoPhraseText.Visibility = Visibility.Collapsed;
                    Notify("The settings backup could not be opened: " + exception.Message, false);
                }
            }
            while (_inspectAgain);
        }
        finally
        {
            _inspecting = false;
            UpdateRestoreButton();
        }
    }

    private void ShowGroups(InspectPeldedexSettingsBackupResult result)
    {
        _inspected = result;
        // Only ticks the owner changed by hand are carried over, keyed by group id. Every other
        // group takes TickedByDefault, so a re-read after a phrase change does not undo a
        // deliberate choice.
        var kept = _groups.Where(row => row.UserChanged).ToDictionary(row => row.Id, row => row.Ticked, StringComparer.Ordinal);
        _groups.Clear();
        foreach (var group in result.Groups)
        {
            var row = new GroupRow(group, kept.TryGetValue(group.Id, out var ticked) ? ticked : group.TickedByDefault);
            // Any tick change refreshes whether Restore is allowed and which ticked groups the
            // phrase cannot open.
            row.PropertyChanged += (_, _) =>
            {
                UpdateRestoreButton();
                UpdateNoPhraseLine();
            };
            _groups.Add(row);
        }

        // The date line is worded relative to today. ClearValue removes the error colour a failed
        // read may have set.
        MadeText.Text = PeldedexSettingsPresentation.Made(result, DateTime.Today);
        MadeText.ClearValue(TextBlock.ForegroundProperty);
        GroupsPanel.Visibility = Visibility.Visible;
        // Results from an earlier restore are hidden so the new groups and the Restore button show
        // again.
        ResultsPanel.Visibility = Visibility.Collapsed;
        RestoreButton.Visibility = Visibility.Visible;
        UpdateNoPhraseLine();
    }

    private void UpdateNoPhraseLine()
    {
        if (_inspected is null)
        {
            NoPhraseText.Visibility = Visibility.Collapsed;
            return;
        }

        var hasPhrase = PeldedexSettingsPresentation.Phrase(PhraseText.Text) is not null;
        // Works out which ticked groups cannot have their secrets opened, given whether a phrase
        // was typed and whether it opens this backup. Empty text hides the line.
        var unopened = PeldedexSettingsPresentation.WithoutSecrets(_groups.Where(row => row.Ticked).Select(row => row.Group), hasPhrase, _inspected.PhraseOpens);
        NoPhraseText.Text = PeldedexSettingsPresentation.NoPhraseLine(unopened, hasPhrase);
        NoPhraseText.Visibility = NoPhraseText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowPhraseProblem(string? problem)
    {
        PhraseProblemText.Text = problem ?? string.Empty;
        PhraseProblemText.Visibility = problem is null ? Visibility.Collapsed : Visibility.Visible;
        if (problem is null)
        {
            PhraseText.ClearValue(Control.BorderBrushProperty);
        }
        else
        {
            PhraseText.BorderBrush = (System.Windows.Media.Brush)FindResource("BadBrush");
        }
    }

    /// <summary>
    /// Restore is allowed only when the window is idle, a read succeeded and at least one group is
    /// ticked.
    /// </summary>
    private void UpdateRestoreButton() =>
        RestoreButton.IsEnabled = !_restoring && !_inspecting && _inspected is not null && _groups.Any(row => row.Ticked);

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        // These checks repeat the button's own rule, and _inspectedChoice is null after
        // ShowResults.
        if (_restoring || _inspecting || _inspectedChoice is not { } choice)
        {
            return;
        }

        var ticked = _groups.Where(row => row.Ticked).ToArray();
        if (ticked.Length == 0)
        {
            return;
        }

        if (!DsmDialogWindow.Confirm(
                this,
                "Restore Peldedex settings",
                "Restore the ticked settings?",
                string.Join(", ", ticked.Select(row => DesktopLanguage.Translate(row.Name))) + ".\n\nThese replace the same settings on this PC. Server worlds and game files are not changed.",
                "Restore",
                kind: DsmDialogKind.Warning))
        {
            return;
        }

        // The list, file button and phrase are locked so the choice and phrase cannot change while
        // the request runs. The phrase box is made read-only, not disabled.
        _restoring = true;
        UpdateRestoreButton();
        BackupsList.IsEnabled = false;
        ChooseFileButton.IsEnabled = false;
        PhraseText.IsReadOnly = true;
        Notify("Restoring Peldedex settings…", null);
        try
        {
            var result = await WorkProgress.RunRequestAsync<RestorePeldedexSettingsPayload, RestorePeldedexSettingsResult>(
                _client,
                PipeOperation.RestorePeldedexSettingsBackup,
                new RestorePeldedexSettingsPayload(choice.Source, PeldedexSettingsPresentation.Phrase(PhraseText.Text), ticked.Select(row => row.Id).ToArray()));
            // If the service rejects the phrase, nothing was restored: RestoredAny stays false and
            // the groups stay on screen for a retry.
            if (result.PhraseProblem is { } problem)
            {
                ShowPhraseProblem(problem);
                Notify("Peldedex settings were not restored: " + problem, false);
                return;
            }

            // This is set whenever the service answers without a phrase problem, even if some
            // groups failed.
            RestoredAny = true;
            ShowResults(result);
            var (message, succeeded) = PeldedexSettingsPresentation.Restored(result);
            Notify(message, succeeded);
        }
        catch (Exception exception)
        {
            MadeText.Text = exception.Message;
            MadeText.Foreground = (System.Windows.Media.Brush)FindResource("BadBrush");
            Notify("Peldedex settings were not restored: " + exception.Message, false);
        }
        finally
        {
            // Inputs are unlocked whatever happened, so a failed restore can be retried.
            _restoring = false;
            BackupsList.IsEnabled = true;
            ChooseFileButton.IsEnabled = true;
            PhraseText.IsReadOnly = false;
            UpdateRestoreButton();
        }
    }

    /// <summary>
    /// Switches the window to the results view and forgets the inspected backup. Restore is then
    /// hidden, and picking a backup again starts a fresh read.
    /// </summary>
    private void ShowResults(RestorePeldedexSettingsResult result)
    {
        _results.Clear();
        foreach (var group in result.Groups)
        {
            var (glyph, brush) = PeldedexSettingsPresentation.OutcomeMark(group.Outcome);
            // The outcome names a brush resource key, which is looked up in the window's
            // resources.
            _results.Add(new ResultRow(group.Name, PeldedexSettingsPresentation.OutcomeText(group.Outcome, group.Note), glyph, (System.Windows.Media.Brush)FindResource(brush)));
        }

        GroupsPanel.Visibility = Visibility.Collapsed;
        ResultsPanel.Visibility = Visibility.Visible;
        PhraseAdoptedText.Text = result.PhraseAdopted ? "This PC now uses the same restore phrase." : string.Empty;
        PhraseAdoptedText.Visibility = result.PhraseAdopted ? Visibility.Visible : Visibility.Collapsed;
        HeadingText.Text = "Peldedex settings restored";
        _inspected = null;
        _inspectedChoice = null;
        // Clearing the selection fires SelectionChanged with no item, which the handler ignores.
        BackupsList.SelectedItem = null;
        RestoreButton.Visibility = Visibility.Collapsed;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The window cannot be closed while a restore is in flight.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_restoring)
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// One line in the results list: group name, outcome text, and the glyph and brush marking the
    /// outcome.
    /// </summary>
    internal sealed record ResultRow(string Name, string Outcome, string Glyph, System.Windows.Media.Brush Brush);

    /// <summary>One settings group shown in the restore list. The ticks are row-level UI state.</summary>
    internal sealed class GroupRow(PeldedexSettingsGroupChoice group, bool ticked) : INotifyPropertyChanged
    {
        private bool _ticked = ticked;

        public PeldedexSettingsGroupChoice Group { get; } = group;

        public string Id => Group.Id;

        public string Name => Group.Name;

        public string Description => Group.Description;

        /// <summary>
        /// An empty lock text hides the lock mark.
        /// </summary>
        public string Lock => PeldedexSettingsPresentation.GroupLock(Group);

        public Visibility LockVisibility => Lock.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        public string Warning => Group.Warning ?? string.Empty;

        public Visibility WarningVisibility => string.IsNullOrWhiteSpace(Group.Warning) ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>True once the owner ticked or cleared the group by hand, so a re-read keeps their choice.</summary>
        public bool UserChanged { get; private set; }

        /// <summary>
        /// Setting the same value returns early, so UserChanged and the change notification follow
        /// only real changes.
        /// </summary>
        public bool Ticked
        {
            get => _ticked;
            set
            {
                if (_ticked == value)
                {
                    return;
                }

                _ticked = value;
                UserChanged = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ticked)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
