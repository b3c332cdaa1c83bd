/*
 * Shows and saves the in-game warning settings, an on/off switch and a lead time in minutes,
 * together with the servers that can warn their players. A 60-second timer runs only while the
 * card is loaded and fetches status, which Render applies. Edits to the switch or the lead time
 * call SaveAsync, which sends the settings and renders the status that comes back. The _rendering
 * flag marks control changes made by code so they start no save, and _saveGate lets one save run
 * at a time and tells Render whether a save is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;

namespace Peldedex.Desktop;

public partial class PlayerWarningsCard
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly PeldedexServiceClient _client = DesktopServiceClients.Create();
    /// <summary>
    /// Render also reads it: a CurrentCount of 0 means a save is running, so the fields are left as
    /// they are.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// False until the first successful render fills the controls; until then no change is saved.
    /// </summary>
    private bool _fieldsLoaded;
    private bool _rendering;
    /// <summary>
    /// The joined form of the last rendered server list, kept so an unchanged list does not rebuild
    /// its rows on every tick.
    /// </summary>
    private string? _serversSignature;

    public PlayerWarningsCard()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    private async void Card_Loaded(object sender, RoutedEventArgs e)
    {
        _timer.Start();
        await RefreshAsync();
    }

    private void Card_Unloaded(object sender, RoutedEventArgs e) => _timer.Stop();

    private async Task RefreshAsync()
    {
        // Ticks that arrive after the card is unloaded do nothing.
        if (!IsLoaded) return;
        try
        {
            var status = await _client.SendAsync<PlayerWarningStatusResult>(PipeOperation.GetPlayerWarningStatus);
            Render(status);
        }
        catch (Exception)
        {
            WarningsStateText.Text = "In-game warning settings are unavailable until the matching Peldedex Service is ready. Game controls are independent.";
            WarningsStateText.Visibility = Visibility.Visible;
            // With the service unavailable the controls are disabled so no save is attempted; the
            // next successful refresh turns them back on.
            SetEnabled(false);
        }
    }

    private void Render(PlayerWarningStatusResult status)
    {
        var settings = status.Settings;
        // The first load seeds the fields; afterwards a refresh leaves the
        // controls alone while the administrator is changing one of them.
        if (!_fieldsLoaded || (_saveGate.CurrentCount == 1 && !WarningsLeadComboBox.IsKeyboardFocusWithin && SavedField.GetSavedValue(WarningsLeadComboBox) == SavedField.Read(WarningsLeadComboBox)))
        {
            _rendering = true;
            try
            {
                // Assigning only when the value differs avoids raising change events for an
                // unchanged switch.
                if (WarningsEnabledToggle.IsChecked != settings.Enabled) WarningsEnabledToggle.IsChecked = settings.Enabled;
                SelectLead(settings.LeadMinutes);
            }
            finally
            {
                _rendering = false;
            }
            SavedField.Acknowledge(WarningsLeadComboBox);
            _fieldsLoaded = true;
        }
        var anyCanWarn = PlayerWarningsPresentation.AnyCanWarn(status);
        WarningsSwitchPanel.Visibility = anyCanWarn ? Visibility.Visible : Visibility.Collapsed;
        // This text appears only when servers exist but none can warn; with no servers the state
        // text below explains instead.
        WarningsNoneText.Visibility = !anyCanWarn && status.Servers.Count != 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowOptions(anyCanWarn);
        RenderServers(PlayerWarningsPresentation.ListedServers(status));
        WarningsStateText.Text = status.Servers.Count == 0 ? "No game servers are set up yet." : string.Empty;
        WarningsStateText.Visibility = status.Servers.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        SetEnabled(true);
    }

    private void RenderServers(IReadOnlyList<PlayerWarningServer> servers)
    {
        // For example, one server yields the line "id|Name|Game|True|detail" with the id as 32 hex
        // digits without dashes; a change to any of these parts alters the signature and rebuilds
        // every row.
        var signature = string.Join("\n", servers.Select(server => $"{server.ProfileId:N}|{server.DisplayName}|{server.GameName}|{server.CanWarn}|{server.Detail}"));
        if (signature == _serversSignature) return;
        _serversSignature = signature;
        WarningsServersPanel.Children.Clear();
        foreach (var server in servers)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            row.Children.Add(new TextBlock { Text = PlayerWarningsPresentation.ServerLabel(server) + ":", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 6, 0) });
            row.Children.Add(new TextBlock { Text = server.Detail, TextWrapping = TextWrapping.Wrap, Foreground = (System.Windows.Media.Brush)FindResource(server.CanWarn ? "TextBrush" : "MutedBrush") });
            WarningsServersPanel.Children.Add(row);
        }
    }

    /// <summary>The warning options (lead time and times) appear only while the
    /// switch is on and at least one server is warned; otherwise the switch
    /// alone stands as the whole choice.</summary>
    private void ShowOptions(bool anyCanWarn)
    {
        WarningsOptionsPanel.Visibility = anyCanWarn && WarningsEnabledToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The times line is refreshed on each call so it always matches the current lead
        // selection.
        WarningsTimesText.Text = PlayerWarningsPresentation.TimesLine(SelectedLead());
    }

    /// <summary>
    /// The switch panel is visible exactly when some server can warn, so its visibility serves as
    /// that flag here.
    /// </summary>
    private void WarningsEnabledToggle_Changed(object sender, RoutedEventArgs e) => ShowOptions(WarningsSwitchPanel.Visibility == Visibility.Visible);

    private void SetEnabled(bool ready)
    {
        WarningsEnabledToggle.IsEnabled = ready;
        WarningsLeadComboBox.IsEnabled = ready;
    }

    /// <summary>
    /// The tag must be plain digits, since NumberStyles.None rejects signs and spaces; no selection
    /// or a tag such as "-5" gives 10 minutes, while "15" gives 15.
    /// </summary>
    private int SelectedLead() => WarningsLeadComboBox.SelectedItem is ComboBoxItem { Tag: string tag } && int.TryParse(tag, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minutes) ? minutes : 10;

    private void SelectLead(int minutes)
    {
        // A saved lead that is not one of the offered choices is still shown
        // and kept: Peldedex never silently rewrites a choice it did not offer.
        var tag = minutes.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Items are matched by their invariant-culture tag, so 7 minutes looks for the tag "7".
        var existing = WarningsLeadComboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(candidate => candidate.Tag as string == tag);
        if (existing is null)
        {
            existing = new ComboBoxItem { Content = PlayerWarningsPresentation.LeadChoice(minutes), Tag = tag };
            // An item added here stays in the list, so later refreshes find it again.
            WarningsLeadComboBox.Items.Add(existing);
        }
        // Reassigning only on a change avoids a needless SelectionChanged event.
        if (!ReferenceEquals(WarningsLeadComboBox.SelectedItem, existing)) WarningsLeadComboBox.SelectedItem = existing;
    }

    /// <summary>
    /// Passing fromToggle as true makes a failed save flip the switch back.
    /// </summary>
    private async void WarningsSetting_Changed(object sender, RoutedEventArgs e) => await SaveAsync(fromToggle: true);

    private async void WarningsLead_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_rendering || !_fieldsLoaded) return;
        // The times line updates before the save, so it follows the selection even when saving
        // fails.
        WarningsTimesText.Text = PlayerWarningsPresentation.TimesLine(SelectedLead());
        await SaveAsync(fromToggle: false);
    }

    private async Task SaveAsync(bool fromToggle)
    {
        // Changes made by code, and any change before the first load, are not saved.
        if (_rendering || !_fieldsLoaded) return;
        // Saves queue rather than overlap, and each one reads the controls after its wait, so a
        // queued save carries the latest choice.
        await _saveGate.WaitAsync();
        try
        {
            var settings = new PlayerWarningSettings { Enabled = WarningsEnabledToggle.IsChecked == true, LeadMinutes = SelectedLead() };
            var status = await _client.SendAsync<PlayerWarningSettings, PlayerWarningStatusResult>(PipeOperation.SavePlayerWarningSettings, settings);
            // A successful save clears any earlier inline error.
            ShowInline(null);
            // The service clamps the lead into its own limits; acknowledge only a
            // value it did not have to adjust.
            if (SelectedLead() == status.Settings.LeadMinutes) SavedField.Acknowledge(WarningsLeadComboBox);
            // Render runs while the gate is still held, so CurrentCount is 0 and the switch and
            // lead stay as they are; only the server list, visibility and state text update.
            Render(status);
            Notify(PlayerWarningsPresentation.SavedMessage(status.Settings.Enabled), true);
        }
        catch (Exception exception)
        {
            var reason = Reason(exception);
            ShowInline($"Not saved: {reason}");
            if (fromToggle)
            {
                _rendering = true;
                // The switch goes back to its previous state under _rendering, so the revert
                // starts no further save.
                try { WarningsEnabledToggle.IsChecked = WarningsEnabledToggle.IsChecked != true; } finally { _rendering = false; }
            }
            else
            {
                // The lead keeps its chosen value, but its saved value is cleared because the
                // service did not store it.
                SavedField.SetSavedValue(WarningsLeadComboBox, null);
            }
            Notify($"In-game warning settings were not saved: {reason}", false);
        }
        finally
        {
            // Releasing in finally means a failed save does not block later ones.
            _saveGate.Release();
        }
    }

    /// <summary>
    /// Only an InvalidOperationException's message is passed on; any other failure gets general
    /// advice.
    /// </summary>
    private static string Reason(Exception exception) => exception is InvalidOperationException operation ? operation.Message : "Peldedex could not complete this. Check that Peldedex Service is running and try again.";

    private void Notify(string message, bool succeeded)
    {
        // If the card is in no MainWindow, and the application's main window is not one either,
        // the message is dropped.
        if ((Window.GetWindow(this) as MainWindow ?? Application.Current?.MainWindow as MainWindow) is { } window) window.ReportCardResult(message, succeeded);
    }

    private void ShowInline(string? message)
    {
        WarningsValidationText.Text = message ?? string.Empty;
        // Null and empty messages both hide the inline text.
        WarningsValidationText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
    }
}
