/*
 * Code-behind for a WPF resource dictionary of server tile templates: each event handler finds the
 * server card view model behind the control that raised the event and forwards the action to the
 * shared GameServersViewModel. A card is found either from the sender's own DataContext or, for
 * per-setting rows whose DataContext is a TileSettingViewModel, by walking up the visual tree.
 * Every path goes through the static Host, so it must be assigned before any handler can act;
 * while it is null the handlers silently do nothing. Log and player-activity panel events are
 * passed straight to the host.
 */
using Peldedex.Core.Packages;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
namespace Peldedex.Desktop;

public partial class ServerTileTemplates : ResourceDictionary
{
    public ServerTileTemplates()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Static, so one host serves every instance of this dictionary and every tile built from its
    /// templates.
    /// </summary>
    internal static IServerTemplateHost Host { get; set; }

    /// <summary>
    /// Read on every access, so the handlers always use the host's current servers view model and
    /// get null while Host is unset.
    /// </summary>
    static GameServersViewModel? Servers => Host?.Servers;

    static ServerCardViewModel? Card(object sender)
    {
        // Yields the card only when the sender is a FrameworkElement whose DataContext is a
        // ServerCardViewModel; any other sender gives null, which makes the callers return without
        // acting.
        return sender is FrameworkElement { DataContext: ServerCardViewModel entry } ? entry : null;
    }

    static T? FindAncestorDataContext<T>(DependencyObject? element) where T : class
    {
        // Starts at the element itself and climbs visual parents, returning the first DataContext
        // of type T, so the nearest match wins. For a setting TextBox bound to a
        // TileSettingViewModel, the climb passes that row and stops at the first ancestor bound to
        // a ServerCardViewModel.
        for (var current = element; current is not null; current = System.Windows.Media.VisualTreeHelper.GetParent(current))
        {
            if (current is FrameworkElement { DataContext: T source })
            {
                return source;
            }
        }
        return null;
    }

    /// <summary>
    /// Shared guard for the one-line button handlers: the action runs only when both the servers
    /// view model and the sender's card resolve.
    /// </summary>
    static async Task RunAsync(object sender, Func<GameServersViewModel, ServerCardViewModel, Task> action)
    {
        if (Servers is not { } servers || Card(sender) is not { } entry)
        {
            return;
        }
        await action(servers, entry);
    }

