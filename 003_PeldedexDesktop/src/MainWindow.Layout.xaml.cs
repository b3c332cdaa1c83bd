/*
 * Declares MainWindow's controls as internal fields and assembles them into a WPF visual tree in
 * code. Each field creates its control when the window is constructed. InitializeComponent then
 * nests the controls into the top bar, the navigation sidebar, four scrollable pages, the server
 * page and editor, and five overlays, wiring their events to MainWindow's handlers. It finally
 * gives every internal FrameworkElement field a registered name and sets the window's Content.
 * AddChildren is the shared helper that appends children in order and returns the panel. The file
 * also declares the refresh intervals and two small records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Windows.Threading;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

public partial class MainWindow : Window, IDesktopShell, IPeldedexUpdateHandoff, IGameServersHost, IServerPageHost, IOperationsCenterHost, IServerTemplateHost
{
    // How often the top bar refreshes.
    private static readonly TimeSpan HostStatsInterval =
        TimeSpan.FromSeconds(10);

    /// <summary>
    /// Eight seconds. Like the other intervals it is static and read-only, so one value serves
    /// every MainWindow.
    /// </summary>
    private static readonly TimeSpan TransientFeedbackLifetime = TimeSpan.FromSeconds(8);

    // Refresh cadence.
    private static readonly TimeSpan NormalRefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Two seconds, a faster cadence than NormalRefreshInterval's five.
    /// </summary>
    private static readonly TimeSpan SteamCmdInstallRefreshInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// As a record, an entry compares by value: two entries with the same four strings are equal.
    /// </summary>
    private sealed record QuickJumpEntry(string Label, string Group, string Target, string Detail);

    /// <summary>
    /// Record equality compares RunningServerNames by reference, so two retries with equal names in
    /// different lists are not equal.
    /// </summary>
    private sealed record TerminalShutdownRetry(PipeOperation Operation, IReadOnlyList<string> RunningServerNames);

    /// <summary>
    /// Field initializers run before the constructor body, so every control already exists when
    /// InitializeComponent wires handlers and builds the layout.
    /// </summary>
    internal Grid WindowRoot = new();
    /// <summary>
    /// No Grid.SetRow call targets it, so it sits in WindowRoot's row 0, the first auto-height row.
    /// </summary>
    internal PeldedexTitleBar TitleBar = new();
    /// <summary>
    /// Set to WindowRoot row 1. Its child is a WrapPanel built inline, so the top-bar items wrap
    /// onto more lines when the window is narrow.
    /// </summary>
    internal Border StickyNavigationBar = new();
    internal Border DemoEditionBadge = new();
    internal TextBlock DemoEditionBadgeText = new();
    /// <summary>
    /// Holds the CPU and memory history boxes, the disk and network stats, and the uptime and
    /// next-sleep texts, in that order.
    /// </summary>
    internal WrapPanel HostStatsBar = new();
    internal Grid TopBarCpuHistoryBox = new();
    internal Polygon TopBarCpuHistory = new();
    internal TextBlock TopBarCpuText = new();
    internal Grid TopBarMemoryHistoryBox = new();
    internal Polygon TopBarMemoryHistory = new();
    internal TextBlock TopBarMemoryText = new();
    internal StackPanel TopBarDiskStat = new();
    internal TextBlock TopBarDiskText = new();
    internal StackPanel TopBarNetworkStat = new();
    internal Grid TopBarNetworkSparkline = new();
    internal Polyline TopBarNetworkReceivedLine = new();
    internal Polyline TopBarNetworkSentLine = new();
    /// <summary>
    /// Run is a FrameworkContentElement, not a FrameworkElement. So this field and
    /// TopBarNetworkSentText get no name from InitializeComponent's naming loop, and FindName
    /// cannot find them by name.
    /// </summary>
    internal Run TopBarNetworkReceivedText = new();
    internal Run TopBarNetworkSentText = new();
    internal TextBlock TopBarUptimeText = new();
    internal TextBlock TopBarNextSleepText = new();
    internal Border ServiceStatusBullet = new();
    internal TextBox ServiceStatusText = new();
    internal Button TopBarPeldedexUpdateButton = new();
    internal Button GetFullVersionButton = new();
    /// <summary>
    /// The label is set only in this initializer. InitializeComponent wires Click and nothing else,
    /// so the text is changed here.
    /// </summary>
    internal Button QuickJumpButton = new() { Content = "Quick Jump" };
    internal Button SetupGuideButton = new() { Content = "Setup guide" };
    internal Button NavigationPerformanceButton = new() { Content = "Live Performance" };
    internal Border NavigationSidebar = new();
    internal Grid NavigationBar = new();
    internal StackPanel NavigationTopPagesList = new();
    internal DockPanel NavigationServersHeadingRow = new();
    internal ToggleButton NavigationRunningFirstButton = new() { Content = "Running first" };
    internal TextBlock NavigationServersHeading = new();
    internal DockPanel NavigationServerFilterPanel = new();
    internal ToggleButton NavigationRunningOnlyButton = new() { Content = "Running only" };
    /// <summary>
    /// Its TextChanged, like the Running only toggle's Checked and Unchecked, raises
    /// NavigationServerFilter_Changed. In the DockPanel it is added last, so it fills the width the
    /// toggle leaves.
    /// </summary>
    internal TextBox NavigationServerFilterBox = new();
    internal StackPanel NavigationServersList = new();
    internal TextBlock NavigationNoServersText = new();
    internal StackPanel NavigationPagesList = new();
    /// <summary>
    /// Seven elements are added to this grid with no row or column, so they overlap in one cell.
    /// Which one shows depends on their Visibility, which is not set here.
    /// </summary>
    internal Grid PageHost = new();
    internal ServerPageEditor ServerEditor = new();
    /// <summary>
    /// Its item template wraps each item in a DetachableViewHost. On Loaded, a host with no view
    /// gets a ContentControl showing its DataContext.
    /// </summary>
    internal ItemsControl ServerPopOutHosts = new();
    internal ContentControl ServerPage = new();
    internal ScrollViewer ActivityPageScrollViewer = new();
    internal StackPanel ActivityPage = new();
    internal StackPanel WebControlCardLayout = new();
    internal DockPanel WebControlStatusRow = new();
    internal Border WebStatusBullet = new();
    internal TextBox WebStatusText = new();
    internal Button OpenWebButton = new() { Content = "Open Web Control" };
    internal TextBox HostText = new();
    internal TextBox IpText = new();
    internal Button LanIpCopyButton = new() { Content = "Copy LAN IP" };
    internal TextBox HostPublicIpv4Text = new();
    internal Button ExternalIpCopyButton = new() { Content = "Copy External IP" };
    internal TextBox FirewallProfileText = new();
    internal Border RunningNowSection = new();
    internal TextBlock RunningNowSummaryText = new();
    internal Button MoveWorldsButton = new() { Content = "Move worlds" };
    internal Button AddGameServerButton = new() { Content = "Add game server" };
    internal TextBlock DemoServerLimitText = new();
    /// <summary>
    /// Each item becomes a Button whose content is bound to DisplayName and whose click raises
    /// RunningNowServerButton_Click.
    /// </summary>
    internal ItemsControl RunningNowItemsControl = new();
    internal TextBlock NoServerProfilesText = new();
    internal TextBlock RunningNowOperationsText = new();
    /// <summary>
    /// An OperationsCenterCard, placed in ActivityPage after RunningNowSection.
    /// </summary>
    internal OperationsCenterCard FeedbackBorder = new();
    internal Border DemoFullVersionSection = new();
    internal StackPanel DemoHeldPanel = new();
    internal Border LicenceCodePanel = new();
    internal TextBox LicenceCodeBox = new();
    internal TextBlock LicenceCodeProblemText = new();
    internal ItemsControl DemoHeldFeaturesList = new();
    internal TextBlock DemoKeptText = new();
    internal TextBlock DemoSteamBuyText = new();
    internal Button CheckEditionNowButton = new() { Content = "Check again" };
    internal Border DemoUpgradePanel = new();
    internal TextBlock DemoUpgradeSummaryText = new();
    internal Button DismissUpgradeButton = new() { Content = "Hide summary" };
    internal ScrollViewer NetworkPageScrollViewer = new();
    internal StackPanel NetworkPage = new();
    internal ManagedPortsCard ManagedPortsSection = new();
    internal RemotePortalCard RemotePortalSection = new();
    internal DiscordCard DiscordSection = new();
    internal WebAccessPasswordCard WebAccessSection = new();
    internal OffsiteBackupsCard OffsiteBackupsSection = new();
    internal PeldedexSettingsBackupCard PeldedexSettingsBackupSection = new();
    internal ScrollViewer HostPageScrollViewer = new();
    internal StackPanel HostPage = new();
    internal HostScheduleCard HostPowerCard = new();
    internal PeldedexUpdatesCard PeldedexUpdatesCard = new();
    internal Border AdminApprovalSection = new();
    internal Button RegisterAdminApprovalButton = new() { Content = "Register task" };
    internal Button UnregisterAdminApprovalButton = new() { Content = "Remove task" };
    internal TextBox AdminApprovalStatusText = new();
    internal PlayerWarningsCard PlayerWarningsSection = new();
    internal ScrollViewer SettingsPageScrollViewer = new();
    internal StackPanel SettingsPage = new();
    internal Border FullVersionEditionBadge = new();
    internal WeeklyDigestCard WeeklyDigestSection = new();
    internal DiagnosticsCard DiagnosticsSection = new();
    internal FeedbackCard WebsiteFeedbackSection = new();
    internal Border DesktopGadgetsSection = new();
    internal TextBlock DesktopGadgetsErrorText = new();
    internal ToggleButton DesktopGadgetsToggle = new() { Content = "Desktop Gadgets" };
    internal Border LanguageSection = new();
    internal StackPanel LanguageSelectorPanel = new();
    /// <summary>
    /// English is added first and Español second, so their indexes are 0 and 1.
    /// </summary>
    internal ComboBox LanguageComboBox = new();
    internal Border UsageStatisticsSection = new();
    internal TextBlock UsageStatisticsErrorText = new();
    /// <summary>
    /// Both usage-statistics labels come from UsageStatisticsPresentation members, not literals.
    /// </summary>
    internal Button UsageStatisticsSeeButton = new() { Content = UsageStatisticsPresentation.SeeWhatIsSent };
    internal ToggleButton UsageStatisticsToggle = new() { Content = UsageStatisticsPresentation.SettingLabel };
    /// <summary>
    /// Left visible while the other four overlays are collapsed in InitializeComponent.
    /// </summary>
    internal Border StartupOverlay = new();
    internal OperationProgressPanel StartupStepsPanel = new();
    internal Border ShutdownOverlay = new();
    internal ProgressBar ShutdownIndeterminateBar = new();
    internal OperationProgressPanel ShutdownStepsPanel = new();
    internal TextBlock ShutdownProgressText = new();
    internal Button HardShutdownButton = new() { Content = "Hard shutdown" };
    internal Border ShortcutOverlay = new();
    internal TextBlock ShortcutOverlayText = new();
    internal Border CopyConfirmationToast = new();
    internal TextBlock TransientFeedbackIcon = new();
    internal TextBlock CopyConfirmationToastText = new();
    /// <summary>
    /// Mouse presses on the overlay and on its inner panel go to separate handlers,
    /// QuickJumpOverlay_MouseLeftButtonDown and QuickJumpPanel_MouseLeftButtonDown.
    /// </summary>
    internal Border QuickJumpOverlay = new();
    internal TextBox QuickJumpSearchBox = new();
    internal ListBox QuickJumpResultsList = new();

    /// <summary>
    /// Builds the whole visual tree in code, and the order of adds matters. Children of a panel
    /// draw in the order they are added, so the five overlays go into WindowRoot last and span all
    /// three rows to cover the title bar, top bar and body. The startup overlay stays visible while
    /// the other overlays start collapsed, so the window opens behind the startup screen. A
    /// DockPanel fills its remaining space with its last child, so the servers heading and the
    /// filter box are added after the toggles docked to the right. In the body grid the sidebar
    /// stays in the auto-width column 0 and PageHost takes the star column 1, so pages get all
    /// remaining width. The running-now template wraps each item in its own button that raises
    /// RunningNowServerButton_Click.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += MainWindow_PreviewKeyDown;

        // Top bar
        DemoEditionBadge.Child = DemoEditionBadgeText;
        AddChildren(TopBarCpuHistoryBox, TopBarCpuHistory, TopBarCpuText);
        AddChildren(TopBarMemoryHistoryBox, TopBarMemoryHistory, TopBarMemoryText);
        AddChildren(TopBarDiskStat, TopBarDiskText);
        AddChildren(TopBarNetworkSparkline, TopBarNetworkReceivedLine, TopBarNetworkSentLine);
        var networkText = new TextBlock();
        networkText.Inlines.Add(TopBarNetworkReceivedText);
        networkText.Inlines.Add(TopBarNetworkSentText);
        AddChildren(TopBarNetworkStat, TopBarNetworkSparkline, networkText);
        AddChildren(HostStatsBar,
            TopBarCpuHistoryBox, TopBarMemoryHistoryBox, TopBarDiskStat, TopBarNetworkStat,
            TopBarUptimeText, TopBarNextSleepText);

        TopBarPeldedexUpdateButton.Click += CheckForPeldedexUpdateButton_Click;
        GetFullVersionButton.Click += GetFullVersionButton_Click;
        QuickJumpButton.Click += QuickJumpButton_Click;
        SetupGuideButton.Click += SetupGuideButton_Click;
        NavigationPerformanceButton.Click += OpenPerformanceButton_Click;

        StickyNavigationBar.Child = AddChildren(new WrapPanel(),
            DemoEditionBadge, HostStatsBar, ServiceStatusBullet, ServiceStatusText,
            TopBarPeldedexUpdateButton, GetFullVersionButton, QuickJumpButton,
            SetupGuideButton, NavigationPerformanceButton);

        // Navigation
        NavigationRunningFirstButton.Click += NavigationRunningFirstButton_Click;
        NavigationServersHeading.MouseLeftButtonUp += NavigationServersHeading_Click;
        DockPanel.SetDock(NavigationRunningFirstButton, Dock.Right);
        AddChildren(NavigationServersHeadingRow, NavigationRunningFirstButton, NavigationServersHeading);

        NavigationRunningOnlyButton.Checked += NavigationServerFilter_Changed;
        NavigationRunningOnlyButton.Unchecked += NavigationServerFilter_Changed;
        NavigationServerFilterBox.TextChanged += NavigationServerFilter_Changed;
        DockPanel.SetDock(NavigationRunningOnlyButton, Dock.Right);
        AddChildren(NavigationServerFilterPanel, NavigationRunningOnlyButton, NavigationServerFilterBox);

        AddChildren(NavigationBar, AddChildren(new StackPanel(),
            NavigationTopPagesList, NavigationServersHeadingRow, NavigationServerFilterPanel,
            NavigationServersList, NavigationNoServersText, NavigationPagesList));
        NavigationSidebar.Child = NavigationBar;

        // Activity page
        OpenWebButton.Click += OpenWebButton_Click;
        LanIpCopyButton.Click += CopyHostIpButton_Click;
        ExternalIpCopyButton.Click += CopyHostIpButton_Click;
        AddChildren(WebControlStatusRow, WebStatusBullet, WebStatusText, OpenWebButton);
        AddChildren(WebControlCardLayout,
            WebControlStatusRow, HostText, IpText, LanIpCopyButton,
            HostPublicIpv4Text, ExternalIpCopyButton, FirewallProfileText);

        MoveWorldsButton.Click += MoveWorldsButton_Click;
        AddGameServerButton.Click += AddGameServerButton_Click;
        var runningNowServerButton = new FrameworkElementFactory(typeof(Button));
        runningNowServerButton.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ServerCardViewModel.DisplayName)));
        runningNowServerButton.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(RunningNowServerButton_Click));
        RunningNowItemsControl.ItemTemplate = new DataTemplate { VisualTree = runningNowServerButton };
        RunningNowSection.Child = AddChildren(new StackPanel(),
            RunningNowSummaryText, MoveWorldsButton, AddGameServerButton, DemoServerLimitText,
            RunningNowItemsControl, NoServerProfilesText, RunningNowOperationsText);

        LicenceCodeBox.TextChanged += LicenceCodeBox_TextChanged;
        LicenceCodeBox.LostKeyboardFocus += LicenceCodeBox_LostKeyboardFocus;
        LicenceCodePanel.Child = AddChildren(new StackPanel(), LicenceCodeBox, LicenceCodeProblemText);
        CheckEditionNowButton.Click += CheckEditionNowButton_Click;
        AddChildren(DemoHeldPanel,
            LicenceCodePanel, DemoHeldFeaturesList, DemoKeptText, DemoSteamBuyText, CheckEditionNowButton);
        DemoFullVersionSection.Child = DemoHeldPanel;

        var upgradeAddGameServerButton = new Button { Content = "Add game server" };
        upgradeAddGameServerButton.Click += UpgradeAddGameServerButton_Click;
        DismissUpgradeButton.Click += DismissUpgradeButton_Click;
        DemoUpgradePanel.Child = AddChildren(new StackPanel(),
            DemoUpgradeSummaryText, upgradeAddGameServerButton, DismissUpgradeButton);

        AddChildren(ActivityPage,
            WebControlCardLayout, RunningNowSection, FeedbackBorder, DemoFullVersionSection, DemoUpgradePanel);
        ActivityPageScrollViewer.Content = ActivityPage;

        // Network page
        AddChildren(NetworkPage,
            ManagedPortsSection, RemotePortalSection, DiscordSection,
            WebAccessSection, OffsiteBackupsSection, PeldedexSettingsBackupSection);
        NetworkPageScrollViewer.Content = NetworkPage;

        // Host page
        RegisterAdminApprovalButton.Click += RegisterAdminApprovalButton_Click;
        UnregisterAdminApprovalButton.Click += UnregisterAdminApprovalButton_Click;
        AdminApprovalSection.Child = AddChildren(new StackPanel(),
            RegisterAdminApprovalButton, UnregisterAdminApprovalButton, AdminApprovalStatusText);
        AddChildren(HostPage, HostPowerCard, PeldedexUpdatesCard, AdminApprovalSection, PlayerWarningsSection);
        HostPageScrollViewer.Content = HostPage;

        // Settings page
        DesktopGadgetsToggle.Click += DesktopGadgetsToggle_Click;
        DesktopGadgetsSection.Child = AddChildren(new StackPanel(), DesktopGadgetsErrorText, DesktopGadgetsToggle);
        LanguageComboBox.Items.Add("English");
        LanguageComboBox.Items.Add("Español");
        LanguageComboBox.SelectionChanged += LanguageComboBox_SelectionChanged;
        AddChildren(LanguageSelectorPanel, LanguageComboBox);
        LanguageSection.Child = LanguageSelectorPanel;
        UsageStatisticsSeeButton.Click += UsageStatisticsSeeButton_Click;
        UsageStatisticsToggle.Click += UsageStatisticsToggle_Click;
        UsageStatisticsSection.Child = AddChildren(new StackPanel(),
            UsageStatisticsErrorText, UsageStatisticsSeeButton, UsageStatisticsToggle);
        AddChildren(SettingsPage,
            FullVersionEditionBadge, WeeklyDigestSection, DiagnosticsSection, WebsiteFeedbackSection,
            DesktopGadgetsSection, LanguageSection, UsageStatisticsSection);
        SettingsPageScrollViewer.Content = SettingsPage;

        // Each server's view sits in its own DetachableViewHost, which FocusPopOutButton_Click pops out.
        var serverPopOutHost = new FrameworkElementFactory(typeof(DetachableViewHost));
        serverPopOutHost.SetBinding(DetachableViewHost.ViewKeyProperty, new Binding(nameof(ServerCardViewModel.PopOutKey)));
        serverPopOutHost.SetBinding(DetachableViewHost.ViewTitleProperty, new Binding(nameof(ServerCardViewModel.DisplayName)));
        serverPopOutHost.AddHandler(LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is DetachableViewHost { View: null } host) host.View = new ContentControl { Content = host.DataContext };
        }));
        ServerPopOutHosts.ItemTemplate = new DataTemplate { VisualTree = serverPopOutHost };
        AddChildren(PageHost,
            ServerEditor, ServerPopOutHosts, ServerPage, ActivityPageScrollViewer,
            NetworkPageScrollViewer, HostPageScrollViewer, SettingsPageScrollViewer);

        var body = new Grid();
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(PageHost, 1);
        AddChildren(body, NavigationSidebar, PageHost);

        // Overlays
        StartupOverlay.Child = StartupStepsPanel;

        HardShutdownButton.Click += HardShutdownButton_Click;
        ShutdownOverlay.Child = AddChildren(new StackPanel(),
            ShutdownIndeterminateBar, ShutdownStepsPanel, ShutdownProgressText, HardShutdownButton);
        ShutdownOverlay.Visibility = Visibility.Collapsed;

        ShortcutOverlay.Child = ShortcutOverlayText;
        ShortcutOverlay.Visibility = Visibility.Collapsed;

        CopyConfirmationToast.Child = AddChildren(new StackPanel { Orientation = Orientation.Horizontal },
            TransientFeedbackIcon, CopyConfirmationToastText);
        CopyConfirmationToast.Visibility = Visibility.Collapsed;

        QuickJumpSearchBox.TextChanged += QuickJumpSearchBox_TextChanged;
        QuickJumpSearchBox.PreviewKeyDown += QuickJumpSearchBox_PreviewKeyDown;
        QuickJumpResultsList.MouseUp += QuickJumpResultsList_MouseUp;
        var quickJumpPanel = new Border
        {
            Child = AddChildren(new StackPanel(), QuickJumpSearchBox, QuickJumpResultsList),
        };
        quickJumpPanel.MouseLeftButtonDown += QuickJumpPanel_MouseLeftButtonDown;
        QuickJumpOverlay.Child = quickJumpPanel;
        QuickJumpOverlay.MouseLeftButtonDown += QuickJumpOverlay_MouseLeftButtonDown;
        QuickJumpOverlay.Visibility = Visibility.Collapsed;

        // Window root
        WindowRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        WindowRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        WindowRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(StickyNavigationBar, 1);
        Grid.SetRow(body, 2);
        foreach (UIElement overlay in new UIElement[] { StartupOverlay, ShutdownOverlay, ShortcutOverlay, CopyConfirmationToast, QuickJumpOverlay })
        {
            Grid.SetRowSpan(overlay, 3);
        }
        AddChildren(WindowRoot,
            TitleBar, StickyNavigationBar, body,
            StartupOverlay, ShutdownOverlay, ShortcutOverlay, CopyConfirmationToast, QuickJumpOverlay);

        // As x:Name would, each field's element takes the field's name in the window's name scope,
        // so FindName and Button.Name find it.
        NameScope.SetNameScope(this, new NameScope());
        foreach (var field in typeof(MainWindow).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (field.IsAssembly && field.GetValue(this) is FrameworkElement element)
            {
                element.Name = field.Name;
                RegisterName(field.Name, element);
            }
        }

        Content = WindowRoot;
    }

    /// <summary>
    /// Adds the children in the given order and returns the same panel, so a panel can be built
    /// inline as another panel's child. With no children the panel comes back unchanged.
    /// </summary>
    private static T AddChildren<T>(T panel, params UIElement[] children) where T : Panel
    {
        // Children.Add appends, so in a Grid the element listed last draws on top of others
        // sharing its cell.
        foreach (var child in children)
        {
            // WPF throws if the element already has a parent. Each control may therefore appear in
            // only one AddChildren call or Child assignment.
            panel.Children.Add(child);
        }
        // Returning the panel typed as T lets the caller assign it to Child or pass it to another
        // AddChildren without a cast, as with the new WrapPanel for StickyNavigationBar.
        return panel;
    }
}
