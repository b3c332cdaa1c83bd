using System.Windows.Threading;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text.Json;
using AppHorizontalAlignment = System.Windows.HorizontalAlignment;
using AppClipboard = System.Windows.Clipboard;
using AppDragEventArgs = System.Windows.DragEventArgs;
using AppApplication = System.Windows.Application;

namespace Peldedex.Desktop;

public partial class MainWindow
{
    [System.Diagnostics.DebuggerNonUserCode]
    [System.CodeDom.Compiler.GeneratedCode("PresentationBuildTasks", "10.0.11.0")]
    [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
    void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
        switch (connectionId)
        {
        case 1:
            ((MainWindow)(target)).PreviewKeyDown += new System.Windows.Input.KeyEventHandler(this.MainWindow_PreviewKeyDown);
            return;
        case 2:
            this.StickyNavigationBar = ((System.Windows.Controls.Border)(target));
            return;
        case 3:
            this.NavigationBar = ((System.Windows.Controls.WrapPanel)(target));
            return;
        case 4:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.NavigationButton_Click);
            return;
        case 5:
            this.NavigationServersMenu = ((System.Windows.Controls.MenuItem)(target));
            return;
        case 6:
            ((System.Windows.Controls.MenuItem)(target)).Click += new System.Windows.RoutedEventHandler(this.NavigationButton_Click);
            return;
        case 7:
            this.SetupGuideButton = ((System.Windows.Controls.Button)(target));
            this.SetupGuideButton.Click += new System.Windows.RoutedEventHandler(this.SetupGuideButton_Click);
            return;
        case 8:
            this.NavigationPerformanceButton = ((System.Windows.Controls.Button)(target));
            this.NavigationPerformanceButton.Click += new System.Windows.RoutedEventHandler(this.OpenPerformanceButton_Click);
            return;
        case 9:
            this.MainDashboardScrollViewer = ((System.Windows.Controls.ScrollViewer)(target));
            return;
        case 10:
            this.TopAnchor = ((System.Windows.Controls.Grid)(target));
            return;
        case 11:
            this.ServiceStatusBullet = ((System.Windows.Controls.Border)(target));
            return;
        case 12:
            this.ServiceStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 13:
            this.WebStatusBullet = ((System.Windows.Controls.Border)(target));
            return;
        case 14:
            this.WebStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 15:
            this.OpenWebButton = ((System.Windows.Controls.Button)(target));
            this.OpenWebButton.Click += new System.Windows.RoutedEventHandler(this.OpenWebButton_Click);
            return;
        case 16:
            this.HostText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 17:
            this.IpText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 18:
            this.LanIpCopyButton = ((System.Windows.Controls.Button)(target));
            this.LanIpCopyButton.Click += new System.Windows.RoutedEventHandler(this.CopyHostIpButton_Click);
            return;
        case 19:
            this.HostPublicIpv4Text = ((System.Windows.Controls.TextBox)(target));
            return;
        case 20:
            this.ExternalIpCopyButton = ((System.Windows.Controls.Button)(target));
            this.ExternalIpCopyButton.Click += new System.Windows.RoutedEventHandler(this.CopyHostIpButton_Click);
            return;
        case 21:
            this.FirewallProfileText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 22:
            this.HostPowerCard = ((System.Windows.Controls.Border)(target));
            return;
        case 23:
            this.HostScheduleStatusBullet = ((System.Windows.Controls.Border)(target));
            return;
        case 24:
            this.HostScheduleStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 25:
            this.AllDayToggleButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.AllDayToggleButton.Checked += new System.Windows.RoutedEventHandler(this.AllDayToggleButton_Checked);
            this.AllDayToggleButton.Unchecked += new System.Windows.RoutedEventHandler(this.AllDayToggleButton_Unchecked);
            return;
        case 26:
            this.StartWithWindowsToggleButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.StartWithWindowsToggleButton.Checked += new System.Windows.RoutedEventHandler(this.StartWithWindowsToggleButton_Changed);
            this.StartWithWindowsToggleButton.Unchecked += new System.Windows.RoutedEventHandler(this.StartWithWindowsToggleButton_Changed);
            return;
        case 27:
            this.StartWithWindowsStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 28:
            this.ScheduledConfigurationPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 29:
            this.WakeModeComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 30:
            this.WakeTimeComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 31:
            this.SleepTimeComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 32:
            this.SaveHostScheduleButton = ((System.Windows.Controls.Button)(target));
            this.SaveHostScheduleButton.Click += new System.Windows.RoutedEventHandler(this.SaveHostScheduleButton_Click);
            return;
        case 33:
            this.HostScheduleValidationText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 34:
            this.ScheduledStatusPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 35:
            this.SchedulePlanText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 36:
            this.NextSleepText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 37:
            this.WakeLabelText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 38:
            this.NextWakeText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 39:
            this.LastScheduleDecisionText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 40:
            this.RunMissedScheduleButton = ((System.Windows.Controls.Button)(target));
            this.RunMissedScheduleButton.Click += new System.Windows.RoutedEventHandler(this.RunMissedScheduleButton_Click);
            return;
        case 41:
            this.ExternalWakeDetailText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 42:
            this.ScheduleOverrideCard = ((System.Windows.Controls.Border)(target));
            return;
        case 43:
            this.ScheduleOverrideBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 44:
            this.ScheduleOverrideBadgeText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 45:
            this.ScheduleOverrideDetailText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 46:
            this.ScheduleOverrideDurationComboBox = ((System.Windows.Controls.ComboBox)(target));
            return;
        case 47:
            this.ScheduleOverrideButton = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.ScheduleOverrideButton.Click += new System.Windows.RoutedEventHandler(this.ScheduleOverrideButton_Click);
            return;
        case 48:
            this.OpenPowerSettingsButton = ((System.Windows.Controls.Button)(target));
            this.OpenPowerSettingsButton.Click += new System.Windows.RoutedEventHandler(this.OpenPowerSettingsButton_Click);
            return;
        case 49:
            this.ActivePowerPlanText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 50:
            this.PowerPlanDetailText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 51:
            this.SleepCapabilityText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 52:
            this.WakeTimerStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 53:
            this.AcSleepMinutesInput = ((System.Windows.Controls.TextBox)(target));
            this.AcSleepMinutesInput.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SleepTimeoutInput_TextChanged);
            return;
        case 54:
            this.ApplySleepTimeoutButton = ((System.Windows.Controls.Button)(target));
            this.ApplySleepTimeoutButton.Click += new System.Windows.RoutedEventHandler(this.ApplySleepTimeoutButton_Click);
            return;
        case 55:
            this.GameServersSection = ((System.Windows.Controls.Border)(target));
            return;
        case 56:
            this.GameServersHeading = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 57:
            this.GameServersSortPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 58:
            this.ServerTileSortComboBox = ((System.Windows.Controls.ComboBox)(target));
            this.ServerTileSortComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ServerTileSortComboBox_SelectionChanged);
            return;
        case 59:
            this.AddGameServerButton = ((System.Windows.Controls.Button)(target));
            this.AddGameServerButton.Click += new System.Windows.RoutedEventHandler(this.AddGameServerButton_Click);
            return;
        case 60:
            this.ServerProfilesItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 96:
            this.NoServerProfilesText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 97:
            this.CoreKeeperTile = ((System.Windows.Controls.Border)(target));
            return;
        case 98:
            this.SelectedPackageColorSwatch = ((System.Windows.Controls.Border)(target));
            return;
        case 99:
            this.ServerTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 100:
            this.ServerSubtitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 101:
            this.ServerStatusPill = ((System.Windows.Controls.Border)(target));
            return;
        case 102:
            this.ServerStatusBullet = ((System.Windows.Controls.Border)(target));
            return;
        case 103:
            this.ServerStateText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 104:
            this.ServerSettingsAndMetricsGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 105:
            this.CoreKeeperSettingsGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 106:
            this.WorldNameTextBox = ((System.Windows.Controls.TextBox)(target));
            this.WorldNameTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SettingTextBox_TextChanged);
            return;
        case 107:
            this.WorldNameSavedBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 108:
            this.MaxPlayersTextBox = ((System.Windows.Controls.TextBox)(target));
            this.MaxPlayersTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SettingTextBox_TextChanged);
            return;
        case 109:
            this.MaxPlayersSavedBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 110:
            this.PortTextBox = ((System.Windows.Controls.TextBox)(target));
            this.PortTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SettingTextBox_TextChanged);
            return;
        case 111:
            this.PortSavedBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 112:
            this.PortCopyButton = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 113:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CopySelectedPortAddressButton_Click);
            return;
        case 114:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CopySelectedPortAddressButton_Click);
            return;
        case 115:
            this.WindRoseSetupPanel = ((System.Windows.Controls.Grid)(target));
            return;
        case 116:
            this.WindRoseServerNameTextBox = ((System.Windows.Controls.TextBox)(target));
            this.WindRoseServerNameTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SettingTextBox_TextChanged);
            return;
        case 117:
            this.WindRoseServerNameSavedBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 118:
            this.WindRoseMaxPlayersTextBox = ((System.Windows.Controls.TextBox)(target));
            this.WindRoseMaxPlayersTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.SettingTextBox_TextChanged);
            return;
        case 119:
            this.WindRoseMaxPlayersSavedBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 120:
            this.WindRoseSettingsSourceText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 121:
            this.RuntimeMetricsPanel = ((System.Windows.Controls.Border)(target));
            return;
        case 122:
            this.PlayersLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 123:
            this.PlayersText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 124:
            this.UptimeText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 125:
            this.PidText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 126:
            this.ConnectLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 127:
            this.EndpointText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 128:
            this.EndpointPortCopyButton = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 129:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CopySelectedPortAddressButton_Click);
            return;
        case 130:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.CopySelectedPortAddressButton_Click);
            return;
        case 131:
            this.GameIdLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 132:
            this.GameIdText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 133:
            this.SelectedLifecycleActionsPanel = ((System.Windows.Controls.Border)(target));
            return;
        case 134:
            this.StartServerButton = ((System.Windows.Controls.Button)(target));
            this.StartServerButton.Click += new System.Windows.RoutedEventHandler(this.StartServerButton_Click);
            return;
        case 135:
            this.StopServerButton = ((System.Windows.Controls.Button)(target));
            this.StopServerButton.Click += new System.Windows.RoutedEventHandler(this.StopServerButton_Click);
            return;
        case 136:
            this.RestartServerButton = ((System.Windows.Controls.Button)(target));
            this.RestartServerButton.Click += new System.Windows.RoutedEventHandler(this.RestartServerButton_Click);
            return;
        case 137:
            this.InstallPackageButton = ((System.Windows.Controls.Button)(target));
            this.InstallPackageButton.Click += new System.Windows.RoutedEventHandler(this.InstallPackageButton_Click);
            return;
        case 138:
            this.OpenPortsButton = ((System.Windows.Controls.Button)(target));
            this.OpenPortsButton.Click += new System.Windows.RoutedEventHandler(this.OpenPortsButton_Click);
            return;
        case 139:
            this.ImportWorldsButton = ((System.Windows.Controls.Button)(target));
            this.ImportWorldsButton.Click += new System.Windows.RoutedEventHandler(this.ImportWorldsButton_Click);
            return;
        case 140:
            this.BackupRestoreButton = ((System.Windows.Controls.Button)(target));
            this.BackupRestoreButton.Click += new System.Windows.RoutedEventHandler(this.BackupRestoreButton_Click);
            return;
        case 141:
            this.OpenRuntimeButton = ((System.Windows.Controls.Button)(target));
            this.OpenRuntimeButton.Click += new System.Windows.RoutedEventHandler(this.OpenRuntimeButton_Click);
            return;
        case 142:
            this.RemoveGameButton = ((System.Windows.Controls.Button)(target));
            this.RemoveGameButton.Click += new System.Windows.RoutedEventHandler(this.RemoveGameButton_Click);
            return;
        case 143:
            this.LastErrorText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 144:
            this.ServerDetailsExpander = ((System.Windows.Controls.Expander)(target));
            return;
        case 145:
            this.PackageVersionText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 146:
            this.DetailsDesiredStateText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 147:
            this.DetailsPidText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 148:
            this.UpdateProviderText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 149:
            this.SteamAppText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 150:
            this.GameVersionText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 151:
            this.LastUpdateCheckText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 152:
            this.MaintenanceText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 153:
            this.ExecutablePathTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 154:
            this.DataPathTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 155:
            this.ConnectionTestDescriptionText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 156:
            this.TestConnectionButton = ((System.Windows.Controls.Button)(target));
            this.TestConnectionButton.Click += new System.Windows.RoutedEventHandler(this.TestConnectionButton_Click);
            return;
        case 157:
            this.RecentLogTitleText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 158:
            this.LogTextBox = ((System.Windows.Controls.TextBox)(target));
            return;
        case 159:
            this.EmptyGamesTile = ((System.Windows.Controls.Border)(target));
            return;
        case 160:
            this.AddGameButton = ((System.Windows.Controls.Button)(target));
            this.AddGameButton.Click += new System.Windows.RoutedEventHandler(this.AddGameButton_Click);
            return;
        case 161:
            this.ExternalAccessSection = ((RemotePortalCard)(target));
            return;
        case 162:
            this.PlayerActivitySection = ((System.Windows.Controls.Border)(target));
            return;
        case 163:
            this.PlayerActivityRefreshStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 164:
            this.PlayerActivityPanels = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 165:
            this.PeldedexUpdatesCard = ((System.Windows.Controls.Border)(target));
            return;
        case 166:
            this.PeldedexUpdateStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 167:
            this.CheckForPeldedexUpdateButton = ((System.Windows.Controls.Button)(target));
            this.CheckForPeldedexUpdateButton.Click += new System.Windows.RoutedEventHandler(this.CheckForPeldedexUpdateButton_Click);
            return;
        case 168:
            this.RollbackPeldedexUpdateButton = ((System.Windows.Controls.Button)(target));
            this.RollbackPeldedexUpdateButton.Click += new System.Windows.RoutedEventHandler(this.RollbackPeldedexUpdateButton_Click);
            return;
        case 169:
            this.FeedbackBorder = ((System.Windows.Controls.Border)(target));
            return;
        case 173:
            this.OperationsPortConflictNotice = ((System.Windows.Controls.Border)(target));
            return;
        case 174:
            this.OperationsPortConflictText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 175:
            this.StatusBarText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 176:
            this.OperationsRunningCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 177:
            this.OperationsWaitingCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 178:
            this.OperationsAttentionCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 179:
            this.OperationsCompletedCountText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 180:
            this.ClearAllAlertsButton = ((System.Windows.Controls.Button)(target));
            this.ClearAllAlertsButton.Click += new System.Windows.RoutedEventHandler(this.ClearAllAlertsButton_Click);
            return;
        case 181:
            this.PortalUpdateAttentionPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 182:
            this.OperationsPortalUpdateText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 183:
            this.OperationsPortalUpdateButton = ((System.Windows.Controls.Button)(target));
            this.OperationsPortalUpdateButton.Click += new System.Windows.RoutedEventHandler(this.OperationsPortalUpdateButton_Click);
            return;
        case 184:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OperationsClearPortalUpdateButton_Click);
            return;
        case 185:
            this.PackageUpdateAttentionPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 186:
            this.PackageUpdateAttentionItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 189:
            this.SteamUpdateAttentionPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 190:
            this.UpdateAllSteamUpdatesButton = ((System.Windows.Controls.Button)(target));
            this.UpdateAllSteamUpdatesButton.Click += new System.Windows.RoutedEventHandler(this.UpdateAllSteamUpdatesButton_Click);
            return;
        case 191:
            this.SteamUpdateAttentionItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 194:
            this.OperationsPrerequisitesPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 195:
            this.OperationsPrerequisitesItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 197:
            this.AttentionOperationsPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 198:
            this.AttentionOperationsItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 199:
            this.ActiveOperationsEmptyText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 200:
            this.ActiveOperationsItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 201:
            this.WaitingOperationsEmptyText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 202:
            this.WaitingOperationsItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 203:
            this.ActivityItemsControl = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 204:
            this.RemotePortalSection = ((RemotePortalCard)(target));
            return;
        case 205:
            this.ManagedPortsSection = ((System.Windows.Controls.Border)(target));
            return;
        case 206:
            this.ManagedPortsEnabledCheckBox = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.ManagedPortsEnabledCheckBox.Checked += new System.Windows.RoutedEventHandler(this.ManagedPortsModeChanged);
            this.ManagedPortsEnabledCheckBox.Unchecked += new System.Windows.RoutedEventHandler(this.ManagedPortsModeChanged);
            return;
        case 207:
            this.ManagedPortsRouterStripPanel = ((System.Windows.Controls.WrapPanel)(target));
            return;
        case 208:
            this.ManagedPortsRouterStripLabel = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 209:
            this.ManagedPortsRouterStrip = ((System.Windows.Controls.ItemsControl)(target));
            return;
        case 211:
            this.ManagedPortsRouterAddressText = ((System.Windows.Controls.TextBox)(target));
            this.ManagedPortsRouterAddressText.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ManagedPortsConfigurationChanged);
            return;
        case 212:
            this.ManagedPortsUserNameText = ((System.Windows.Controls.TextBox)(target));
            this.ManagedPortsUserNameText.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.ManagedPortsConfigurationChanged);
            return;
        case 213:
            this.ManagedPortsPasswordBox = ((System.Windows.Controls.PasswordBox)(target));
            this.ManagedPortsPasswordBox.PasswordChanged += new System.Windows.RoutedEventHandler(this.ManagedPortsConfigurationChanged);
            return;
        case 214:
            this.SaveManagedPortsButton = ((System.Windows.Controls.Button)(target));
            this.SaveManagedPortsButton.Click += new System.Windows.RoutedEventHandler(this.SaveManagedPortsButton_Click);
            return;
        case 215:
            this.RefreshManagedPortsButton = ((System.Windows.Controls.Button)(target));
            this.RefreshManagedPortsButton.Click += new System.Windows.RoutedEventHandler(this.RefreshManagedPortsButton_Click);
            return;
        case 216:
            this.ApplyManagedPortsButton = ((System.Windows.Controls.Button)(target));
            this.ApplyManagedPortsButton.Click += new System.Windows.RoutedEventHandler(this.ApplyManagedPortsButton_Click);
            return;
        case 217:
            this.ManagedPortsStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 218:
            this.ManagedPortsConflictNotice = ((System.Windows.Controls.Border)(target));
            return;
        case 219:
            this.ManagedPortsConflictText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 220:
            this.ManagedPortsDraftNotice = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 221:
            this.ManagedPortsRouterTablePanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 222:
            this.ManagedPortsRouterTableMeta = ((System.Windows.Controls.TextBox)(target));
            return;
        case 223:
            this.ManagedPortsRouterTableVerdict = ((System.Windows.Controls.TextBox)(target));
            return;
        case 224:
            this.ManagedPortsRouterTableBorder = ((System.Windows.Controls.Border)(target));
            return;
        case 225:
            this.ManagedPortsRouterTableGrid = ((System.Windows.Controls.Grid)(target));
            return;
        case 226:
            ((System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.RefreshManagedPortsButton_Click);
            return;
        case 227:
            this.ManagedPortsRulesPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 228:
            this.ManagedPortsAdditionalRulesPanel = ((System.Windows.Controls.StackPanel)(target));
            return;
        case 229:
            this.DiscordSection = ((System.Windows.Controls.Border)(target));
            return;
        case 230:
            this.DiscordStatusBadge = ((System.Windows.Controls.Border)(target));
            return;
        case 231:
            this.DiscordStatusBullet = ((System.Windows.Controls.Border)(target));
            return;
        case 232:
            this.DiscordStatusBadgeText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 233:
            this.DiscordOutboundCheckBox = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.DiscordOutboundCheckBox.Checked += new System.Windows.RoutedEventHandler(this.DiscordModeChanged);
            this.DiscordOutboundCheckBox.Unchecked += new System.Windows.RoutedEventHandler(this.DiscordModeChanged);
            return;
        case 234:
            this.DiscordWebhookBox = ((System.Windows.Controls.PasswordBox)(target));
            this.DiscordWebhookBox.PasswordChanged += new System.Windows.RoutedEventHandler(this.DiscordPasswordInputChanged);
            this.DiscordWebhookBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.DiscordInputFocusChanged);
            this.DiscordWebhookBox.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.DiscordInputFocusChanged);
            return;
        case 235:
            this.DiscordWebhookPlaceholder = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 236:
            this.DiscordRunningHeartbeatToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.DiscordRunningHeartbeatToggle.Checked += new System.Windows.RoutedEventHandler(this.DiscordHeartbeatChanged);
            this.DiscordRunningHeartbeatToggle.Unchecked += new System.Windows.RoutedEventHandler(this.DiscordHeartbeatChanged);
            return;
        case 237:
            this.DiscordRunningHeartbeatIntervalComboBox = ((System.Windows.Controls.ComboBox)(target));
            this.DiscordRunningHeartbeatIntervalComboBox.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.DiscordHeartbeatIntervalChanged);
            return;
        case 238:
            this.DiscordControlCheckBox = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.DiscordControlCheckBox.Checked += new System.Windows.RoutedEventHandler(this.DiscordModeChanged);
            this.DiscordControlCheckBox.Unchecked += new System.Windows.RoutedEventHandler(this.DiscordModeChanged);
            return;
        case 239:
            this.DiscordBotTokenBox = ((System.Windows.Controls.PasswordBox)(target));
            this.DiscordBotTokenBox.PasswordChanged += new System.Windows.RoutedEventHandler(this.DiscordPasswordInputChanged);
            this.DiscordBotTokenBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.DiscordInputFocusChanged);
            this.DiscordBotTokenBox.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.DiscordInputFocusChanged);
            return;
        case 240:
            this.DiscordBotTokenPlaceholder = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 241:
            this.DiscordClearTokenCheckBox = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.DiscordClearTokenCheckBox.Checked += new System.Windows.RoutedEventHandler(this.DiscordClearTokenChanged);
            this.DiscordClearTokenCheckBox.Unchecked += new System.Windows.RoutedEventHandler(this.DiscordClearTokenChanged);
            return;
        case 242:
            this.DiscordUsersTextBox = ((System.Windows.Controls.TextBox)(target));
            this.DiscordUsersTextBox.TextChanged += new System.Windows.Controls.TextChangedEventHandler(this.DiscordTextInputChanged);
            this.DiscordUsersTextBox.GotKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.DiscordInputFocusChanged);
            this.DiscordUsersTextBox.LostKeyboardFocus += new System.Windows.Input.KeyboardFocusChangedEventHandler(this.DiscordInputFocusChanged);
            return;
        case 243:
            this.DiscordUsersPlaceholder = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 244:
            this.DiscordTestButton = ((System.Windows.Controls.Button)(target));
            this.DiscordTestButton.Click += new System.Windows.RoutedEventHandler(this.TestDiscordButton_Click);
            return;
        case 245:
            this.DiscordStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 246:
            this.DiagnosticsSection = ((System.Windows.Controls.Border)(target));
            return;
        case 247:
            this.FullDebugLogsToggle = ((System.Windows.Controls.Primitives.ToggleButton)(target));
            this.FullDebugLogsToggle.Click += new System.Windows.RoutedEventHandler(this.FullDebugLogsToggle_Click);
            return;
        case 248:
            this.FullDebugLogsStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 249:
            this.DownloadDiagnosticsButton = ((System.Windows.Controls.Button)(target));
            this.DownloadDiagnosticsButton.Click += new System.Windows.RoutedEventHandler(this.DownloadLogsButton_Click);
            return;
        case 250:
            this.WebsiteFeedbackSection = ((FeedbackCard)(target));
            return;
        case 251:
            this.WebAccessSection = ((System.Windows.Controls.Border)(target));
            return;
        case 252:
            this.WebAccessPasswordBox = ((System.Windows.Controls.PasswordBox)(target));
            this.WebAccessPasswordBox.PasswordChanged += new System.Windows.RoutedEventHandler(this.WebAccessPasswordInputChanged);
            return;
        case 253:
            this.WebAccessPasswordConfirmBox = ((System.Windows.Controls.PasswordBox)(target));
            this.WebAccessPasswordConfirmBox.PasswordChanged += new System.Windows.RoutedEventHandler(this.WebAccessPasswordInputChanged);
            return;
        case 254:
            this.SetWebAccessPasswordButton = ((System.Windows.Controls.Button)(target));
            this.SetWebAccessPasswordButton.Click += new System.Windows.RoutedEventHandler(this.SetWebAccessPasswordButton_Click);
            return;
        case 255:
            this.ClearWebAccessPasswordButton = ((System.Windows.Controls.Button)(target));
            this.ClearWebAccessPasswordButton.Click += new System.Windows.RoutedEventHandler(this.ClearWebAccessPasswordButton_Click);
            return;
        case 256:
            this.WebAccessStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 257:
            this.AdminApprovalSection = ((System.Windows.Controls.Border)(target));
            return;
        case 258:
            this.RegisterAdminApprovalButton = ((System.Windows.Controls.Button)(target));
            this.RegisterAdminApprovalButton.Click += new System.Windows.RoutedEventHandler(this.RegisterAdminApprovalButton_Click);
            return;
        case 259:
            this.UnregisterAdminApprovalButton = ((System.Windows.Controls.Button)(target));
            this.UnregisterAdminApprovalButton.Click += new System.Windows.RoutedEventHandler(this.UnregisterAdminApprovalButton_Click);
            return;
        case 260:
            this.AdminApprovalStatusText = ((System.Windows.Controls.TextBox)(target));
            return;
        case 261:
            this.ShutdownOverlay = ((System.Windows.Controls.Border)(target));
            return;
        case 262:
            this.ShutdownProgressText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 263:
            this.HardShutdownButton = ((System.Windows.Controls.Button)(target));
            this.HardShutdownButton.Click += new System.Windows.RoutedEventHandler(this.HardShutdownButton_Click);
            return;
        case 264:
            this.ShortcutOverlay = ((System.Windows.Controls.Border)(target));
            return;
        case 265:
            this.ShortcutOverlayText = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 266:
            this.CopyConfirmationToast = ((System.Windows.Controls.Border)(target));
            return;
        case 267:
            this.TransientFeedbackIcon = ((System.Windows.Controls.TextBlock)(target));
            return;
        case 268:
            this.CopyConfirmationToastText = ((System.Windows.Controls.TextBlock)(target));
            return;
        }
        this._contentLoaded = true;
    }
}
