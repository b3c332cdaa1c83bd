/*
 * Manages one server's mods in a WPF window that keeps no mod state of its own. Each read of the
 * mod set and each change to it is a request through the service client, and every reply, a
 * ServerModsResult, goes to Render. Render rebuilds the alerts, installed list, picker, staged
 * change, restore points, players' section and history from that reply. The controls only stage
 * changes; Apply, Roll back and the alert buttons send the requests that act on the server.
 * RunAsync and SaveShareAsync will not start while _busy is set, and a three-second timer reloads
 * for as long as a change is waiting or running.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

// ---------------------------------------------------------------
// Mods
//
// Where a server's mods, mod packs and the order they load in are managed. Each server keeps its
// own: mods are installed on that server and never shared.
//
// The mod controls on this screen only change what is staged; Apply writes the staged set, and
// before changing anything it backs up the world, config and mod list so a bad change can be
// rolled back.
//
// Everything goes through the agent over the pipe, including actually changing a server. The
// window shows what the agent did and when.
// ---------------------------------------------------------------

internal sealed class ModsWindow : Window
{
	private static readonly string[] LinkHosts = { "modrinth.com", "steamcommunity.com", "www.curseforge.com" };

	/// <summary>
	/// Not readonly because SwitchServerAsync replaces it. Payloads read it when they are sent, so
	/// a handler built before a switch still targets the server now on screen.
	/// </summary>
	private Guid _profileId;
	private readonly PeldedexServiceClient _client;
	/// <summary>
	/// Also replaced on a switch. The title, the picker and installed headings, and the text copied
	/// for players all read it.
	/// </summary>
	private string _serverName;

	private readonly TextBlock _title;
	private readonly TextBlock _summary;
	private readonly WrapPanel _strip;
	private readonly StackPanel _working;
	private readonly TextBlock _workingText;

	private readonly StackPanel _alerts;
	private readonly TextBlock _installedHeading;
	private readonly TextBlock _orderHint;
	private readonly StackPanel _installed;
	private readonly Button _checkUpdates;
	private readonly StackPanel _picker;
	private readonly WrapPanel _pickerTabs;
	private readonly StackPanel _pickerBody;
	private readonly TextBox _query;
	private readonly StackPanel _results;
	private readonly ComboBox _sort;
	/// <summary>
	/// Key of the last automatic listing, made of the profile, provider and tab, for example
	/// "{profile}|Modrinth|Packs". ListOnceForThisPicker compares against it so that the re-render
	/// after every reply does not search again.
	/// </summary>
	private string? _listedFor;
	/// <summary>
	/// One entry per card in the current result list: its project ID, its button, whether the list
	/// was of packs, and whether the item had a CannotAddReason. SearchAsync clears it.
	/// UpdateResultButtons re-labels these buttons after each reply.
	/// </summary>
	private readonly List<(string ProjectId, Button Button, bool Packs, bool Blocked)> _resultButtons = new();
	private readonly Border _pending;
	private readonly StackPanel _pendingList;
	private readonly ComboBox _timing;
	private readonly Button _apply;
	private readonly StackPanel _restorePoints;
	private readonly StackPanel _players;
	private readonly StackPanel _history;
	/// <summary>
	/// Reloads while a change is waiting or running. The tick handler stops the timer before it
	/// loads, and Render starts it again only when the new reply is still busy, so a slow reply
	/// never overlaps another tick.
	/// </summary>
	private readonly System.Windows.Threading.DispatcherTimer _poll;

	/// <summary>
	/// The latest reply, and null until the first load succeeds. ApplyAsync, SearchAsync and
	/// ListOnceForThisPicker return early while it is null. The tab and pack-expander handlers
	/// assume it is set.
	/// </summary>
	private ServerModsResult? _result;
	private PickerTab _tab = PickerTab.Mods;
	/// <summary>
	/// Whether the pack's own mods are listed under the pack card. It survives re-renders and is
	/// reset when switching to another server.
	/// </summary>
	private bool _packExpanded;
	/// <summary>
	/// Set while RunAsync or SaveShareAsync waits on the pipe. Both return at once if it is already
	/// set, so a second request is dropped rather than queued. RenderPlayers also reads it.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Created on the first RenderPlayers and then moved into each rebuilt players' list, so a
	/// client pack build that is running keeps its progress display across re-renders.
	/// </summary>
	private OperationProgressPanel? _packProgress;

	/// <summary>
	/// The most recent feedback text. It comes from a reply's LastMessage, from ApplyAsync or from
	/// Toast, whichever ran last.
	/// </summary>
	public string? ResultMessage { get; private set; }

	public ModsWindow(Guid profileId, PeldedexServiceClient client, string serverName)
	{
		// The constructor only builds controls and wires events. No request is sent until Loaded
		// fires.
		_profileId = profileId;
		_client = client;
		_serverName = serverName;
		Title = $"{serverName} mods — Peldedex";
		Width = 1220;
		Height = 860;
		MinWidth = 820;
		MinHeight = 560;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		Background = Brush("BackgroundBrush");
		Foreground = Brush("TextBrush");
		UseLayoutRounding = true;
		PeldedexWindowChrome.Apply(this);

		_title = new TextBlock { FontSize = 26, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
		_summary = new TextBlock { TextWrapping = TextWrapping.Wrap };
		_strip = new WrapPanel { Margin = new Thickness(0, 10, 0, 4) };
		_working = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 8, 0, 0) };
		_workingText = new TextBlock { TextWrapping = TextWrapping.Wrap };

		_alerts = new StackPanel();
		_installedHeading = new TextBlock
		{
			FontSize = 18,
			FontWeight = FontWeights.Bold,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0, 0, 12, 0)
		};
		_orderHint = new TextBlock { TextWrapping = TextWrapping.Wrap };
		_installed = new StackPanel();
		_picker = new StackPanel();
		_pickerTabs = new WrapPanel { Margin = new Thickness(0, 4, 0, 8) };
		_pickerBody = new StackPanel();
		_query = new TextBox { MinWidth = 260, MaxLength = 300, Padding = new Thickness(8, 6, 8, 6) };
		_results = new StackPanel();
		_sort = new ComboBox { MinWidth = 170, Margin = new Thickness(0, 6, 0, 6) };
		_pendingList = new StackPanel();
		_timing = new ComboBox { MinWidth = 280, Margin = new Thickness(0, 6, 0, 6) };
		_restorePoints = new StackPanel();
		_players = new StackPanel();
		_history = new StackPanel();
		// Three seconds between polls while an apply or rollback is waiting or in progress.
		_poll = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

		// Goes through RunAsync like every other action, so the reply re-renders the window and
		// any new update chips appear.
		_checkUpdates = MakeButton("Check for updates", "SecondaryButtonStyle",
			async () => await RunAsync(PipeOperation.CheckServerModUpdates, new ServerIdPayload(_profileId), "Checking for newer versions…"),
			"Asks the mod source whether newer versions exist. Nothing is downloaded.");
		// Each item's Tag holds its ModApplyTiming, and ApplyAsync and RollbackAsync cast the
		// selected item's Tag directly. Every item needs a Tag and something must be selected,
		// which SelectedIndex = 0 guarantees by defaulting to waiting until the server is empty.
		_timing.Items.Add(new ComboBoxItem { Content = "When the server is empty (recommended)", Tag = ModApplyTiming.WhenEmpty });
		_timing.Items.Add(new ComboBoxItem { Content = "Now", Tag = ModApplyTiming.Now });
		_timing.SelectedIndex = 0;

		// RenderPending decides whether this button is enabled.
		_apply = MakeButton("Apply change", "GoodButtonStyle", async () => await ApplyAsync(),
			"Downloads and checks every file, stops the server, backs up the world, config and mod list, applies the change, starts the server and waits for Game Ready. If it does not reach Game Ready, Peldedex puts everything back.");

		var progress = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 0, 0, 6) };
		_working.Children.Add(progress);
		_working.Children.Add(_workingText);

		var pendingBody = new StackPanel();
		pendingBody.Children.Add(Heading("Change to apply"));
		pendingBody.Children.Add(_pendingList);
		pendingBody.Children.Add(Muted("Wait until empty › Stop › World backup and restore point › Put the mods in place › Start › Game Ready, or Peldedex puts everything back."));
		// Discard also goes through StageAsync, so the reply clears the staged list and Render
		// hides this box.
		pendingBody.Children.Add(Row(Muted("When"), _timing, _apply,
			MakeButton("Discard", "SecondaryButtonStyle", async () => await StageAsync(ServerModStageAction.Discard, null, null, null, null, "Updating the staged change…"),
				"Forgets the staged change. Nothing on disk changes.")));
		// Stays collapsed until RenderPending finds staged changes while nothing is waiting or
		// running.
		_pending = new Border
		{
			Child = pendingBody,
			BorderBrush = Brush("BronzeBrush"),
			BorderThickness = new Thickness(2),
			CornerRadius = new CornerRadius(12),
			Padding = new Thickness(14),
			Margin = new Thickness(0, 12, 0, 6),
			Background = new SolidColorBrush(Color.FromRgb(33, 23, 13)),
			Visibility = Visibility.Collapsed
		};

		// Sorting applies only to the empty-query listing, because typed queries are sent with
		// Relevance. The check on keyboard focus keeps selection changes made in code, when
		// SortBox rebuilds the items, from starting a search.
		_sort.SelectionChanged += async (_, _) => { if (_sort.IsKeyboardFocusWithin && _query.Text.Trim().Length == 0) await SearchAsync(); };
		// Enter in the box searches with the current text. The CurseForge Search button's ID check
		// is not applied here.
		_query.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await SearchAsync(); };

		// Row moves the heading and the update button into one wrapping line. _orderHint and
		// _installed are stacked under it.
		var installedCard = Panel(Row(_installedHeading, _checkUpdates), _orderHint, _installed);
		var pickerCard = Panel(_picker);

		// Installed list on the left and picker on the right, at widths of 1.05 to 1, with a fixed
		// 12-pixel gutter between them.
		var body = new Grid { Margin = new Thickness(0, 10, 0, 0) };
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
		body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		body.Children.Add(installedCard);
		Grid.SetColumn(pickerCard, 2);
		body.Children.Add(pickerCard);

		var content = new StackPanel { Margin = new Thickness(22) };
		content.Children.Add(_title);
		content.Children.Add(_summary);
		content.Children.Add(_strip);
		content.Children.Add(_working);
		content.Children.Add(_alerts);
		content.Children.Add(body);
		content.Children.Add(_pending);
		// The restore point, players and history panels are built once here. Render only refills
		// their inner stacks.
		content.Children.Add(Panel(Heading("Restore points"),
			Muted("Each holds the world, mod files, load order and config from just before a change. Peldedex keeps the last 10 with your backups."), _restorePoints));
		content.Children.Add(Panel(Heading("Mods players need"), _players));
		content.Children.Add(Panel(Heading("History"), _history));
		// The whole window content scrolls as one piece, so long lists push the later panels down
		// instead of each scrolling on its own.
		Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content };

		// Stops the timer first so that a slow reply cannot stack ticks. Render then decides
		// whether to start it again.
		_poll.Tick += async (_, _) => { _poll.Stop(); await LoadAsync(); };
		// The first load happens on Loaded. Render starts polling only when IsVisible is true, so
		// the window must already be showing.
		Loaded += async (_, _) => await LoadAsync();
		// A reply that arrives after closing still renders, but IsVisible is false by then, so the
		// timer is not restarted.
		Closed += (_, _) => _poll.Stop();
	}

	/// <summary>
	/// Plain reload with no _busy gate, used both for the first load and by the poll timer. A
	/// failure only shows its message in the summary line, and the last rendered state stays on
	/// screen.
	/// </summary>
	private async Task LoadAsync()
	{
		try { Render(await _client.SendAsync<ServerIdPayload, ServerModsResult>(PipeOperation.GetServerMods, new ServerIdPayload(_profileId))); }
		catch (Exception ex) { _summary.Text = ex.Message; }
	}

	/// <summary>
	/// Common path for any request that returns a fresh ServerModsResult. It shows the working bar,
	/// sends the request, re-renders from the reply and keeps the reply's message. On failure it
	/// shows a warning dialog and the previous render stays.
	/// </summary>
	private async Task RunAsync<TPayload>(PipeOperation operation, TPayload payload, string workingText)
	{
		// A call made while another request is outstanding is dropped silently. The clicked button
		// re-enables when this returns.
		if (_busy) return;
		_busy = true;
		_workingText.Text = workingText;
		_working.Visibility = Visibility.Visible;
		try
		{
			var result = await _client.SendAsync<TPayload, ServerModsResult>(operation, payload);
			// Cleared before Render, because RenderPlayers reads _busy to decide which players'
			// controls are enabled.
			_busy = false;
			Render(result);
			var message = result.LastMessage;
			// An empty or missing message leaves the previous ResultMessage in place.
			if (!string.IsNullOrEmpty(message)) ResultMessage = message;
		}
		catch (Exception ex) { DsmDialogWindow.ShowMessage(this, "Mods", "That did not work", ex.Message, DsmDialogKind.Warning); }
		finally { _working.Visibility = Visibility.Collapsed; _busy = false; }
	}

	/// <summary>
	/// Every staging action uses one pipe operation. The action picks what the service does, and it
	/// reads only the arguments that action needs. Move sends a project ID and a target index,
	/// ChooseConfig sends a config key as the reference plus a choice, and Discard sends none.
	/// </summary>
	private Task StageAsync(ServerModStageAction action, string? projectId = null, string? reference = null, int? index = null,
		ModConfigChoice? choice = null, string workingText = "Updating the staged change…")
		=> RunAsync(PipeOperation.StageServerModChange,
			new StageServerModChangePayload(_profileId, action, projectId, reference, index, choice), workingText);

	private async Task ApplyAsync()
	{
		// Nothing to apply before the first successful load.
		if (_result == null) return;
		var timing = (ModApplyTiming)((ComboBoxItem)_timing.SelectedItem).Tag!;
		// The dialog detail is each staged change on its own line, a blank line, a sentence that
		// depends on the timing choice, then the backup and put-back sentence.
		var detail = string.Join(Environment.NewLine, _result.PendingChanges)
			+ Environment.NewLine + Environment.NewLine
			+ (timing == ModApplyTiming.Now
				? "The server stops now, even with players online."
				: "Peldedex waits until nobody is online, then stops the server.")
			+ " Before changing anything Peldedex backs up the world, config and mod list, and it puts everything back if the server does not reach Game Ready.";
		if (!DsmDialogWindow.Confirm(this, "Apply mod change",
			$"Apply {_result.PendingChanges.Count} change(s) to {_serverName}?", detail,
			"Apply", DsmDialogKind.Warning, "Cancel"))
			return;
		// The payload carries the Generation of the same result whose PendingChanges the dialog
		// just listed, along with the chosen timing.
		await RunAsync(PipeOperation.ApplyServerMods, new ApplyServerModsPayload(_profileId, timing, _result.Generation), "Starting the mod change…");
		ResultMessage = "mod change requested.";
	}

	private async Task RollbackAsync(ServerModRestorePointItem point)
	{
		// Rollback reuses the timing chosen for applying, so waiting until the server is empty
		// also applies here.
		var timing = (ModApplyTiming)((ComboBoxItem)_timing.SelectedItem).Tag!;
		var restoreWorld = false;
		// Builds the list of what comes back. A pack with 15 mods, for example, reads "the mod
		// pack X and " followed by the first 12 titles and ", …". A point with no pack and no mods
		// reads "no other mods".
		var list = $"{(point.PackTitle == null ? string.Empty : "the mod pack " + point.PackTitle + " and ")}{(point.ModTitles.Count == 0 ? "no other mods" : string.Join(", ", point.ModTitles.Take(12)) + (point.ModTitles.Count > 12 ? ", …" : string.Empty))}";
		// Restoring the world is offered only when the point holds a world backup. Otherwise a
		// plain confirm is shown and the world is never restored.
		if (point.HasWorldBackup)
		{
			var choice = DsmDialogWindow.Choose(this, "Roll back mods",
				$"Roll back to {point.CreatedAtUtc.ToLocalTime():g}?",
				"Peldedex puts back " + list + ", with their config and load order. It makes a fresh restore point of how things are now first. You can also restore the world from then; everything built since then would be lost. Things added by removed mods disappear from the world when the server next saves.",
				"Mods and config only", "Also restore the world", "Cancel", DsmDialogKind.Danger);
			if (choice == DsmDialogChoice.Cancel) return;
			// The secondary button is "Also restore the world". The primary button leaves
			// restoreWorld false.
			restoreWorld = choice == DsmDialogChoice.Secondary;
		}
		else if (!DsmDialogWindow.Confirm(this, "Roll back mods",
			$"Roll back to {point.CreatedAtUtc.ToLocalTime():g}?",
			"Peldedex puts back " + list + ", after making a fresh restore point of how things are now.",
			"Roll back", DsmDialogKind.Danger, "Cancel")) return;
		await RunAsync(PipeOperation.RollbackServerMods,
			new RollbackServerModsPayload(_profileId, point.Id, restoreWorld, timing), "Starting the rollback…");
	}

	/// <summary>
	/// The servers of one game. The strip only appears when there is somewhere else to go, so
	/// the common case - one server - gives the space back to the lists.
	/// </summary>
	private async Task SwitchServerAsync(ServerModSiblingItem sibling)
	{
		// Picking the server already shown does nothing. So does picking one while a request is
		// outstanding, since its reply would render into the other server's view.
		if (sibling.ProfileId == _profileId || _busy) return;
		// Listing belongs to a server, and keeping the previous one's list on screen for the
		// length of the round trip says the change was ignored when nothing went wrong.
		_profileId = sibling.ProfileId;
		_serverName = sibling.DisplayName;
		Title = $"{_serverName} mods — Peldedex";
		// The picker controls outlive re-renders, so results and query text from the previous
		// server would otherwise remain on screen.
		_results.Children.Clear();
		_query.Text = string.Empty;
		_packExpanded = false;
		// The new profile ID changes the _listedFor key, so the picker lists again for this server
		// once the reply renders.
		await LoadAsync();
	}

	/// <summary>
	/// Rebuilt on every reply. _query, _sort and _results are long-lived controls that get re-added
	/// each time, so typed text and the shown results survive a re-render. Row detaches _query and
	/// _sort from the row they sat in last time before adding them again.
	/// </summary>
	private void RenderPicker(ServerModsResult result)
	{
		_picker.Children.Clear();
		// One provider per game at a time, so the screen is for that game rather than a
		// generic catalogue with every game's wording in it.
		switch (result.Provider)
		{
			case GameAdapterModSourceProviderKind.SteamWorkshop:
				_picker.Children.Add(Heading("Add from the Steam Workshop"));
				_picker.Children.Add(Muted("Browse the most popular mods, search by name, or paste a Workshop item or collection link. Peldedex shows what it is before adding, and adds the items it requires."));
				_query.ToolTip = "Search by name, or paste steamcommunity.com/sharedfiles/filedetails/?id=…";
				// Workshop search is the only path for links too. The service is sent the raw
				// text, and the Add all button below stages every addable result from a pasted
				// collection.
				_picker.Children.Add(Row(_query, SortBox(workshop: true), MakeButton("Search", "SecondaryButtonStyle", async () => await SearchAsync(),
					"Lists Workshop mods for this game, or looks up pasted links. Nothing is downloaded.")));
				_picker.Children.Add(_results);
				_picker.Children.Add(Muted("Peldedex downloads Workshop items with SteamCMD when you apply, keeps a copy of each version, and checks every file before the server starts. A mod runs with the same access as the server; Peldedex cannot tell you a mod is safe."));
				break;
			case GameAdapterModSourceProviderKind.CurseForge:
				_picker.Children.Add(Heading("Add from CurseForge"));
				_picker.Children.Add(Muted("Browse the most popular mods or search by name. You can also enter a mod's Project ID or paste its CurseForge link."));
				_query.ToolTip = "Search by name, or enter a Project ID such as 929420";
				// CurseForge also gets the three-item sort list, including "Popular this week".
				_picker.Children.Add(Row(_query, SortBox(workshop: true), MakeButton("Search", "SecondaryButtonStyle", async () =>
				{
					var typed = _query.Text.Trim();
					// A numeric ID such as 929420, or any text containing the site's host name, is
					// staged directly as an AddCurseForge reference. Anything else is treated as a
					// name search.
					if (typed.Length > 0 && (ModSetRules.IsNumericId(typed) || typed.Contains("curseforge.com", StringComparison.OrdinalIgnoreCase)))
						await StageAsync(ServerModStageAction.AddCurseForge, null, typed, null, null, "Adding the mod…");
					else await SearchAsync();
				}, "Lists CurseForge mods for ARK: Survival Ascended, or adds the Project ID you entered.")));
				_picker.Children.Add(_results);
				_picker.Children.Add(Muted("The game server downloads the newest version of every listed mod each time it starts, so a rollback restores the list, its order, the world and config, but not older mod versions. Console players can join only when every mod supports crossplay."));
				break;
			default:
				// The Modrinth picker. Tabs are shown only when the server supports packs.
				if (result.SupportsPacks)
				{
					// The tab row is reused, so it is emptied before its buttons are rebuilt.
					_pickerTabs.Children.Clear();
					foreach (var (kind, label) in new[]
					{
						(PickerTab.Mods, "Mods"),
						(PickerTab.Packs, "Mod packs"),
						(PickerTab.ServerPacks, "Server packs")
					})
						_pickerTabs.Children.Add(MakeButton(label, _tab == kind ? "GoodButtonStyle" : "SecondaryButtonStyle",
							() => { _tab = kind; _results.Children.Clear(); RenderPicker(_result!); return Task.CompletedTask; },
							kind == PickerTab.Packs ? "Modrinth mod packs for this server's Minecraft version and loader."
								: kind == PickerTab.ServerPacks ? "A server pack ZIP from CurseForge, a pack's website or a friend." : "Single mods from Modrinth."));
					_picker.Children.Add(Heading("Add to " + _serverName));
					_picker.Children.Add(_pickerTabs);
				}
				else
				{
					// Without pack support the tab is forced back to Mods, so a Packs or Server
					// packs tab left over from another server is not kept.
					_tab = PickerTab.Mods;
					_picker.Children.Add(Heading("Add mods from Modrinth"));
				}
				// Server packs come from a local file, so this tab has no search box or results.
				// ListOnceForThisPicker skips listing for it.
				if (_tab == PickerTab.ServerPacks)
				{
					_picker.Children.Add(Muted("Peldedex reads the ZIP without running anything in it. Every mod file must match a Modrinth file for this server's loader by its SHA-512; otherwise Peldedex lists the unknown files and installs nothing. Start scripts, server JAR copies and logs are left out."));
					_picker.Children.Add(Row(MakeButton("Choose a server pack ZIP…", "GoodButtonStyle", async () => await ImportServerPackAsync(),
						"Opens a server pack ZIP or .mrpack file on this PC and stages it as this server's pack.")));
				}
				else
				{
					_query.ToolTip = _tab == PickerTab.Packs
						? "Search Modrinth mod packs"
						: "Search Modrinth mods";
					_picker.Children.Add(Row(_query, SortBox(workshop: false), MakeButton("Search", "SecondaryButtonStyle", async () => await SearchAsync(),
						"Lists Modrinth projects for this server's game version and loader. Leave the box empty to see the most popular.")));
					_picker.Children.Add(Muted(_tab == PickerTab.Packs
						? "A pack replaces this server's pack. Your own added mods stay if the pack does not already include them."
						: "Only versions built for this server's game version and loader are shown. Peldedex checks each file's SHA-512 against Modrinth before using it. A mod runs with the same access as the server; Peldedex cannot tell you a mod is safe."));
					_picker.Children.Add(_results);
				}
				break;
		}

		// Runs after every render, but it searches only the first time a given server, provider
		// and tab combination appears.
		ListOnceForThisPicker();
	}

	/// <summary>
	/// Refills the shared sort box for the current provider and keeps the current choice if it is
	/// still offered. With "Popular this week" selected, switching to a list without that item
	/// finds no match and falls back to the first item, "Most popular". When nothing is selected,
	/// the default is Trending for workshop lists and Popular for the rest.
	/// </summary>
	private ComboBox SortBox(bool workshop)
	{
		var selected = _sort.SelectedItem is ComboBoxItem item && item.Tag is ModSearchSort sort
			? sort
			: workshop ? ModSearchSort.Trending : ModSearchSort.Popular;
		_sort.Items.Clear();
		if (workshop) _sort.Items.Add(new ComboBoxItem { Content = "Popular this week", Tag = ModSearchSort.Trending });
		_sort.Items.Add(new ComboBoxItem { Content = "Most popular", Tag = ModSearchSort.Popular });
		_sort.Items.Add(new ComboBoxItem { Content = "Recently updated", Tag = ModSearchSort.Updated });
		_sort.SelectedItem = _sort.Items.Cast<ComboBoxItem>().FirstOrDefault(item => (ModSearchSort)item.Tag! == selected) ?? _sort.Items[0];
		return _sort;
	}

	/// <summary>
	/// Falls back to Popular if nothing is selected or the Tag is not a sort value.
	/// </summary>
	private ModSearchSort SelectedSort => _sort.SelectedItem is ComboBoxItem { Tag: ModSearchSort selected } ? selected : ModSearchSort.Popular;

	private void ListOnceForThisPicker()
	{
		// Server packs have nothing to list.
		if (_result == null || (_tab == PickerTab.ServerPacks && _result.SupportsPacks)) return;
		var key = $"{_profileId}|{_result.Provider}|{_tab}";
		if (_listedFor == key) return;
		// The key is recorded before the search runs, so a failed listing is not repeated by later
		// renders. The Search button lists again on demand.
		_listedFor = key;
		// Fire-and-forget, which is fine here because SearchAsync catches its own errors and
		// writes them into the results panel.
		_ = SearchAsync();
	}

	/// <summary>
	/// Lists mods or packs. Nothing is installed; each card's button only stages the item.
	/// </summary>
	private async Task SearchAsync()
	{
		if (_result == null) return;
		var workshop = _result.Provider == GameAdapterModSourceProviderKind.SteamWorkshop;
		var otherSource = _result.Provider != GameAdapterModSourceProviderKind.Modrinth;
		// Searching for packs requires both the Packs tab and pack support on the server.
		var packs = _tab == PickerTab.Packs && _result.SupportsPacks;
		var query = _query.Text.Trim();
		// The old cards and their tracked buttons are dropped before the placeholder appears, so
		// UpdateResultButtons never touches cards that are no longer shown.
		_results.Children.Clear();
		_resultButtons.Clear();
		_results.Children.Add(Muted(query.Length == 0 ? "Loading the list…" : otherSource ? "Searching…" : "Searching Modrinth…"));
		try
		{
			// An empty query lists by the chosen sort, and a typed query always asks for
			// Relevance.
			var search = await _client.SendAsync<SearchServerModsPayload, ServerModSearchResult>(
				PipeOperation.SearchServerMods,
				new SearchServerModsPayload(_profileId, query, packs ? ServerModSearchKind.Packs : ServerModSearchKind.Mods,
					query.Length == 0 ? SelectedSort : ModSearchSort.Relevance));
			_results.Children.Clear();
			if (search.Results.Count == 0)
				_results.Children.Add(Muted(workshop && query.Length > 0
					? "Nothing matches. You can also paste a Workshop link."
					: "Nothing matches for this game version."));
			// A result can be added only when it is not installed, not already staged, and has no
			// CannotAddReason. The card buttons below use the same three conditions.
			var addable = search.Results.Where(hit => !hit.Installed && !hit.Staged && hit.CannotAddReason == null).ToArray();
			// The bulk button is offered only for the Workshop and only for two or more addable
			// items. Their IDs are joined with spaces into one AddWorkshop reference, in the order
			// the results came back.
			if (workshop && addable.Length > 1)
			{
				_results.Children.Add(Row(MakeButton($"Add all {addable.Length}", "GoodButtonStyle", async () =>
					await StageAsync(ServerModStageAction.AddWorkshop, null, string.Join(' ', addable.Select(hit => hit.ProjectId)), null, null, "Adding the items…"),
					search.CollectionId == null ? "Stages every item that can be added, in this order." : "Stages the collection's items in the collection's order.")));
			}
			foreach (var hit in search.Results)
			{
				var body = new StackPanel();
				body.Children.Add(Link(hit.Title, hit.ProjectUrl));
				if (hit.Description.Length > 0) body.Children.Add(Muted(hit.Description));
				var chips = new List<(string Text, string Brush)>();
				// A blocking reason takes the first chip in the bad colour and replaces the
				// client-side chip. Workshop results never get a client-side chip.
				if (hit.CannotAddReason != null) chips.Add((hit.CannotAddReason, "BadBrush"));
				else if (!workshop) chips.Add(Side(hit.ClientSide));
				if (hit.UpdatedAtUtc is { } updated) chips.Add(($"Updated {updated.ToLocalTime():d MMM yyyy}", "MutedBrush"));
				if (hit.Downloads > 0) chips.Add((workshop ? $"{hit.Downloads:N0} subscribers" : $"{hit.Downloads:N0} downloads", "MutedBrush"));
				foreach (var note in hit.Notes ?? Array.Empty<string>()) chips.Add((note, "WarningBrush"));
				body.Children.Add(Chips(chips));
				// The label follows a fixed precedence: Installed, then Staged, then Can't add,
				// then Install pack or Add.
				var label = hit.Installed ? "Installed" : hit.Staged ? "Staged"
					: hit.CannotAddReason != null ? "Can't add"
					: packs ? "Install pack" : "Add";
				var add = MakeButton(label, "GoodButtonStyle", async () =>
				{
					// The workshop and packs flags are captured when the search runs, so a card
					// keeps its action even if the tab changes before the click.
					if (workshop)
						await StageAsync(ServerModStageAction.AddWorkshop, null, hit.ProjectId, workingText: "Adding the item…");
					else if (packs)
						await StageAsync(ServerModStageAction.InstallPack, hit.ProjectId, workingText: "Downloading the pack and checking every mod on Modrinth…");
					else
						await StageAsync(ServerModStageAction.Add, hit.ProjectId, workingText: "Adding the mod and what it requires…");
				}, packs ? "Downloads the pack, checks every mod on Modrinth and stages it. Nothing changes until you apply." : "Stages this and anything it requires. Nothing changes until you apply.");
				add.IsEnabled = !hit.Installed && !hit.Staged && hit.CannotAddReason == null;
				// Recorded so that a later reply can re-label this button without another search.
				_resultButtons.Add((hit.ProjectId, add, packs, hit.CannotAddReason != null));
				_results.Children.Add(Card(body, add));
			}
		}
		catch (Exception ex) { _results.Children.Clear(); _results.Children.Add(Muted(ex.Message)); }
	}

	/// <summary>
	/// Reads a server pack ZIP and stages it as this server's pack. The agent does the reading.
	/// </summary>
	private async Task ImportServerPackAsync()
	{
		// Only the chosen path and file name are sent. The service reads the file itself.
		var dialog = new OpenFileDialog
		{
			Title = "Choose a Minecraft server pack",
			Filter = "Server packs (*.zip;*.mrpack)|*.zip;*.mrpack",
			Multiselect = false,
			CheckFileExists = true
		};
		// ShowDialog returns a nullable bool. Cancelling or closing the dialog gives false, and
		// nothing is sent.
		if (dialog.ShowDialog(this) != true) return;
		await RunAsync(PipeOperation.ImportServerModPack,
			new ImportServerModPackPayload(_profileId, dialog.FileName, Path.GetFileName(dialog.FileName)),
			"Reading the pack and checking every mod on Modrinth…");
	}

	/// <summary>
	/// After each reply, re-labels every card in the current result list from that reply. A card
	/// the user just staged changes to "Staged" this way without another search.
	/// </summary>
	private void UpdateResultButtons(ServerModsResult result)
	{
		foreach (var (projectId, button, packs, blocked) in _resultButtons)
		{
			(button.Content, button.IsEnabled) = ListButtonState(projectId, packs, blocked, result);
		}
	}

	/// <summary>
	/// The wording and enabled state of a list's action button. A mod already installed or
	/// staged says so, and a mod this server cannot use is unavailable rather than always
	/// saying Add.
	/// </summary>
	internal static (string Text, bool Enabled) ListButtonState(
		string projectId, bool packs, bool blocked, ServerModsResult result)
	{
		// For packs, only the installed pack's project ID is compared. For mods, any installed mod
		// with the same project ID counts as installed.
		var installed = packs
			? result.Pack?.ProjectId == projectId
			: result.Mods.Any(mod => mod.ProjectId == projectId);
		// Staged is checked only when the item is not installed, and a null staged list counts as
		// empty. An item that is both installed and staged therefore reads "Installed".
		var staged = !installed && (packs
			? result.StagedPack?.ProjectId == projectId
			: (result.Staged ?? Array.Empty<ServerModItem>()).Any(mod => mod.ProjectId == projectId));
		if (installed) return ("Installed", false);
		if (staged) return ("Staged", false);
		// A blocked item stays "Can't add" even after a new reply, because the reason came from
		// the search and not from this result.
		return blocked ? ("Can't add", false) : (packs ? "Install pack" : "Add", true);
	}

	private void Render(ServerModsResult result)
	{
		// Stored, and the result buttons re-labelled, before the supported check, so even an
		// unsupported reply becomes the current result.
		_result = result;
		UpdateResultButtons(result);
		// Stopped on every render and started again near the end only while the new reply is busy.
		_poll.Stop();
		_title.Text = _serverName + " · Mods";
		// Only the summary changes here. The other panels keep whatever the last supported reply
		// drew.
		if (!result.IsSupported)
		{
			_summary.Text = result.UnsupportedReason ?? "This server does not support mods.";
			return;
		}

		// Treated as busy when an apply or rollback is waiting, or when one is reporting progress.
		// Most controls below are disabled on this flag.
		var busy = result.PendingApply != null || result.ProgressMessage != null;
		// When a change is staged, the installed panel shows the staged set rather than what is on
		// disk.
		var list = result.Staged ?? result.Mods;

		// The count here is of installed mods, not staged ones.
		_summary.Text = result.Provider switch
		{
			GameAdapterModSourceProviderKind.SteamWorkshop => $"Steam Workshop · {result.Mods.Count} mod(s) · these mods apply to this server only",
			GameAdapterModSourceProviderKind.CurseForge => $"CurseForge · {result.Mods.Count} mod(s) · these mods apply to this server only",
			_ => $"{result.LoaderDisplayName} on Minecraft {result.GameVersion} · {result.Mods.Count} mod(s) · these mods apply to this server only"
		};

		_strip.Children.Clear();
		// The server strip appears only when this game has more than one server.
		if (result.Siblings is { Count: > 1 } siblings)
			foreach (var sibling in siblings)
			{
				// Two-line label. A server named Main with no pack and no mods reads "Main" then
				// "No mods". A server with a pack adds " + N mods" only when N is above zero.
				var label = sibling.DisplayName + "\n" + (sibling.PackTitle != null
					? sibling.PackTitle + (sibling.ModCount > 0 ? $" + {sibling.ModCount} mods" : string.Empty)
					: sibling.ModCount == 0 ? "No mods" : $"{sibling.ModCount} mods");
				_strip.Children.Add(MakeButton(label, sibling.ProfileId == _profileId ? "GoodButtonStyle" : "SecondaryButtonStyle",
					() => SwitchServerAsync(sibling), "Each server keeps its own mod set. Open this server's mods."));
			}

		_alerts.Children.Clear();
		// A running change's progress takes the place of the waiting notice, so only one of the
		// two alerts shows at a time.
		if (result.ProgressMessage != null)
			_alerts.Children.Add(Alert("Mod change running. " + result.ProgressMessage));
		else if (result.PendingApply is { } pending)
			_alerts.Children.Add(Alert((pending.IsRollback ? "Rollback" : "Change") + " waiting. " + pending.WaitingFor,
				MakeButton("Cancel", "SecondaryButtonStyle", async () =>
				{
					await RunAsync(PipeOperation.CancelPendingServerMods, new ServerIdPayload(_profileId), "Cancelling…");
				}, "Cancels the waiting change. Nothing on disk has changed yet.")));
		// Recovery rolls back to the given point with the world restored and timing Now. It skips
		// the timing box and any confirmation.
		if (result.RecoveryRestorePointId is { } recovery)
			_alerts.Children.Add(Alert("A mod change was interrupted. The server will not start until it is recovered.", MakeButton("Recover", "DangerButtonStyle", async () =>
				await RunAsync(PipeOperation.RollbackServerMods,
					new RollbackServerModsPayload(_profileId, recovery, true, ModApplyTiming.Now), "Starting the recovery…"),
				"Puts back the mods, config and world from just before the interrupted change.")));
		// Offered only when nothing is staged for the pack and the installed pack has a project ID
		// that can be staged again.
		if (result.Pack?.UpdateVersionNumber is { } packUpdate && result.StagedPack == null
			&& result.Pack.ProjectId is { } packProject)
			_alerts.Children.Add(Alert(result.Pack.Title + " " + packUpdate + " is out.",
				MakeButton("Review update", "GoodButtonStyle", async () =>
					await StageAsync(ServerModStageAction.InstallPack, packProject, workingText: "Downloading the pack and checking every mod on Modrinth…"),
					"Stages the new pack release so you can see what changes. Nothing changes until you apply.")));
		// Both buttons send the same operation and differ only in the file action.
		if (result.UnknownFiles.Count > 0)
			_alerts.Children.Add(Alert($"{result.UnknownFiles.Count} file(s) Peldedex did not install: {string.Join(", ", result.UnknownFiles)}. The server will not start with unverified files.",
				MakeButton("Look them up", "SecondaryButtonStyle", async () =>
					await RunAsync(PipeOperation.ResolveServerModFiles,
						new ResolveServerModFilesPayload(_profileId, ServerModFileAction.LookUp), "Looking the files up on Modrinth…"),
					"Checks each file's SHA-512 against Modrinth and keeps the ones it recognises for this game version."),
				MakeButton("Move aside", "SecondaryButtonStyle", async () =>
					await RunAsync(PipeOperation.ResolveServerModFiles,
						new ResolveServerModFilesPayload(_profileId, ServerModFileAction.Quarantine), "Moving the files aside…"),
					"Moves the files to the server's Peldedex-Mods\\Quarantine folder. Nothing is deleted. The server must be stopped.")));
		// Changed and missing files are listed together in one alert with one Repair action.
		if (result.ChangedFiles.Count + result.MissingFiles.Count > 0)
			_alerts.Children.Add(Alert("Mod files changed or are missing: " + string.Join(", ", result.ChangedFiles.Concat(result.MissingFiles)) + ". The server will not start until they are repaired.",
				MakeButton("Repair", "SecondaryButtonStyle", async () =>
					await RunAsync(PipeOperation.ResolveServerModFiles,
						new ResolveServerModFilesPayload(_profileId, ServerModFileAction.Repair), "Putting the mod files back…"),
					"Puts the verified files and mod list back. The server must be stopped.")));
		// Skipped while a change is running, because the progress alert already describes the
		// state.
		if (!string.IsNullOrEmpty(result.LastMessage) && result.ProgressMessage == null)
			_alerts.Children.Add(Muted(result.LastMessage));

		_installedHeading.Text = "Installed on " + _serverName;
		// CurseForge mods are updated by the game server itself each time it starts, so there is
		// nothing for this button to check there.
		_checkUpdates.Visibility = result.Provider == GameAdapterModSourceProviderKind.CurseForge ? Visibility.Collapsed : Visibility.Visible;
		// Disabled while a change is waiting or running.
		_checkUpdates.IsEnabled = !busy;
		// Load orders with no precedence rule give an empty hint, and the hint is then collapsed.
		_orderHint.Text = result.LoadOrder switch
		{
			GameAdapterModLoadOrder.LastWins => "Load order: top to bottom. When two mods change the same thing, the lower one wins.",
			GameAdapterModLoadOrder.FirstWins => "Load order: top to bottom. When two mods change the same thing, the higher one wins.",
			_ => string.Empty
		};
		_orderHint.Visibility = _orderHint.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
		_orderHint.Foreground = Brush("WarningBrush");

		// The same busy flag and the same list (staged if present, otherwise installed) feed the
		// installed panel.
		RenderInstalled(result, list, busy);
		RenderPicker(result);
		RenderPending(result, busy);
		RenderRestorePoints(result, busy);
		// Receives no busy argument. It works out its own from _busy and the progress message.
		RenderPlayers(result);

		// Started only when the window is showing, so a reply that lands after closing does not
		// leave a timer running.
		if (busy && IsVisible) _poll.Start();
		RenderHistory(result);
	}

	/// <summary>
	/// Draws the pack card, then the mods added on their own. Every action only stages a change.
	/// </summary>
	private void RenderInstalled(ServerModsResult result, IReadOnlyList<ServerModItem> list, bool busy)
	{
		_installed.Children.Clear();
		// A staged pack is shown in place of the installed one, matching the staged list passed
		// in.
		var pack = result.StagedPack ?? result.Pack;
		if (pack != null)
		{
			// The pack's mods are the entries whose PackId matches the shown pack's Id.
			var contained = list.Where(mod => mod.PackId == pack.Id).ToArray();
			var card = new StackPanel();
			var title = new WrapPanel();
			title.Children.Add(pack.ProjectUrl == null ? new TextBlock { Text = pack.Title, FontWeight = FontWeights.Bold } : Link(pack.Title, pack.ProjectUrl));
			title.Children.Add(Muted("  " + pack.VersionNumber + " · mod pack"));
			card.Children.Add(title);
			var origin = pack.Origin == ModPackOrigin.UploadedServerPack
				? "Uploaded server pack" : "Modrinth pack";
			card.Children.Add(Muted($"{origin} · {contained.Length} mods · {pack.ConfigFileCount} config files"
				+ (pack.IgnoredCount > 0 ? $" · {pack.IgnoredCount} other files left out" : string.Empty)));
			var chips = new List<(string Text, string Brush)> { (result.GameVersion + " · " + result.LoaderDisplayName + " ✓", "GoodBrush") };
			// The Staged chip appears when the staged pack differs from the installed one by Id or
			// by version number, or when no pack is installed.
			if (result.StagedPack != null && (result.Pack?.Id != result.StagedPack.Id || result.Pack?.VersionNumber != result.StagedPack.VersionNumber))
				chips.Add(("Staged", "WarningBrush"));
			if (pack.UpdateVersionNumber is { } packUpdate) chips.Add((packUpdate + " available", "AccentBrush"));
			card.Children.Add(Chips(chips));
			// Toggling re-renders only this panel from the last reply. It computes the list and
			// the busy flag the same way Render does, so the rest of the window is left alone.
			var expander = MakeButton(_packExpanded ? "Hide mods" : $"Show {contained.Length}", "SecondaryButtonStyle",
				() =>
				{
					_packExpanded = !_packExpanded;
					RenderInstalled(_result!, _result!.Staged ?? _result.Mods, _result.PendingApply != null || _result.ProgressMessage != null);
					return Task.CompletedTask;
				}, "Lists the mods that come with the pack.");
			var remove = MakeButton("Remove pack", "SecondaryButtonStyle", async () =>
				await StageAsync(ServerModStageAction.RemovePack, null, null, null, null, "Updating the staged change…"),
				"Stages removing the pack and its mods. Config files you never edited are removed too.");
			remove.IsEnabled = !busy;
			_installed.Children.Add(Card(card, true, expander, remove));
			if (_packExpanded)
				foreach (var mod in contained)
				{
					var row = new StackPanel { Margin = new Thickness(26, 0, 0, 0) };
					var name = new WrapPanel();
					name.Children.Add(Link(mod.Title, mod.ProjectUrl));
					name.Children.Add(Muted("  " + mod.VersionNumber));
					row.Children.Add(name);
					row.Children.Add(Chips(new[] { Side(mod.ClientSide), ("From the pack", "MutedBrush") }));
					_installed.Children.Add(Card(row));
				}
			// The divider appears only when there are mods outside the pack to list below it.
			if (list.Any(mod => mod.PackId == null))
				_installed.Children.Add(new TextBlock { Text = "ADDED BY YOU, ON TOP OF THE PACK", FontSize = 11.5, FontWeight = FontWeights.Bold, Foreground = Brush("MutedBrush"), Margin = new Thickness(0, 8, 0, 4) });
		}
		var loose = list.Where(mod => mod.PackId == null).ToArray();
		// The empty message depends only on the list being empty, and its wording follows the
		// provider.
		if (list.Count == 0) _installed.Children.Add(Muted(result.Provider switch
		{
			GameAdapterModSourceProviderKind.SteamWorkshop => "No mods yet. Paste a Workshop link on the right to add one.",
			GameAdapterModSourceProviderKind.CurseForge => "No mods yet. Enter a CurseForge Project ID on the right to add one.",
			_ => "No mods yet. Search Modrinth on the right, or install a mod pack."
		}));
		// Position numbers and move arrows appear only for games where load order matters.
		var numbered = result.LoadOrder != GameAdapterModLoadOrder.None;
		for (var position = 0; position < loose.Length; position++)
		{
			var mod = loose[position];
			// position counts within the loose mods and drives the numbering and the arrow limits.
			// index is the place in the full list, pack mods included, and is what Move sends.
			// With [P1, P2, A, B], where P1 and P2 come from the pack, B has position 1 and index
			// 3, so its up arrow sends 2.
			var index = list.ToList().IndexOf(mod);
			// Disabled mods stay listed but are dimmed to 70 percent opacity.
			var card = new StackPanel { Opacity = mod.Enabled ? 1 : 0.7 };
			var title = new WrapPanel();
			if (numbered) title.Children.Add(new TextBlock { Text = $"{position + 1}  ", FontWeight = FontWeights.Bold, Foreground = Brush("WarningBrush") });
			title.Children.Add(Link(mod.Title, mod.ProjectUrl));
			title.Children.Add(Muted("  " + mod.VersionNumber));
			card.Children.Add(title);
			var chips = new List<(string Text, string Brush)>();
			// The client-side chip is shown only for Modrinth mods.
			if (mod.Source == ModSourceKind.Modrinth) chips.Add(Side(mod.ClientSide));
			if (mod.AddedAsDependency) chips.Add(("Needed by another mod", "MutedBrush"));
			if (mod.UpdateVersionNumber is { } update) chips.Add((update + " available", "AccentBrush"));
			if (!mod.Enabled) chips.Add(("Disabled", "MutedBrush"));
			foreach (var note in mod.Notes ?? Array.Empty<string>()) chips.Add((note, "MutedBrush"));
			card.Children.Add(Chips(chips));
			// One management row: reorder, the change for this mod, and removal last. A disabled
			// action is greyed out rather than hidden, so the row keeps the same shape for every mod.
			var actions = new List<Button>();
			if (numbered)
			{
				var up = MakeButton("↑", "SecondaryButtonStyle", async () =>
					await StageAsync(ServerModStageAction.Move, mod.ProjectId, null, Math.Max(0, index - 1), null, "Updating the staged change…"),
					"Moves this mod one place up the load order.");
				// Up is disabled at the first loose position and down at the last. Both also stay
				// off while busy.
				up.IsEnabled = !busy && position > 0;
				var down = MakeButton("↓", "SecondaryButtonStyle", async () =>
					await StageAsync(ServerModStageAction.Move, mod.ProjectId, null, index + 1, null, "Updating the staged change…"),
					"Moves this mod one place down the load order.");
				down.IsEnabled = !busy && position < loose.Length - 1;
				actions.Add(up);
				actions.Add(down);
			}
			if (mod.UpdateVersionNumber != null)
				actions.Add(MakeButton("Update", "SecondaryButtonStyle", async () =>
					await StageAsync(ServerModStageAction.Update, mod.ProjectId, null, null, null, "Updating the staged change…"),
					"Stages the newest version."));
			actions.Add(MakeButton(mod.Enabled ? "Disable" : "Enable", "SecondaryButtonStyle",
				async () => await StageAsync(mod.Enabled ? ServerModStageAction.Disable : ServerModStageAction.Enable,
					mod.ProjectId, null, null, null, "Updating the staged change…"), mod.Enabled
					? "Stages taking this mod out of the server while keeping it in the list."
					: "Stages putting this mod back."));
			actions.Add(MakeButton("Remove", "SecondaryButtonStyle",
				async () => await StageAsync(ServerModStageAction.Remove, mod.ProjectId, null, null, null, "Updating the staged change…"),
				"Stages removing this mod from the list."));
			// The arrows already have their own position limits, so the busy rule is applied to
			// every other button. The pattern matches their content strings.
			foreach (var button in actions.Where(button => button.Content is not ("↑" or "↓"))) button.IsEnabled = !busy;
			_installed.Children.Add(Card(card, actions.ToArray()));
		}
	}

	/// <summary>
	/// Lists the staged change lines and then the config files the change touches. Each config file
	/// has a chip for what will happen to it. Files in conflict, or already given a choice, get
	/// both choice buttons, with the current choice drawn in the Good style so it can still be
	/// switched.
	/// </summary>
	private void RenderPending(ServerModsResult result, bool busy)
	{
		// Shown only when something is staged and nothing is waiting or running.
		_pending.Visibility = result.PendingChanges.Count > 0 && !busy ? Visibility.Visible : Visibility.Collapsed;
		_pendingList.Children.Clear();
		foreach (var change in result.PendingChanges) _pendingList.Children.Add(new TextBlock { Text = "• " + change, TextWrapping = TextWrapping.Wrap });
		foreach (var config in result.ConfigChanges ?? Array.Empty<ServerModConfigItem>())
		{
			var card = new StackPanel();
			card.Children.Add(new TextBlock { Text = config.RelativePath, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
			(string Text, string Brush) chip = config.Action switch
			{
				ModConfigMergeAction.Conflict => ("You and the pack both changed it: choose", "WarningBrush"),
				ModConfigMergeAction.TakeNew => (config.Choice != null ? "Takes the pack's new default (your choice)" : "Takes the pack's new default", "AccentBrush"),
				ModConfigMergeAction.Remove => ("Removed: the pack no longer ships it and you never edited it", "MutedBrush"),
				_ => ("Keeps your edit", "GoodBrush")
			};
			card.Children.Add(Chips(new[] { chip }));
			var offersChoice = config.Action == ModConfigMergeAction.Conflict || config.Choice != null;
			// Files with no conflict and no choice made just show their chip.
			if (!offersChoice) { _pendingList.Children.Add(Card(card)); continue; }
			_pendingList.Children.Add(Card(card,
				MakeButton("Keep mine", config.Choice == ModConfigChoice.KeepMine ? "GoodButtonStyle" : "SecondaryButtonStyle", async () =>
					await StageAsync(ServerModStageAction.ChooseConfig, null, config.Key, null, ModConfigChoice.KeepMine, "Updating the staged change…"),
					"Keeps your version of this file."),
				MakeButton("Take new", config.Choice == ModConfigChoice.TakeNew ? "GoodButtonStyle" : "SecondaryButtonStyle", async () =>
					await StageAsync(ServerModStageAction.ChooseConfig, null, config.Key, null, ModConfigChoice.TakeNew, "Updating the staged change…"),
					"Replaces your version with the pack's new default. Your version stays in the restore point.")));
		}
		foreach (var problem in result.Problems) _pendingList.Children.Add(Alert(problem));
		// Apply stays off while there are problems or unknown files, or while an interrupted
		// change awaits recovery.
		_apply.IsEnabled = result.Problems.Count == 0 && result.UnknownFiles.Count == 0
			&& result.RecoveryRestorePointId == null;
	}

	private void RenderRestorePoints(ServerModsResult result, bool busy)
	{
		_restorePoints.Children.Clear();
		// A hint is shown when there are no restore points, and the loop below then adds nothing.
		if (result.RestorePoints.Count == 0) _restorePoints.Children.Add(Muted("None yet. Peldedex makes one before every change."));
		foreach (var point in result.RestorePoints)
		{
			var body = new StackPanel();
			body.Children.Add(new TextBlock { Text = point.Label, FontWeight = FontWeights.Bold });
			body.Children.Add(Muted($"{point.CreatedAtUtc.ToLocalTime():g} · {(point.PackTitle == null ? string.Empty : point.PackTitle + ", ")}"
				+ $"{point.ModCount} mod(s) · {point.ConfigFileCount} config file(s)"
				+ (point.HasWorldBackup ? " · world backup" : string.Empty)));
			var rollback = MakeButton("Roll back…", "DangerButtonStyle", async () => await RollbackAsync(point),
				"Puts back the mods, config and load order from then. Restoring the world as well is a separate choice.");
			// Disabled while a change is waiting or running, like the other actions that change
			// the server.
			rollback.IsEnabled = !busy;
			_restorePoints.Children.Add(Card(body, rollback));
		}
	}

	private void RenderHistory(ServerModsResult result)
	{
		_history.Children.Clear();
		if (result.History.Count == 0) _history.Children.Add(Muted("No mod changes yet."));
		// Shows at most the first ten entries, in the order they arrive in the reply.
		foreach (var entry in result.History.Take(10))
		{
			var body = new StackPanel();
			var heading = new TextBlock
			{
				Text = (entry.IsRollback ? "Rollback" : "Change") + " · " + Outcome(entry.Outcome),
				FontWeight = FontWeights.Bold,
				Foreground = Brush(entry.Outcome == ModChangeOutcome.Applied ? "GoodBrush" : entry.Outcome == ModChangeOutcome.Failed ? "BadBrush" : "WarningBrush")
			};
			body.Children.Add(heading);
			body.Children.Add(Muted($"{entry.StartedAtUtc.ToLocalTime():g} · {entry.RequestedBy}"));
			body.Children.Add(new TextBlock { Text = entry.Changes.Count == 0 ? "No mod changes" : string.Join(" · ", entry.Changes), TextWrapping = TextWrapping.Wrap });
			if (!string.IsNullOrEmpty(entry.Detail)) body.Children.Add(Muted(entry.Detail));
			_history.Children.Add(Card(body));
		}
	}

	/// <summary>
	/// Any value without its own case, including one added later, reads "In progress".
	/// </summary>
	private static string Outcome(ModChangeOutcome outcome) => outcome switch
	{
		ModChangeOutcome.Applied => "Applied",
		ModChangeOutcome.RolledBack => "Rolled back automatically",
		ModChangeOutcome.Failed => "Failed",
		ModChangeOutcome.Interrupted => "Interrupted",
		ModChangeOutcome.NotChecked => "Not checked",
		_ => "In progress"
	};

	/// <summary>
	/// Anything other than Required, optional included, is labelled server only.
	/// </summary>
	private static (string Text, string Brush) Side(ModSideRequirement side) => side == ModSideRequirement.Required
		? ("Players need it too", "WarningBrush")
		: ("Server only", "AccentBrush");

	/// <summary>
	/// FindResource throws if the key is not in scope, so every brush key used in this window must
	/// be defined in its resources.
	/// </summary>
	private Brush Brush(string key) => (Brush)FindResource(key);

	private TextBlock Heading(string text) => new()
	{
		Text = text,
		FontSize = 18,
		FontWeight = FontWeights.Bold,
		Margin = new Thickness(0, 4, 12, 6),
		VerticalAlignment = VerticalAlignment.Center
	};

	private TextBlock Muted(string text) => new()
	{
		Text = text,
		TextWrapping = TextWrapping.Wrap,
		Foreground = Brush("MutedBrush"),
		Margin = new Thickness(0, 2, 0, 4),
		VerticalAlignment = VerticalAlignment.Center
	};

	/// <summary>
	/// new Uri throws for a string that is not an absolute URI, so every url passed here must be
	/// absolute.
	/// </summary>
	private TextBlock Link(string text, string url)
	{
		var link = new Hyperlink(new Run(text)) { NavigateUri = new Uri(url) };
		link.Foreground = Brush("AccentBrush");
		link.RequestNavigate += (_, e) =>
		{
			if (e.Uri.Scheme == Uri.UriSchemeHttps && LinkHosts.Contains(e.Uri.Host, StringComparer.OrdinalIgnoreCase))
				_ = Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
			// Always handled, so the hyperlink never navigates by itself. Only the host check
			// above can open anything.
			e.Handled = true;
		};
		return new TextBlock(link) { FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
	}

	/// <summary>
	/// Each chip pairs its text with a resource key. That one brush colours both the border and the
	/// text.
	/// </summary>
	private WrapPanel Chips(IEnumerable<(string Text, string Brush)> chips)
	{
		var row = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
		foreach (var (text, brushKey) in chips)
		{
			var color = Brush(brushKey);
			row.Children.Add(new Border
			{
				BorderBrush = color,
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(9),
				Padding = new Thickness(7, 1, 7, 1),
				Margin = new Thickness(0, 0, 5, 3),
				Child = new TextBlock
				{
					Text = text,
					FontSize = 12,
					FontWeight = FontWeights.SemiBold,
					Foreground = color,
					TextWrapping = TextWrapping.Wrap
				}
			});
		}
		return row;
	}

	/// <summary>
	/// Alert box with wrapped text and an optional row of buttons below it.
	/// </summary>
	private Border Alert(string text, params Button[] buttons)
	{
		var stack = new StackPanel();
		stack.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
		if (buttons.Length > 0) stack.Children.Add(Row(buttons));
		return new Border
		{
			Child = stack,
			BorderBrush = Brush("WarningBrush"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(11),
			Margin = new Thickness(0, 6, 0, 6),
			Background = new SolidColorBrush(Color.FromRgb(49, 39, 17))
		};
	}

	/// <summary>
	/// A bordered panel that stacks the given children vertically.
	/// </summary>
	private Border Panel(params UIElement[] children)
	{
		var stack = new StackPanel();
		foreach (var child in children) stack.Children.Add(child);
		return new Border
		{
			Child = stack,
			Background = Brush("PanelBrush"),
			BorderBrush = Brush("LineBrush"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(12),
			Padding = new Thickness(12),
			Margin = new Thickness(0, 6, 0, 6)
		};
	}

	private Border Card(UIElement content, params Button[] buttons) => Card(content, false, buttons);

	/// <summary>
	/// Content fills a star column, and the buttons sit centred in an auto-width column on the
	/// right. highlight marks the pack card.
	/// </summary>
	private Border Card(UIElement content, bool highlight, params Button[] buttons)
	{
		var grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.Children.Add(content);
		var row = Row(buttons);
		row.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(row, 1);
		grid.Children.Add(row);
		return new Border
		{
			Child = grid,
			Background = highlight ? new SolidColorBrush(Color.FromRgb(22, 41, 74)) : Brush("PanelTwoBrush"),
			BorderBrush = highlight ? Brush("AccentBrush") : Brush("LineBrush"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Padding = new Thickness(12, 9, 12, 9),
			Margin = new Thickness(0, 0, 0, 7)
		};
	}

	/// <summary>
	/// Puts the given elements side by side, wrapping when out of room. It is used on long-lived
	/// controls such as _query, _sort and _packProgress's neighbours as well as on new buttons.
	/// </summary>
	internal static WrapPanel Row(params UIElement[] children)
	{
		var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
		foreach (var child in children)
		{
			// A WPF element can have only one parent panel, so an element re-added on a later
			// render is first removed from the panel that holds it. Parents that are not a Panel
			// are not detached.
			if (child is FrameworkElement element && element.Parent is Panel parent) parent.Children.Remove(child);
			// Every element's margin is replaced with the row spacing, including any margin the
			// caller set.
			if (child is FrameworkElement view) view.Margin = new Thickness(0, 0, 8, 4);
			panel.Children.Add(child);
		}
		return panel;
	}

	/// <summary>
	/// Builds a styled button with a tooltip. Clicking awaits the action with the button disabled,
	/// which blocks double clicks, and the finally block re-enables it even when the action throws.
	/// </summary>
	private Button MakeButton(string text, string style, Func<Task> action, string tooltip)
	{
		var button = new Button
		{
			Content = text,
			Style = (Style)FindResource(style),
			ToolTip = tooltip
		};
		button.Click += async (_, _) =>
		{
			button.IsEnabled = false;
			try { await action(); }
			finally { button.IsEnabled = true; }
		};
		return button;
	}

	// What players install to use these mods, kept separate from the list above: that one
	// decides whether the server starts, this one is what someone who wants to join has to do.
	private bool _renderingPlayers;

	/// <summary>
	/// Builds the players' section from the reply's Players item. It has the summary, the save,
	/// open and copy buttons, the pack progress, the required, optional and server-only groups, and
	/// the share page controls.
	/// </summary>
	private void RenderPlayers(ServerModsResult result)
	{
		_players.Children.Clear();
		var players = result.Players;
		if (players == null)
		{
			// No list at all means the agent did not say, not that nothing is needed: say so
			// and leave the list above to be the whole story.
			_players.Children.Add(Muted("Peldedex could not work out which mods players need."));
			return;
		}
		// Unlike Render's busy flag, a waiting apply does not count here. Only an outstanding
		// request or a running change does.
		var busy = _busy || result.ProgressMessage != null;
		var actions = PlayerModsActions.For(players, busy);
		_players.Children.Add(new TextBlock { Text = players.Summary, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
		var controls = new List<UIElement>();
		if (players.CanSaveClientPack)
		{
			var save = MakeButton("Save client pack", "GoodButtonStyle", SaveClientPackAsync,
				"Saves a small .mrpack file to send to players. The Modrinth App or Prism Launcher installs the loader and every mod from it.");
			save.IsEnabled = actions.SaveClientPack;
			controls.Add(save);
		}
		if (players.CollectionUrl is { } collection)
			controls.Add(MakeButton("Open collection", "SecondaryButtonStyle", () => OpenLink(collection),
				"Opens the Steam Workshop collection these mods came from, where players subscribe to all of them at once."));
		controls.Add(MakeButton("Copy for players", "SecondaryButtonStyle",
			() => CopyForPlayersAsync(players), "Copies a short message with what players install and where, to paste anywhere."));
		_players.Children.Add(Row(controls.ToArray()));
		// Created once, then moved under the rebuilt list on each render so an active build keeps
		// showing its progress.
		_packProgress ??= new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 6) };
		if (_packProgress.Parent is Panel parent) parent.Children.Remove(_packProgress);
		_players.Children.Add(_packProgress);
		// Empty groups are skipped by AddGroup, so only groups with mods get a heading.
		AddGroup($"Required for players · {players.Required.Count}", players.Required);
		AddGroup($"Optional for players · {players.Optional.Count}", players.Optional);
		if (players.ServerOnly.Count > 0)
		{
			_players.Children.Add(GroupLabel($"Server only, players skip these · {players.ServerOnly.Count}"));
			// Server-only mods are a comma-separated line rather than cards, because players need
			// do nothing with them.
			_players.Children.Add(Muted(string.Join(", ", players.ServerOnly)));
		}
		RenderShare(players, actions);
	}

	/// <summary>
	/// One card per mod. Modrinth mods show their version. Others show why they were added, or else
	/// which source they come from.
	/// </summary>
	private void AddGroup(string label, IReadOnlyList<ServerModItem> mods)
	{
		if (mods.Count == 0) return;
		_players.Children.Add(GroupLabel(label));
		foreach (var mod in mods)
		{
			var body = new StackPanel();
			body.Children.Add(Link(mod.Title, mod.ProjectUrl));
			body.Children.Add(Muted(mod.Source == ModSourceKind.Modrinth ? mod.VersionNumber
				: mod.AddedAsDependency ? "Added because another mod needs it"
				: mod.Source == ModSourceKind.SteamWorkshop ? "Steam Workshop" : "CurseForge"));
			_players.Children.Add(Card(body));
		}
	}

	private TextBlock GroupLabel(string text) => new()
	{
		Text = text.ToUpperInvariant(),
		FontSize = 12,
		FontWeight = FontWeights.Bold,
		Foreground = Brush("MutedBrush"),
		Margin = new Thickness(0, 8, 0, 2)
	};

	/// <summary>
	/// The public players' page. The link is shown so it can be copied; "New link" replaces it,
	/// which stops a link that was passed on too widely.
	/// </summary>
	private void RenderShare(ServerPlayerModsItem players, PlayerModsActions actions)
	{
		// Builds the switch, the reason it is unavailable, and, when allowed, the link with its
		// copy and new-link buttons. IsChecked is set in the initializer before the handlers are
		// attached, so building the switch sends nothing.
		_renderingPlayers = true;
		var toggle = new ToggleButton
		{
			Style = (Style)FindResource("PeldedexSlideToggleStyle"),
			IsChecked = players.Share.Enabled,
			IsEnabled = actions.ShareToggleEnabled,
			VerticalAlignment = VerticalAlignment.Center,
			ToolTip = "A page on your Remote Portal that anyone with the link can open: this list, the links and the client pack. No sign-in, no server controls."
		};
		SavedField.SetEnabled(toggle, true);
		SavedField.Acknowledge(toggle);
		// Flipping the switch saves the on or off state and keeps the current link.
		toggle.Checked += async (_, _) => await SaveShareAsync(toggle, true, false);
		toggle.Unchecked += async (_, _) => await SaveShareAsync(toggle, false, false);
		var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 2) };
		row.Children.Add(toggle);
		row.Children.Add(new TextBlock { Text = "Public players' page", FontWeight = FontWeights.Bold,
			Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
		_players.Children.Add(row);
		// The reason the page cannot be turned on is shown here rather than somewhere else.
		if (players.Share.UnavailableReason is { } unavailable) _players.Children.Add(Muted(unavailable));
		if (actions.ShareLinkVisible)
		{
			// Read-only so it can be selected.
			var link = new TextBox
			{
				Text = players.Share.Url,
				IsReadOnly = true,
				MinWidth = 360,
				Padding = new Thickness(8, 5, 8, 5)
			};
			// Copied into a local so the copy handler keeps this render's link.
			var url = players.Share.Url;
			_players.Children.Add(Row(link,
				MakeButton("Copy link", "SecondaryButtonStyle",
					async () => { if (await NativeClipboard.TrySetTextAsync(url)) Toast("Copied the players' page link.", true); },
					"Copies the link to send to players."),
				MakeButton("New link", "SecondaryButtonStyle",
					async () => await SaveShareAsync(toggle, true, true),
					"Makes a new link. The old link stops working, for example after it was shared too widely.")));
			_players.Children.Add(Muted("Anyone with the link sees the server's name and this list. The page updates within a minute of a change."));
		}
		_renderingPlayers = false;
	}

	/// <summary>
	/// Saves the share settings through the same _busy gate as RunAsync. On success it acknowledges
	/// the switch, shows feedback and re-renders from the reply. On failure it flips the switch
	/// back and reports the error.
	/// </summary>
	private async Task SaveShareAsync(ToggleButton toggle, bool enabled, bool newLink)
	{
		if (_renderingPlayers || _busy) return;
		_busy = true;
		try
		{
			var refreshed = await _client.SendAsync<SaveServerModPlayerSharePayload, ServerModsResult>(
				PipeOperation.SaveServerModPlayerShare,
				new SaveServerModPlayerSharePayload(_profileId, enabled, newLink));
			SavedField.Acknowledge(toggle);
			Toast(newLink ? "Made a new players' page link. The old link no longer works." : enabled ? "The players' page is on." : "The players' page is off.", true);
			// Cleared before Render because RenderPlayers reads _busy to decide which controls are
			// enabled.
			_busy = false;
			Render(refreshed);
		}
		catch (Exception ex)
		{
			// Put the switch back to what is actually saved rather than leaving it guessing.
			_renderingPlayers = true;
			toggle.IsChecked = !enabled;
			_renderingPlayers = false;
			Toast("The players' page was not changed: " + ex.Message, false);
		}
		finally { _busy = false; }
	}

	/// <summary>
	/// The client pack for players, built by the agent from what this server has installed and
	/// saved where the user chooses.
	/// </summary>
	private async Task SaveClientPackAsync()
	{
		// _packProgress exists only after the first RenderPlayers, and nothing is built before it
		// does.
		if (_packProgress == null) return;
		Toast("Building the client pack…", null);
		ServerModClientPackResult pack;
		try
		{
			// The request runs through the progress panel, and its reply carries the suggested
			// file name, the file bytes and the mod count.
			pack = await _packProgress.RunRequestAsync<ServerIdPayload, ServerModClientPackResult>(
				_client, PipeOperation.BuildServerModClientPack, new ServerIdPayload(_profileId));
		}
		catch (Exception ex)
		{
			Toast("The client pack was not made: " + ex.Message, false);
			return;
		}
		var dialog = new SaveFileDialog
		{
			Title = "Save the client pack for players",
			FileName = pack.FileName,
			Filter = "Modrinth client pack (*.mrpack)|*.mrpack",
			DefaultExt = ".mrpack",
			AddExtension = true
		};
		// Cancelling the save dialog discards the built pack. Saving it again means building it
		// again.
		if (dialog.ShowDialog(this) != true) { Toast("The client pack was not saved.", null); return; }
		try
		{
			await File.WriteAllBytesAsync(dialog.FileName, pack.Content);
			Toast($"Client pack saved: {Path.GetFileName(dialog.FileName)} ({pack.ModCount} mods). Send it to players.", true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Toast("The client pack was not saved: " + ex.Message, false);
		}
	}

	private async Task CopyForPlayersAsync(ServerPlayerModsItem players)
	{
		var text = PlayerModsPresentation.ShareText(_serverName, players, 30);
		// The share text uses bare newlines, which are turned into the platform's line breaks
		// before copying. A false result from the clipboard call gets a retry message.
		if (await NativeClipboard.TrySetTextAsync(text.Replace("\n", Environment.NewLine, StringComparison.Ordinal)))
			Toast("Copied the message for players.", true);
		else Toast("Windows did not let Peldedex copy the message. Try again.", false);
	}

	/// <summary>
	/// Opens only absolute https links on steamcommunity.com, and anything else is ignored without
	/// feedback. It returns a completed task so it fits MakeButton's async action.
	/// </summary>
	private static Task OpenLink(string url)
	{
		if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
			&& string.Equals(uri.Host, "steamcommunity.com", StringComparison.OrdinalIgnoreCase))
			Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
		return Task.CompletedTask;
	}

	/// <summary>Feedback for this window, also shown on the owner's tile.</summary>
	private void Toast(string message, bool? succeeded)
	{
		// Sets ResultMessage and also passes the message to the owner's tile when the owner is a
		// MainWindow. A null succeeded is used for neutral messages such as the build starting.
		ResultMessage = message;
		(Owner as MainWindow)?.ShowTileFeedback(message, succeeded, false);
	}

	/// <summary>
	/// The picker's tabs. The current one is kept in _tab and forms part of the _listedFor key.
	/// </summary>
	private enum PickerTab
	{
		Mods,
		Packs,
		ServerPacks
	}
}
