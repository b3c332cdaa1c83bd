/*
 * Shows and edits router port forwarding in a WPF card, with every list, table and tile built in
 * code. The card is the IManagedPortsView for a ManagedPortsViewModel that Attach creates: the
 * view model reads the draft settings through the four getters and pushes results back through
 * Render, ShowStatusText and the two progress methods. Render fills the settings fields only while
 * no unsaved draft exists, then redraws the router line, the manual-setup route, the host
 * reservation, the conflict notice, the per-game cards and the additional rules, in that order.
 * Two pieces of shared state tie this together. The _populating flag makes change handlers ignore
 * writes the code itself makes. _savedRuleButtons gathers every generated button that acts on
 * saved rules, so UpdateEditorControls can enable or disable all of them together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Desktop
{
    public partial class ManagedPortsCard : UserControl, IManagedPortsView
    {
        // The status the cards were last drawn from: a package setting's own
        // save redraws them with the new accent.
        ManagedPortsStatus _renderedStatus;

        public ManagedPortsCard()
        {
            InitializeComponent();
            // The field initializer leaves _populating true while InitializeComponent runs. Change
            // events raised as the XAML sets initial control states therefore never mark the view
            // model changed, and the flag only drops once the controls exist.
            _populating = false;
        }

        /// <summary>
        /// Null until Attach runs. Several handlers test for null and return early, so events
        /// arriving before Attach change nothing.
        /// </summary>
        internal ManagedPortsViewModel ViewModel { get; private set; }

        // Creates the view model — the port conflict notice stays with the
        // shell, which paints notices.
        internal void Attach(IDesktopShell shell, GameServersViewModel servers, Action<Visibility, string> showConflict)
        {
            // Replaces the no-op default. Every Render passes the conflict notice's visibility and
            // text through this callback, so the shell mirrors the notice shown here.
            _showConflict = showConflict;
            ViewModel = new ManagedPortsViewModel(shell, servers, this);
            // Runs after the view model exists, so its editor state, rather than a fresh default,
            // decides which buttons start enabled.
            UpdateEditorControls();
        }

        /// <summary>
        /// IsChecked is a nullable bool and only an explicit true counts, so an indeterminate box
        /// reads as off.
        /// </summary>
        public bool ManagementEnabled => ManagedPortsEnabledCheckBox.IsChecked == true;
        public string RouterAddress => ManagedPortsRouterAddressText.Text;
        public string RouterUserName => ManagedPortsUserNameText.Text;
        public string RouterPassword => ManagedPortsPasswordBox.Password;

        public void ClearPassword()
        {
            // Raised around the clear so that ManagedPortsConfigurationChanged, if the box raises
            // it, does not mark the draft dirty. The finally block lowers the flag even when Clear
            // throws.
            _populating = true;
            try { ManagedPortsPasswordBox.Clear(); }
            finally { _populating = false; }
        }

        public void ShowStatusText(string text) => ManagedPortsStatusText.Text = text;

        /// <summary>
        /// Holds the generated Take over, Delete Old Rule and Delete Empty Row buttons from the
        /// current drawing. It is emptied whenever the cards are rebuilt, so stale buttons are
        /// never toggled.
        /// </summary>
        readonly List<Button> _savedRuleButtons = new List<Button>();
        /// <summary>
        /// True from construction until the constructor body ends, and again while Render or
        /// ClearPassword write control values. While it is true, the mode and configuration
        /// handlers do nothing.
        /// </summary>
        bool _populating = true;
        /// <summary>
        /// A discard-taking no-op until Attach supplies the shell's callback, so Render can call it
        /// without a null check.
        /// </summary>
        Action<Visibility, string> _showConflict = (_, _) => { };

        private async void SaveManagedPortsButton_Click(object sender, RoutedEventArgs e) => await ViewModel.SaveAsync();

        /// <summary>
        /// Uses the same forced refresh that Check again uses.
        /// </summary>
        private async void RefreshManagedPortsButton_Click(object sender, RoutedEventArgs e) => await ViewModel.RefreshBestEffortAsync(force: true);

        private async void ApplyManagedPortsButton_Click(object sender, RoutedEventArgs e) => await ViewModel.ApplyAsync();

        // Choosing a sharing choice on its own persists the configuration, so
        // turning Managed Ports off takes effect without a separate Save.
        private async void ManagedPortsModeChanged(object sender, RoutedEventArgs e)
        {
            // Marks the draft changed first; that call returns early on its own when populating or
            // unattached. The guard below then skips the route redraw and any save in those same
            // cases.
            ManagedPortsConfigurationChanged(sender, e);
            if (_populating || ViewModel == null) return;
            ShowOnOrOff();
            // Only switching management off saves at once. Switching it on leaves a dirty draft
            // that needs router details and a Save.
            if (!ManagementEnabled)
                await ViewModel.SaveAsync();
        }

        // The manual route shows exactly when it is the way in: managed ports
        // are off, the router needs manual setup, or this was opened by hand.
        bool _routerNeedsManualSetup;
        /// <summary>
        /// Set by the show-by-hand button and cleared by Check again. It keeps the manual route
        /// open even while managed ports are on and working.
        /// </summary>
        bool _byHandOpen;

        /// <summary>
        /// Worked cases: off gives true whatever the other flags say; on, with no manual setup
        /// needed and not opened by hand, gives false; on with byHandOpen true gives true. The
        /// method reads no instance state.
        /// </summary>
        internal static bool ShowsByHand(bool enabled, bool routerNeedsManualSetup, bool byHandOpen)
            => !enabled || routerNeedsManualSetup || byHandOpen;

        void ShowOnOrOff()
        {
            bool byHand = ShowsByHand(ManagementEnabled, _routerNeedsManualSetup, _byHandOpen);
            // The two panels never both show. When the manual route applies, the on panel
            // collapses even if management is enabled; when management is off, only the manual
            // panel and its badge show.
            ManagedPortsOnPanel.Visibility = ManagementEnabled && !byHand ? Visibility.Visible : Visibility.Collapsed;
            ManagedPortsByHandPanel.Visibility = byHand ? Visibility.Visible : Visibility.Collapsed;
            ManagedPortsByHandBadge.Visibility = byHand ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// async void so the copy-button lambdas can call it. When ViewModel is null, the
        /// null-conditional skips the whole call, so the clipboard is not written either.
        /// </summary>
        async void CopyManualSetup(string text)
            => ViewModel?.ReportManualCopy(await NativeClipboard.TrySetTextAsync(text));

        private void ShowByHandButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the flag changes. ShowOnOrOff re-evaluates the routes, so the manual panel
            // appears without a full re-render.
            _byHandOpen = true;
            ShowOnOrOff();
        }

        // Re-reads this PC and the router, then redraws which route is shown.
        private async void CheckAgainButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is cleared before the refresh, so ShowOnOrOff afterwards shows the
            // automatic route again if the fresh status no longer needs manual setup.
            _byHandOpen = false;
            await ViewModel.RefreshBestEffortAsync(force: true);
            ShowOnOrOff();
        }

        // Reports the router on the view as the wrong one.
        private async void ReportWrongRouterButton_Click(object sender, RoutedEventArgs e)
            => await ViewModel.ReportRouterAsync(wrongRouter: true);

        // The untested choice: tries the router package the button carries.
        private async void TryUntestedRouterPackageButton_Click(object sender, RoutedEventArgs e)
        {
            // The package id rides in the button's Tag, which RenderRouter sets. A sender whose
            // Tag is not a string does nothing.
            if (!(sender is FrameworkElement element) || element.Tag is not string packageId) return;
            await ViewModel.TryUntestedRouterPackageAsync(packageId);
        }

        private async void ReportRouterButton_Click(object sender, RoutedEventArgs e)
            => await ViewModel.ReportRouterAsync(wrongRouter: false);

        private void OpenRouterPage(Uri page)
        {
            // UseShellExecute hands the address to the Windows shell so the default browser opens
            // it. AbsoluteUri passes the full escaped form of the address.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException)
            {
                // Windows had no browser to offer for the address; say so —
                // the address stays shown to type in by hand.
                ViewModel?.ReportRouterPageNotOpened();
            }
        }

        // The manual setup as maintained: what to type into the router above
        // the cards, with a Copy beside every value.
        void RenderByHand(ManagedPortsStatus status)
        {
            ManagedPortsByHandPanel.Children.Clear();
            // Recorded here so that ShowOnOrOff, which Render calls right after, sees it. It stays
            // false while management is off, because the off state already shows this route.
            _routerNeedsManualSetup = status.Configuration.Enabled && status.RouterNeedsManualSetup;
            bool on = status.Configuration.Enabled;
            var host = status.HostAdapter;
            var rows = ManualRouterSetup.Ports(status.Rules);
            // Precedence is the status's effective address, then the configured address if it is
            // non-empty, then the detected gateway. The result may still be null, and then the
            // address row below is skipped.
            string router = status.EffectiveRouterAddress
                ?? (status.Configuration.RouterAddress.Length != 0 ? status.Configuration.RouterAddress : status.DetectedGatewayAddress);
            var sharing = new StackPanel();
            // Names the detected router, when there is one.
            if (on && status.RouterIdentity is { IsDetected: true } found)
            {
                var name = new TextBlock { Text = found.DisplayName, FontSize = 16, FontWeight = FontWeights.Bold, Tag = "peldedex-no-translate", ToolTip = found.HoverText };
                AutomationProperties.SetName(name, NativePresentationRules.ManagedPortsRouterAccessibleName(found));
                sharing.Children.Add(name);
            }
            // The property pattern rejects both null and an empty reason, so only a real
            // explanation adds a warning-coloured line.
            if (on && status.ManualSetupReason is { Length: > 0 } why)
                sharing.Children.Add(new TextBlock { Text = why, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("WarningBrush"), Margin = new Thickness(0, 2, 0, 4) });
            if (router != null)
            {
                var grid = AutoGrid(4);
                SetRow(grid, 0, 0, Cell("Router address"));
                SetRow(grid, 0, 1, ValueCell(router));
                SetRow(grid, 0, 2, CopyButton("Router address", router));
                // The router's own page, when one is known for the address —
                // opened in a new browser window.
                if (ManualRouterSetup.RouterPage(router) is Uri page)
                {
                    var open = new Button { Content = "Open router page", Style = (Style)FindResource("SmallButtonStyle"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                    open.Click += (_, _) => OpenRouterPage(page);
                    SetRow(grid, 0, 3, open);
                }
                sharing.Children.Add(grid);
            }
            // The bordered card is added only when something went into it. An off state with no
            // known router address adds no empty card.
            if (sharing.Children.Count != 0)
                ManagedPortsByHandPanel.Children.Add(new Border { Style = (Style)FindResource("InnerCardStyle"), Child = sharing, Margin = new Thickness(0, 4, 0, 0) });
            if (host != null)
            {
                ManagedPortsByHandPanel.Children.Add(SectionTitle("Reserve this PC's address"));
                var grid = AutoGrid(3);
                // Each pair's first item serves as both the row label and the copy button's name,
                // so the accessible names read "Copy Name", "Copy MAC" and "Copy IP".
                var pairs = new[] { ("Name", Environment.MachineName), ("MAC", host.HardwareAddress), ("IP", host.Ipv4) };
                for (int row = 0; row < pairs.Length; row++)
                {
                    SetRow(grid, row, 0, Cell(pairs[row].Item1));
                    SetRow(grid, row, 1, ValueCell(pairs[row].Item2));
                    SetRow(grid, row, 2, CopyButton(pairs[row].Item1, pairs[row].Item2));
                }
                ManagedPortsByHandPanel.Children.Add(grid);
            }
            if (rows.Count != 0)
            {
                // Passes the shared table builder this card's own cell factories. Headers get bold
                // labels and protocol gets a muted label. Values become selectable boxes, with the
                // server-name column switched to the system message font. The copy-button builder
                // is passed as well.
                var table = PortsTable(rows, host?.Ipv4, text => Cell(text, bold: true), text => Cell(text), (text, name) =>
                {
                    var box = ValueCell(text);
                    if (name) box.FontFamily = SystemFonts.MessageFontFamily;
                    return box;
                }, CopyButton);
                table.Margin = new Thickness(0, 14, 0, 0);
                ManagedPortsByHandPanel.Children.Add(table);
            }
            // With management off the rebuild stops here, so Check again and Report this router
            // only appear while managed ports are on.
            if (!on) return;
            var retest = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            var checkAgain = new Button { Content = "Check again", Style = (Style)FindResource("SmallButtonStyle"), Margin = new Thickness(0, 0, 8, 0) };
            // These buttons are rebuilt on every render, each with fresh handlers. The old ones
            // leave with the panel children cleared at the top.
            checkAgain.Click += CheckAgainButton_Click;
            var report = new Button { Content = "Report this router", Style = (Style)FindResource("SmallButtonStyle") };
            report.Click += ReportRouterButton_Click;
            retest.Children.Add(checkAgain);
            retest.Children.Add(report);
            ManagedPortsByHandPanel.Children.Add(retest);
        }

        // The same table, whatever fills the cells.
        internal static Grid PortsTable(IReadOnlyList<ManualRouterSetup.Port> ports, string ipv4,
            Func<string, UIElement> header, Func<string, UIElement> label,
            Func<string, bool, FrameworkElement> value, Func<string, string, Button> copy)
        {
            Grid grid = new Grid { HorizontalAlignment = HorizontalAlignment.Left };
            // Nine auto-width columns, as pairs of value and copy: name 0–1, protocol 2 (no copy),
            // IP 3–4, start port 5–6, end port 7–8. Headers span each pair.
            for (int col = 0; col < 9; col++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            void Place(UIElement element, int row, int column, int span = 1)
            {
                // Rows are added on demand, so any row index can be placed without counting rows
                // first.
                while (grid.RowDefinitions.Count <= row)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(element, row);
                Grid.SetColumn(element, column);
                Grid.SetColumnSpan(element, span);
                grid.Children.Add(element);
            }

            // A value and its Copy, in two neighbouring columns.
            void ValueWithCopy(int row, int column, string what, string text, bool name = false)
            {
                var box = value(text, name);
                box.HorizontalAlignment = HorizontalAlignment.Left;
                Place(box, row, column);
                var button = copy(what, text);
                button.HorizontalAlignment = HorizontalAlignment.Left;
                // The right margin separates each copy button from the next value column.
                button.Margin = new Thickness(0, 0, 16, 0);
                Place(button, row, column + 1);
            }

            // The header tuples give text, first column and span, matching the value-and-copy
            // pairs laid out below; row 0 holds the headers.
            foreach (var (text, column, span) in new[] { ("Name", 0, 2), ("Protocol", 2, 1), ("IP", 3, 2), ("Start port", 5, 2), ("End port", 7, 2) })
                Place(header(text), 0, column, span);
            for (int i = 0; i < ports.Count; i++)
            {
                var p = ports[i];
                int row = i + 1;
                // The copy name for the server cell is the server name itself. name: true lets the
                // value factory choose a different font for this column.
                ValueWithCopy(row, 0, p.Server, p.Server, name: true);
                Place(label(p.Protocol), row, 2);
                // Without an IPv4 address, the IP cells stay empty on every row while the header
                // still shows.
                if (ipv4 != null) ValueWithCopy(row, 3, $"{p.Server} IP", ipv4);
                // Copy names are prefixed with the server, e.g. "Copy <server> start port", so
                // screen readers can tell rows apart.
                ValueWithCopy(row, 5, $"{p.Server} start port", p.StartPort);
                ValueWithCopy(row, 7, $"{p.Server} end port", p.EndPort);
            }
            return grid;
        }

        static Grid AutoGrid(int columns)
        {
            // Left-aligned so the auto columns hug their content instead of stretching across the
            // panel.
            var grid = new Grid { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            for (int col = 0; col < columns; col++)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            return grid;
        }

        static void SetRow(Grid grid, int row, int column, UIElement element)
        {
            // Same on-demand row growth as Place in PortsTable, but without a column span.
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        /// <summary>
        /// Bold cells take the main text brush, plain ones the muted brush. The right margin spaces
        /// the grid columns.
        /// </summary>
        TextBlock Cell(string text, bool bold = false)
            => new TextBlock { Text = text, Margin = new Thickness(0, 3, 16, 3), VerticalAlignment = VerticalAlignment.Center,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = bold ? (Brush)FindResource("TextBrush") : (Brush)FindResource("MutedBrush") };

        /// <summary>
        /// A read-only-looking TextBox in the selectable style, so values can be selected and
        /// copied by hand, in a fixed-width font. It is tagged "peldedex-no-translate".
        /// </summary>
        TextBox ValueCell(string text)
            => new TextBox { Text = text, Style = (Style)FindResource("SelectableTextStyle"),
                FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center, Tag = "peldedex-no-translate" };

        Button CopyButton(string what, string text)
        {
            // The visible content is a single glyph from the Segoe MDL2 Assets font, so the
            // tooltip and accessible name carry the meaning.
            var copy = new Button
            {
                Content = "\uE8C8", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
                Width = 30, Height = 30, Padding = new Thickness(0), Style = (Style)FindResource("SmallButtonStyle"),
                VerticalAlignment = VerticalAlignment.Center, ToolTip = "Copy"
            };
            AutomationProperties.SetName(copy, "Copy " + what);
            // The lambda captures this call's text, so each button copies its own value.
            copy.Click += (_, _) => CopyManualSetup(text);
            return copy;
        }

        TextBlock SectionTitle(string title)
            => new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, ManagedPortsByHandPanel.Children.Count == 0 ? 4 : 14, 0, 0) };

        private void ManagedPortsConfigurationChanged(object sender, RoutedEventArgs e)
        {
            // Ignores writes made while populating and events arriving before Attach.
            if (_populating || ViewModel == null) return;
            ViewModel.MarkChanged();
        }

        public void UpdateEditorControls()
        {
            // Saved router access and rule choices describe the complete saved
            // setup. Existing text remains readable, but editing it is disabled
            // and marked unavailable until Managed Ports is enabled.
            bool managedPortsOn = ManagementEnabled;
            ManagedPortsRouterAddressText.IsEnabled = managedPortsOn;
            ManagedPortsUserNameText.IsEnabled = managedPortsOn;
            ManagedPortsPasswordBox.IsEnabled = managedPortsOn;
            ManagedPortsRouterAddressText.Opacity = managedPortsOn ? 1.0 : 0.62;
            ManagedPortsUserNameText.Opacity = managedPortsOn ? 1.0 : 0.62;
            ManagedPortsRouterAddressText.Cursor = managedPortsOn ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.No;
            ManagedPortsUserNameText.Cursor = managedPortsOn ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.No;
            // Before Attach there is no view model, so a freshly constructed editor state decides
            // the result.
            var editor = ViewModel?.Editor ?? new ManagedPortsEditorState();
            bool savedRulesAvailable = editor.CanUseSavedRules(managedPortsOn);
            // Refresh and Apply read and change the router as SAVED. Neither
            // runs while new settings are unsaved — the notice says so: its
            // result would describe something other than what is on screen,
            // and an Apply would make it happen for real.
            RefreshManagedPortsButton.IsEnabled = savedRulesAvailable;
            ApplyManagedPortsButton.IsEnabled = savedRulesAvailable;
            // Covers every generated saved-rule button from the last drawing, so all of them
            // follow the same rule as Refresh and Apply.
            foreach (var button in _savedRuleButtons) button.IsEnabled = savedRulesAvailable;
            ManagedPortsDraftNotice.Visibility = editor.IsDirty ? Visibility.Visible : Visibility.Collapsed;
            ManagedPortsDraftNotice.Text = "Unsaved changes. Choose Sign in before refreshing or changing router rules.";
        }

        void IManagedPortsView.ShowCheckProgress(OperationProgressView view)
        {
            // Hidden is treated as a separate case; any other value shows the progress control
            // with that view.
            if (view == OperationProgressView.Hidden) { ManagedPortsCheckProgress.Hide(); return; }
            ManagedPortsCheckProgress.Show(view);
        }

        // The router that is maintained: its name, the address shown, and the
        // one action that assumes the router has been wrong.
        void RenderRouter(ManagedPortsStatus status)
        {
            var router = status.RouterIdentity;
            // Only a detected router with a driver is maintained automatically.
            bool automatic = status.Configuration.Enabled && router.IsDetected && router.DriverId != null;
            ManagedPortsRouterLine.Visibility = automatic ? Visibility.Visible : Visibility.Collapsed;
            ManagedPortsRouterName.Text = router.DisplayName;
            ManagedPortsRouterName.ToolTip = router.HoverText;
            AutomationProperties.SetName(ManagedPortsRouterLine, NativePresentationRules.ManagedPortsRouterAccessibleName(router));
            // Falls back to the configured address, which may be empty, when no effective address
            // is known.
            ManagedPortsRouterAddressLine.Text = status.EffectiveRouterAddress ?? status.Configuration.RouterAddress;
            ReportWrongRouterButton.Visibility = automatic ? Visibility.Visible : Visibility.Collapsed;
            TryUntestedRouterPackageButton.Visibility = status.UntestedRouterPackage == null ? Visibility.Collapsed : Visibility.Visible;
            // The click handler reads the package id back from this Tag. When no untested package
            // exists, the Tag becomes null and the button collapses.
            TryUntestedRouterPackageButton.Tag = status.UntestedRouterPackage?.PackageId;
            TryUntestedRouterPackageButton.ToolTip = status.UntestedRouterPackage?.Detail;
            // A router that needs signing in shows the sign-in; a rejected
            // sign-in says why.
            ManagedPortsSignInPanel.Visibility = status.RouterNeedsSignIn ? Visibility.Visible : Visibility.Collapsed;
            // ManualSetupReason doubles as the rejection message, with null turned into empty.
            // Empty text then collapses the line on the next statement.
            ManagedPortsSignInReason.Text = status.RouterSignInRejected ? status.ManualSetupReason ?? string.Empty : string.Empty;
            ManagedPortsSignInReason.Visibility = ManagedPortsSignInReason.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            ApplyManagedPortsButton.Visibility = status.IsReachable ? Visibility.Visible : Visibility.Collapsed;
            ManagedPortsStatusText.Visibility = status.IsReachable ? Visibility.Visible : Visibility.Collapsed;
            // Nothing was read from an unreachable router, so the panel goes
            // rather than showing an empty table.
            ManagedPortsReadPanel.Visibility = status.IsReachable ? Visibility.Visible : Visibility.Collapsed;
        }

        // The router's actual forwarding table — every row it has, Peldedex's
        // or not, switched off or not, with one read-only verdict on whether
        // the required rules are present.
        private void RenderRouterTable(ManagedPortsStatus status)
        {
            var grid = ManagedPortsRouterTableGrid;
            grid.Children.Clear();
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            var rows = status.RouterRows;
            if (rows == null)
            {
                ManagedPortsRouterTableMeta.Text = status.Configuration.Enabled
                    ? "Not read yet. Sign in, or Refresh, to read the router's table."
                    : "Managed Ports is off; the router's table is not read.";
                ManagedPortsRouterTableVerdict.Visibility = Visibility.Collapsed;
                ManagedPortsRouterTableBorder.Visibility = Visibility.Collapsed;
                return;
            }
            // The check time is shown in local time after a separator. When no time is known,
            // nothing is appended.
            var when = status.CheckedAtUtc is DateTimeOffset at ? $" · {at.ToLocalTime():MMM d, h:mm:ss tt}" : string.Empty;
            // Example: 1 row reads "1 row" and 3 read "3 rows". The source falls back to the
            // router's display name when no row source is reported.
            ManagedPortsRouterTableMeta.Text = $"Read from {status.RouterIdentity.DisplayName} at {status.Configuration.RouterAddress}{when} · {rows.Count} row{(rows.Count == 1 ? "" : "s")}. "
                + $"Source: {status.RouterRowsSource ?? status.RouterIdentity.DisplayName}; reading changes nothing on the router.";
            var verification = status.Verification;
            if (verification != null)
            {
                // A tick or an exclamation mark prefixes the summary, and the colour follows the
                // same AllPresent flag.
                ManagedPortsRouterTableVerdict.Text = (verification.AllPresent ? "✓ " : "! ") + verification.Summary;
                ManagedPortsRouterTableVerdict.Foreground = (Brush)FindResource(verification.AllPresent ? "GoodBrush" : "WarningBrush");
                ManagedPortsRouterTableVerdict.Visibility = Visibility.Visible;
            }
            else ManagedPortsRouterTableVerdict.Visibility = Visibility.Collapsed;
            ManagedPortsRouterTableBorder.Visibility = Visibility.Visible;
            var headers = new[] { "#", "Name", "Proto", "External", "Target", "On", "Origin" };
            foreach (var header in headers)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = header == "Name" || header == "Target" ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < headers.Length; c++)
            {
                var cell = new TextBlock { Text = headers[c], Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12, Margin = new Thickness(8, 4, 8, 6) };
                Grid.SetRow(cell, 0); Grid.SetColumn(cell, c); grid.Children.Add(cell);
            }
            if (rows.Count == 0)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var none = new TextBlock { Text = "The router's forwarding table is empty.", Foreground = (Brush)FindResource("MutedBrush"), Margin = new Thickness(8, 4, 8, 4) };
                // Spans all seven header columns in row 1, under the headers.
                Grid.SetRow(none, 1); Grid.SetColumnSpan(none, headers.Length); grid.Children.Add(none);
                return;
            }
            // Created once per redraw and shared by every marked row's band.
            var marked = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#123522")!);
            int row = 1;
            foreach (var observed in rows)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var rule = observed.Rule;
                // A single port shows alone; a range shows start-end. For example, 7777 to 7777
                // gives "7777", and 27015 to 27030 gives "27015-27030".
                string external = rule.StartPort == rule.EndPort ? rule.StartPort.ToString(CultureInfo.InvariantCulture) : $"{rule.StartPort}-{rule.EndPort}";
                var cells = new[]
                {
                    observed.Ordinal.ToString(CultureInfo.InvariantCulture), rule.Application, rule.Protocol.ToString().ToUpperInvariant(),
                    external, rule.TargetIpv4, rule.Enabled ? "yes" : "no",
                    observed.IsPeldedexMarked ? "Peldedex" : "not Peldedex's",
                };
                // The band is added before the row's cells, so it draws behind them: later
                // children in the same grid cell draw on top.
                if (observed.IsPeldedexMarked)
                {
                    var band = new Border { Background = marked, CornerRadius = new CornerRadius(5) };
                    Grid.SetRow(band, row); Grid.SetColumnSpan(band, headers.Length); grid.Children.Add(band);
                }
                for (int c = 0; c < cells.Length; c++)
                {
                    var cell = new TextBox
                    {
                        Text = cells[c], Style = (Style)FindResource("SelectableTextStyle"), FontSize = 13,
                        Margin = new Thickness(8, 3, 8, 3),
                        Opacity = rule.Enabled ? 1 : 0.5,
                        Foreground = (Brush)FindResource(c == 6 ? (observed.IsPeldedexMarked ? "GoodBrush" : "MutedBrush") : "TextBrush"),
                    };
                    // Columns 1, 3 and 4 are Name, External and Target, shown in a fixed-width
                    // font.
                    if (c == 1 || c == 3 || c == 4) cell.FontFamily = new FontFamily("Consolas");
                    Grid.SetRow(cell, row); Grid.SetColumn(cell, c); grid.Children.Add(cell);
                }
                row++;
            }
        }

        public void Render(ManagedPortsStatus status)
        {
            // Router access remains the user's draft until intentionally saved.
            if (!ViewModel.Editor.IsDirty) { _populating = true; try
            {
                ManagedPortsEnabledCheckBox.IsChecked = status.Configuration.Enabled;
                ManagedPortsRouterAddressText.Text = status.Configuration.RouterAddress.Length == 0 ? status.DetectedGatewayAddress ?? string.Empty : status.Configuration.RouterAddress;
                ManagedPortsUserNameText.Text = status.Configuration.RouterUserName;
            } finally { _populating = false; } }
            ManagedPortsStatusText.Text = status.Detail + (status.HasRouterPassword ? " Router password is stored." : string.Empty);
            // A credentialled router at a stored address that cannot be reached
            // right now stands out, every time the view renders — a quiet grey
            // status line reads as nothing.
            bool routerUnreachable = status.Configuration.Enabled && status.HasRouterPassword
                && status.Configuration.RouterAddress.Length != 0 && !status.IsReachable;
            ManagedPortsStatusText.Foreground = (Brush)FindResource(routerUnreachable ? "WarningBrush" : "MutedBrush");
            ManagedPortsStatusText.FontWeight = routerUnreachable ? FontWeights.Bold : FontWeights.Normal;
            RenderRouter(status);
            RenderByHand(status);
            ShowOnOrOff();
            RenderHostReservation(status);
            // An unreachable router's addresses are unknown, so nothing is checked against them.
            var conflicts = status.IsReachable ? status.PortConflicts : Array.Empty<ManagedPortConflict>();
            ManagedPortsConflictNotice.Visibility = conflicts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Take(32) caps the details joined, each separated by a blank line. The trailing note
            // appears whenever the count reaches 32.
            ManagedPortsConflictText.Text = "Inspected router: " + status.Configuration.RouterAddress + ". Disabled rules are excluded; TCP and UDP are checked separately.\n"
                + string.Join("\n\n", conflicts.Take(32).Select(conflict => conflict.Detail))
                + (conflicts.Count >= 32 ? "\nShowing the first 32 conflicts; additional conflicts may exist." : string.Empty);
            _showConflict(ManagedPortsConflictNotice.Visibility, ManagedPortsConflictText.Text);
            ManagedPortsRulesPanel.Children.Clear();
            // Emptied before the rebuild, because BuildGameCard and RenderAdditionalRules add
            // their buttons again.
            _savedRuleButtons.Clear();
            // Kept so SetProjectedPackageAccents can rebuild the cards later without a new status.
            _renderedStatus = status;
            foreach (var game in ManagedPortGroupRules.Games(status.Rules))
                ManagedPortsRulesPanel.Children.Add(BuildGameCard(game));
            RenderAdditionalRules(status);
            // Runs last so the buttons just built take the current enabled state.
            UpdateEditorControls();
        }

        // Each game's tile carries its package's colour; a game with no
        // package wears the neutral border.
        IReadOnlyDictionary<Guid, string> _projectedPackageAccents = new Dictionary<Guid, string>();
        internal void SetProjectedPackageAccents(IReadOnlyDictionary<Guid, string> accentColors)
        {
            // Copied into a new dictionary, so later changes to the caller's dictionary do not
            // reach the cards.
            _projectedPackageAccents = new Dictionary<Guid, string>(accentColors);
            // Saving a package's setting changes the projection, not the
            // status — redraw the cards with the new accent.
            if (_renderedStatus is not { } status) return;
            ManagedPortsRulesPanel.Children.Clear();
            _savedRuleButtons.Clear();
            foreach (var game in ManagedPortGroupRules.Games(status.Rules))
                ManagedPortsRulesPanel.Children.Add(BuildGameCard(game));
            RenderAdditionalRules(status);
            UpdateEditorControls();
        }

        Border BuildGameCard(ManagedPortGame game)
        {
            // A profile without an entry leaves accent null, and GetProjectedPackageAccentRgb
            // turns that into the colour to use.
            _projectedPackageAccents.TryGetValue(game.ProfileId, out var accent);
            var (accentRed, accentGreen, accentBlue) = NativePresentationRules.GetProjectedPackageAccentRgb(accent);
            var accentBrush = new SolidColorBrush(Color.FromRgb(accentRed, accentGreen, accentBlue));
            // Frozen, which makes it read-only; the same brush paints both the border and the
            // swatch.
            accentBrush.Freeze();
            var card = new Border
            {
                Style = (Style)FindResource("InnerCardStyle"),
                BorderBrush = accentBrush, BorderThickness = new Thickness(2),
                Margin = new Thickness(0, 0, 0, 8), Tag = game.ProfileId
            };
            var content = new StackPanel();
            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var swatch = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), Background = accentBrush, BorderBrush = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 9, 0) };
            head.Children.Add(swatch);
            var title = new TextBlock { Text = game.Title, FontSize = 15, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
            Grid.SetColumn(title, 1);
            head.Children.Add(title);
            if (game.CanTakeOver)
            {
                // Retargets a Peldedex-managed router rule at this Host.
                var takeOver = new Button { Content = "Take over", Style = (Style)FindResource("SmallButtonStyle"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = $"Retarget this Peldedex-managed {game.Title} router forward to this Host." };
                var profileId = game.ProfileId;
                // Captures profileId rather than the game. The action is skipped when no view
                // model is attached.
                takeOver.Click += async (_, _) => { if (ViewModel is { } vm) await vm.TakeOverAsync(profileId); };
                // Registered so it is disabled along with the other saved-rule actions while a
                // draft is unsaved.
                _savedRuleButtons.Add(takeOver);
                // Column 3 holds the button. Column 2 is an auto column left empty.
                Grid.SetColumn(takeOver, 3);
                head.Children.Add(takeOver);
            }
            content.Children.Add(head);
            var lines = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var line in game.Ports)
            {
                // Three cells: the port, what it points at, and its state.
                var row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // The fixed widths keep the target and state columns aligned across every row of
                // every card.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(140) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                row.Children.Add(new TextBlock { Text = line.Target, FontSize = 13, VerticalAlignment = VerticalAlignment.Center });
                var service = new TextBlock { Text = line.PointsAt, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(service, 1);
                row.Children.Add(service);
                // The state tone chooses the brush key; every tone but Muted is drawn bold.
                var state = new TextBlock { Text = line.StateLabel, Foreground = (Brush)FindResource(ExternalPortGroupRules.BrushKey(line.StateTone)), FontSize = 12, FontWeight = line.StateTone == ExternalPortTone.Muted ? FontWeights.Normal : FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(state, 2);
                row.Children.Add(state);
                lines.Children.Add(new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(30, 54, 87)), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 4, 0, 4), Child = row });
            }
            content.Children.Add(lines);
            if (game.Note.Length > 0)
                content.Children.Add(new TextBlock { Text = game.Note, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap });
            card.Child = content;
            return card;
        }

        /// <summary>
        /// Returns null when no card carries that profile id.
        /// </summary>
        internal FrameworkElement FindRuleCard(Guid profileId)
            => ManagedPortsRulesPanel.Children.OfType<FrameworkElement>().FirstOrDefault(card => card.Tag is Guid id && id == profileId);

        // Everything the router forwards that is not one of our guide rows.
        void RenderAdditionalRules(ManagedPortsStatus status)
        {
            // The router table is redrawn first, from the same status, so it and the rule groups
            // always agree.
            RenderRouterTable(status);
            ManagedPortsAdditionalRulesPanel.Children.Clear();
            // An unreachable router contributes no rules or empty rows, which leads to the
            // unavailable message below.
            var rules = status.IsReachable ? status.AdditionalRules : Array.Empty<ManagedPortAdditionalRule>();
            var empty = status.IsReachable ? status.EmptyRows : Array.Empty<ManagedPortEmptyRow>();
            if (rules.Count == 0 && empty.Count == 0)
            {
                ManagedPortsAdditionalRulesPanel.Children.Add(new TextBlock { Text = status.IsReachable ? "No additional forwarding rules were observed." : "Router rules are unavailable; inspect the saved router configuration to see the full list.", TextWrapping = TextWrapping.Wrap, Foreground = (Brush)FindResource("MutedBrush") });
                return;
            }
            // Each group of rules has its own heading and colours; only
            // possible old rules offer deletion.
            var unknownBrush = (Brush)FindResource("WarningBrush");
            var oldBrush = new SolidColorBrush(Color.FromRgb(101, 169, 237));
            var unknownFill = new SolidColorBrush(Color.FromRgb(49, 39, 17));
            var oldFill = new SolidColorBrush(Color.FromRgb(18, 43, 68));
            foreach (var group in ManagedPortsViewModel.GroupAdditionalRules(rules))
            {
                // Deletion is offered only in the possible-old group, and even there only for rows
                // the view model approves.
                bool deletable = group.Kind == ManagedPortsViewModel.AdditionalRuleKind.PossibleOld;
                // Every group except Other is drawn in the warning colours; Other uses the blue
                // scheme.
                bool mayBeAttacker = group.Kind != ManagedPortsViewModel.AdditionalRuleKind.Other;
                AddRuleGroupHeading(ManagedPortsViewModel.AdditionalRuleGroupTitle(group.Kind), ManagedPortsViewModel.AdditionalRuleGroupNote(group.Kind), mayBeAttacker ? unknownBrush : oldBrush);
                foreach (var row in group.Rules)
                {
                    Button action = null;
                    if (deletable && ManagedPortsViewModel.CanOfferOldManagedPortRuleDeletion(row))
                    {
                        action = new Button { Content = "Delete Old Rule", Style = (Style)FindResource("SmallButtonStyle"), ToolTip = "Review the exact rule and explicitly confirm its deletion. Current game requirements cannot be deleted here." };
                        // Captures this row, so each button deletes only its own rule.
                        action.Click += async (_, _) => await ViewModel.DeleteOldRuleAsync(row);
                        _savedRuleButtons.Add(action);
                    }
                    AddRuleTile(ManagedPortsViewModel.AdditionalRuleName(row.Rule), ManagedPortsViewModel.AdditionalRuleLine(row.Rule), ManagedPortsViewModel.DescribeManagedPortRule(row.Rule) + "\n" + row.Detail,
                        mayBeAttacker ? unknownBrush : oldBrush, mayBeAttacker ? unknownFill : oldFill, action);
                }
            }
            if (empty.Count > 0)
            {
                // Switched off and pointing at nothing: each blank row can be deleted.
                AddRuleGroupHeading("Empty router rows", "Blank, disabled rows that forward nothing. Delete removes the row itself.", oldBrush);
                foreach (var row in empty)
                {
                    var delete = new Button { Content = "Delete Empty Row", Style = (Style)FindResource("SmallButtonStyle") };
                    delete.Click += async (_, _) => await ViewModel.DeleteEmptyRowAsync(row);
                    _savedRuleButtons.Add(delete);
                    // RowIndex is zero-based and shown plus one, so index 0 reads as "row 1".
                    // These tiles carry no tooltip detail.
                    AddRuleTile(string.Format(CultureInfo.InvariantCulture, "Empty disabled router row {0}", row.RowIndex + 1), "No ports are forwarded by this blank row.", null, oldBrush, oldFill, delete);
                }
            }
        }

        void AddRuleGroupHeading(string title, string note, Brush brush)
        {
            // No top margin under the card's own heading; between two
            // headings, a little breathing room.
            var heading = new StackPanel { Margin = new Thickness(0, ManagedPortsAdditionalRulesPanel.Children.Count == 0 ? 0 : 10, 0, 6) };
            heading.Children.Add(new TextBlock { Text = title, Foreground = brush, FontWeight = FontWeights.Bold, FontSize = 15, TextWrapping = TextWrapping.Wrap });
            heading.Children.Add(new TextBlock { Text = note, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            ManagedPortsAdditionalRulesPanel.Children.Add(heading);
        }

        void AddRuleTile(string name, string line, string detail, Brush border, Brush fill, Button action)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Name and line are trimmed with an ellipsis; the full description is in the tile's
            // tooltip.
            text.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = line, Foreground = (Brush)FindResource("MutedBrush"), FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 1, 0, 0) });
            grid.Children.Add(text);
            if (action is not null)
            {
                // Only a tile with an action gets the auto-width second column filled. Without
                // one, the text takes the whole row.
                action.VerticalAlignment = VerticalAlignment.Center;
                action.Margin = new Thickness(10, 0, 0, 0);
                Grid.SetColumn(action, 1);
                grid.Children.Add(action);
            }
            ManagedPortsAdditionalRulesPanel.Children.Add(new Border
            {
                Child = grid, BorderBrush = border, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(9),
                Background = fill, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 0, 6), ToolTip = detail
            });
        }

        // The Host's address reservation: its chip, wording, facts to copy
        // into the router's own reservation form, and its actions.
        public void RenderHostReservation(ManagedPortsStatus status)
        {
            // An unreachable router passes null. When Present reports the card as not visible, the
            // card collapses and nothing else is touched.
            var presented = HostReservationPresentationRules.Present(status.IsReachable ? status.HostReservation : null);
            ManagedPortsHostReservationCard.Visibility = presented.IsVisible ? Visibility.Visible : Visibility.Collapsed;
            if (!presented.IsVisible) return;
            var brush = (Brush)FindResource(presented.ChipBrushKey);
            ManagedPortsHostReservationChip.BorderBrush = brush;
            ManagedPortsHostReservationChipText.Foreground = brush;
            ManagedPortsHostReservationChipText.Text = presented.ChipText;
            ManagedPortsHostReservationDetail.Text = presented.Detail;
            ManagedPortsHostReservationFacts.Text = presented.Facts;
            ManagedPortsHostReservationDetails.Visibility = presented.Facts.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            // A null button text both empties the content and hides the button.
            ReserveHostAddressButton.Content = presented.ReserveButtonText ?? string.Empty;
            ReserveHostAddressButton.Visibility = presented.ReserveButtonText == null ? Visibility.Collapsed : Visibility.Visible;
            RemoveHostReservationButton.Visibility = presented.ShowRemove ? Visibility.Visible : Visibility.Collapsed;
            CopyHostReservationButton.Visibility = presented.ShowCopy ? Visibility.Visible : Visibility.Collapsed;
            // Called last, so a reservation change in progress paints over the chip just set.
            ApplyHostReservationChange();
        }

        // A running change paints over whatever the status last said, and the
        // buttons are disabled while it runs.
        public void ApplyHostReservationChange()
        {
            // A non-null label means a change is running. A missing view model counts as idle.
            var label = ViewModel?.HostReservationChange;
            bool busy = label != null;
            ReserveHostAddressButton.IsEnabled = !busy;
            RemoveHostReservationButton.IsEnabled = !busy;
            // When idle, the chip keeps what RenderHostReservation painted.
            if (!busy) return;
            var brush = (Brush)FindResource("AccentBrush");
            ManagedPortsHostReservationChip.BorderBrush = brush;
            ManagedPortsHostReservationChipText.Foreground = brush;
            ManagedPortsHostReservationChipText.Text = OperationProgressPresentationRules.RunningChip(label);
        }

        void IManagedPortsView.ShowHostReservationProgress(OperationProgressView view)
        {
            // Hidden is handled separately; any other value shows this progress control with that
            // view.
            if (view == OperationProgressView.Hidden) { HostReservationProgress.Hide(); return; }
            HostReservationProgress.Show(view);
        }

        private async void ReserveHostAddressButton_Click(object sender, RoutedEventArgs e) => await ViewModel.ReserveHostAddressAsync();

        private async void RemoveHostReservationButton_Click(object sender, RoutedEventArgs e) => await ViewModel.RemoveHostReservationAsync();

        // A failed copy is reported instead of pretending the text was copied.
        private async void CopyHostReservationButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns when there is no status, reservation or adapter. Otherwise the copy text
            // comes from the adapter and the clipboard result is reported.
            if (ViewModel?.Status?.HostReservation?.Adapter is not { } adapter) return;
            ViewModel.ReportCopied(await NativeClipboard.TrySetTextAsync(HostReservationPresentationRules.CopyText(adapter)));
        }
    }
}