    async void TileSettingTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Requiring keyboard focus limits edits to user typing, since TextChanged also fires when
        // a binding sets Text. The setting key comes from Tag, and a non-string Tag is passed on
        // as null.
        if (sender is TextBox { DataContext: ServerCardViewModel entry } textBox && textBox.IsKeyboardFocused && Servers is { } servers)
        {
            await servers.EditTileSettingAsync(entry, textBox.Tag as string, textBox.Text);
        }
    }

    async void TileGenericSettingTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox { DataContext: TileSettingViewModel setting } textBox
            && textBox.IsKeyboardFocused
            && Servers is { } servers
            && FindAncestorDataContext<ServerCardViewModel>(textBox) is { } entry)
        {
            await servers.EditGenericSettingAsync(entry, setting);
        }
    }

    async void TileGenericChoiceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsKeyboardFocusWithin rather than IsKeyboardFocused, because an open drop-down keeps
        // focus inside the ComboBox; selection changes made by bindings while the control is
        // unfocused are ignored.
        if (sender is ComboBox { DataContext: TileSettingViewModel setting } comboBox
            && setting.IsChoice
            && comboBox.SelectedItem is GameAdapterSettingChoice selectedChoice
            && comboBox.IsKeyboardFocusWithin
            && Servers is { } servers
            && FindAncestorDataContext<ServerCardViewModel>(comboBox) is { } entry)
        {
            await servers.ChooseSettingAsync(entry, setting, selectedChoice);
        }
    }

    async void TileMapListButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TileSettingViewModel setting }
            && setting.IsMapList
            && Servers is { } servers
            && FindAncestorDataContext<ServerCardViewModel>((FrameworkElement)sender) is { } entry)
        {
            await servers.EditMapListAsync(entry, setting);
        }
    }

    async void TileGenericBooleanComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectedValue must be a string that bool.TryParse accepts, such as "True" or "false" in
        // any letter case; any other value skips the update.
        if (sender is ComboBox { DataContext: TileSettingViewModel setting } comboBox
            && setting.IsBoolean
            && comboBox.SelectedValue is string selectedValue
            && comboBox.IsKeyboardFocusWithin
            && Servers is { } servers
            && FindAncestorDataContext<ServerCardViewModel>(comboBox) is { } entry
            && bool.TryParse(selectedValue, out var value))
        {
            await servers.SetBooleanSettingAsync(entry, setting, value);
        }
    }

    async void TileCopyPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: TileSettingViewModel setting } element
            && setting.IsPassword
            && Servers is { } servers
            && FindAncestorDataContext<ServerCardViewModel>(element) is { } entry)
        {
            await servers.CopyPasswordAsync(entry, setting);
        }
    }

    async void TileCopyPortAddressButton_Click(object sender, RoutedEventArgs e)
    {
        // Tag gives the source string passed along with the copy request, and the copy only
        // happens when TryGetPortCopyValue yields a value from the setting.
        if (sender is FrameworkElement { DataContext: TileSettingViewModel setting } element
            && element.Tag is string source
            && setting.IsPort
            && NativePresentationRules.TryGetPortCopyValue(setting.Value, out var portValue)
            && Servers is { } servers
            && FindAncestorDataContext<ServerCardViewModel>(element) is { } entry)
        {
            await servers.CopyPortAddressToClipboardAsync(portValue, setting.DisplayName, entry, source);
        }
    }

    async void TileCopyDirectConnectPortAddressButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ServerCardViewModel entry } element
            && element.Tag is string source
            && NativePresentationRules.TryGetPortCopyValue(entry.DirectConnectPort, out var portValue)
            && Servers is { } servers)
        {
            // Uses the card's DirectConnectPort with a fixed display name instead of a setting
            // row's DisplayName.
            await servers.CopyPortAddressToClipboardAsync(portValue, "Direct-connect port", entry, source);
        }
    }

    /// <summary>
    /// Acts only when the application's main window is a MainWindow; otherwise the click does
    /// nothing.
    /// </summary>
    void RemoveDemoLimitButton_Click(object sender, RoutedEventArgs e) => (Application.Current?.MainWindow as MainWindow)?.ShowFullVersionCard();

    async void TileCopyGameIdButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.CopyGameIdAsync(entry));

    async void TileInstallButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.InstallAsync(entry));

    async void TileBackupSavesButton_Click(object sender, RoutedEventArgs e)
    {
        if (Servers is { } servers && sender is Button { DataContext: ServerCardViewModel entry } button)
        {
            // Tag is forwarded as an untyped object, without conversion.
            await servers.BackupBlockedServerSavesWithProgressAsync(entry, button.Tag);
        }
    }

    async void TilePauseInstallButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.PauseInstallAsync(entry));

    async void TileUpdateButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.UpdateAsync(entry));

    async void TilePackageUpdateButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.UpdateAdapterPackageAsync(entry));

    async void TileStartButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.StartAsync(entry));

    async void TileStopButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.StopAsync(entry));

    async void TileRestartButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.RestartAsync(entry));

    async void TileOpenPortsButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.ToggleWindowsAccessAsync(entry));

    async void TileExternalPortTestButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.TestExternalPortsAsync(entry));

    async void TileImportButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.ImportWorldAsync(entry));

    async void TileRenameButton_Click(object sender, RoutedEventArgs e)
    {
        if (Servers is not { } servers || Card(sender) is not { } entry)
        {
            return;
        }
        // Two-step rename: the first click enters rename mode and returns; a click while already
        // renaming commits the current RenameLabel.
        if (!entry.IsRenaming)
        {
            entry.BeginRename();
            // Finds the name box by template layout: the first TextBox inside a StackPanel that is
            // a sibling of the button in its parent Panel. If none is found, rename mode still
            // starts but nothing gets focus.
            if (sender is FrameworkElement { Parent: Panel panel })
            {
                var textBox = panel.Children
                    .OfType<StackPanel>()
                    .SelectMany(static panel => panel.Children.OfType<TextBox>())
                    .FirstOrDefault();
                // Queued on the dispatcher at Input priority instead of called directly, so
                // focusing and selecting the text run after the current click has finished
                // processing.
                textBox?.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    textBox.Focus();
                    textBox.SelectAll();
                }));
            }
            return;
        }
        await servers.RenameAsync(entry, entry.RenameLabel);
    }

    async void TileRenameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (Servers is not { } servers || sender is not FrameworkElement { DataContext: ServerCardViewModel entry })
        {
            return;
        }
        // Enter commits and Escape leaves rename mode through EndRename; both mark the key handled
        // so it stops routing further, and all other keys pass through untouched.
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await servers.RenameAsync(entry, entry.RenameLabel);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            entry.EndRename();
        }
    }

    async void TileModsButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.ModsAsync(entry));

    async void TileRollbackButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.RollbackAsync(entry));

    async void TileGameUpdatesToggle_Click(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.Primitives.ToggleButton toggle
            && toggle.DataContext is ServerCardViewModel entry
            && Servers is { } servers)
        {
            // Sends the state the user clicked to, then the next line sets the toggle from
            // entry.AutomaticGameUpdates, so the toggle shows the stored value even when the
            // change was not applied. SetCurrentValue leaves any binding on IsChecked in place.
            await servers.SetGameUpdatesAsync(entry, toggle.IsChecked == true);
            toggle.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, entry.AutomaticGameUpdates);
        }
    }

    async void TileOpenFolderButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.OpenFolderAsync(entry));

    async void TileRemoveButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.RemoveAsync(entry));

    async void TileDuplicateButton_Click(object sender, RoutedEventArgs e) => await RunAsync(sender, (servers, entry) => servers.DuplicateAsync(entry));

    void ServerGameTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: ServerGameTab tab })
        {
            // Marking the click handled keeps it from bubbling to ancestor elements of the tab.
            e.Handled = true;
            Host?.OpenServerPage(tab.ProfileId);
        }
    }

    /// <summary>
    /// The sender and event args are passed through unchanged, so the host can work with the exact
    /// control that raised the event.
    /// </summary>
    void ManagedPortsBadgeButton_Click(object sender, RoutedEventArgs e) => Host?.OpenManagedPortsBadge(sender, e);

    void FocusJumpButton_Click(object sender, RoutedEventArgs e) => Host?.FocusJump(sender, e);

    void FocusPopOutButton_Click(object sender, RoutedEventArgs e) => Host?.FocusPopOut(sender, e);

    void FocusLogTextBox_Loaded(object sender, RoutedEventArgs e) => Host?.FocusLogLoaded(sender, e);

    void FocusLogTextBox_Unloaded(object sender, RoutedEventArgs e) => Host?.FocusLogUnloaded(sender, e);

    void FocusLogTextBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Applies only to a TextBox that is already loaded; otherwise the Loaded event will
        // register it later.
        if (sender is not TextBox { IsLoaded: true })
        {
            return;
        }
        // An unload followed by a load, using fresh RoutedEventArgs, makes the host release the
        // old data context and attach to the new one in the same way as a real unload and reload.
        Host?.FocusLogUnloaded(sender, new RoutedEventArgs());
        Host?.FocusLogLoaded(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Scroll changes in a tile's recent-log box are left entirely to the host.
    /// </summary>
    void TileRecentLogTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e) => Host?.TileRecentLogScrolled(sender, e);

    void FocusPlayerActivityPanel_Loaded(object sender, RoutedEventArgs e) => Host?.FocusPlayerActivityLoaded(sender, e);

    void FocusPlayerActivityPanel_Unloaded(object sender, RoutedEventArgs e) => Host?.FocusPlayerActivityUnloaded(sender, e);

    /// <summary>
    /// Unlike the log box, a player panel's DataContext change is forwarded as is, leaving the host
    /// to decide how to rebind.
    /// </summary>
    void FocusPlayerActivityPanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) => Host?.FocusPlayerActivityDataContextChanged(sender, e);
}
