/*
 * Drives one router through a router package, which describes the requests to send and the tables
 * to read and write. The package is loaded once from the source and kept in a field. Each public
 * call opens its own session, reads the router's tables and turns their rows into port-forwarding
 * rules or DHCP reservations. Every change is checked against the permission rule first, then
 * planned against a fresh read, written either as a whole table or row by row, and read back. A
 * failed check or failed write triggers a rollback, and the error message says whether the router
 * was confirmed back as it was. Every path that opens a full session calls LoadAsync first,
 * because NewSession reads Package, and Package throws until the package is held.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed class PackageManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterReservations
{
	/// <summary>
	/// Cap on row requests in one row-at-a-time change. Each removal counts twice and each addition
	/// once, so 10 removals and 5 additions make 25 and are refused before anything is sent.
	/// </summary>
	internal const int MaximumRowRequests = 24;
	/// <summary>
	/// Called once per session. When sharedHandler is false, the session is told it owns the
	/// handler and disposes of it.
	/// </summary>
	private readonly Func<HttpMessageHandler> createHandler;
	/// <summary>
	/// Passed unchanged to every session. Null when the caller gave none.
	/// </summary>
	private readonly Func<TimeSpan, CancellationToken, Task>? delay;
	private readonly bool sharedHandler;
	/// <summary>
	/// Supplies the full package in LoadAsync, and any copy already held at detection time.
	/// </summary>
	private readonly IRouterPackageSource source;
	/// <summary>
	/// One store shared by every session this driver opens, so a name remembered while inserting a
	/// row outlives that session.
	/// </summary>
	private readonly RouterPackageKeptNames keptNames;
	/// <summary>
	/// Null until LoadAsync or a successful DetectAsync fills it. Both use ??=, so once set it is
	/// never replaced.
	/// </summary>
	private RouterPackage? package;

	/// <summary>
	/// Builds the listing from the package itself and serves that same package from a fixed source.
	/// The null check runs before the listing is built.
	/// </summary>
	internal PackageManagedPortsRouterDriver(RouterPackage package,
		Func<HttpMessageHandler>? createHandler = null,
		Func<TimeSpan, CancellationToken, Task>? delay = null,
		bool sharedHandler = false)
		: this(RouterPackageCodec.Describe(package ?? throw new ArgumentNullException(nameof(package))),
			new FixedRouterPackageSource(package), createHandler, delay, sharedHandler)
	{ }

	/// <summary>
	/// Default per-request timeout handed to each new session.
	/// </summary>
	internal TimeSpan RequestTimeout { get; init; } = RouterPackageSession.RequestTimeout;

	internal PackageManagedPortsRouterDriver(RouterPackageListing listing,
		IRouterPackageSource source,
		Func<HttpMessageHandler>? createHandler = null,
		Func<TimeSpan, CancellationToken, Task>? delay = null,
		bool sharedHandler = false)
	{
		this.sharedHandler = sharedHandler;
		Listing = listing ?? throw new ArgumentNullException(nameof(listing));
		this.source = source ?? throw new ArgumentNullException(nameof(source));
		// Uses the source's own kept-name store when the source is RouterEntitlements. Any other
		// source gets a fresh store built from null.
		keptNames = (source as RouterEntitlements)?.KeptNames ?? new RouterPackageKeptNames(null);
		this.createHandler = createHandler ?? RouterPackageSession.CreateHandler;
		this.delay = delay;
		// The description text follows the session kind. Any kind not named here gets the
		// authorization-header wording.
		Descriptor = new ManagedPortsRouterDriverDescriptor(listing.PackageId, listing.DisplayName,
			listing.SessionKind switch
			{
				RouterPackageSessionKind.FormCookie => "Router sign-in form and session cookie (Peldedex router package)",
				RouterPackageSessionKind.HttpDigest => "Router API with HTTP Digest sign-in (Peldedex router package)",
				RouterPackageSessionKind.DLinkHnapLogin => "D-Link HNAP sign-in (Peldedex router package)",
				RouterPackageSessionKind.SagemcomXmo => "Sagemcom XMO sign-in (Peldedex router package)",
				_ => "Router API authorization header (Peldedex router package)",
			}, listing.ShortName);
	}

	internal RouterPackageListing Listing { get; }

	public ManagedPortsRouterDriverDescriptor Descriptor { get; }

	/// <summary>
	/// Read from the listing, so it can be answered before the package is loaded.
	/// </summary>
	public bool SupportsReservations => Listing.Reservations;

	/// <summary>
	/// Throws until the package is loaded, which makes a path that skipped LoadAsync fail before
	/// any request is sent.
	/// </summary>
	private RouterPackage Package => package
		?? throw new InvalidOperationException("Peldedex does not hold its " + Listing.ShortName + " package yet. Nothing was changed.");

	/// <summary>
	/// A failed fetch leaves the field null, so the next call tries again. After one success, no
	/// later call fetches.
	/// </summary>
	private async Task LoadAsync(CancellationToken cancellationToken)
	{
		package ??= await source.GetAsync(Listing, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// A guidance listing never allows a change. Otherwise every level except Recorded allows one,
	/// and a Recorded package allows one only when the configuration names exactly this package id
	/// (ordinal, so case counts).
	/// </summary>
	internal bool MayChange(ManagedPortsConfiguration configuration)
	{
		// A package with guidance only recognises its router; it never changes it.
		if (Listing.Guidance != null)
			return false;
		return Listing.Level != RouterPackageLevel.Recorded
			|| string.Equals(configuration.AllowedUntestedRouterPackageId, Listing.PackageId, StringComparison.Ordinal);
	}

	/// <summary>
	/// Recognises the router without writing anything. A match is confirmed by reading the
	/// forwarding tables only when the full package is at hand, and any failure of those reads
	/// turns into a failed detection rather than an exception.
	/// </summary>
	public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
	{
		try
		{
			// Prefers the loaded package, then a copy the source already holds. A guidance listing
			// never takes a held copy. With neither, the session runs on the minimal package built
			// from the listing.
			var held = package ?? (Listing.Guidance is null ? source.Held(Listing) : null);
			await using var session = NewSession(configuration, password, held ?? RecognitionPackage());
			var response = await session.SendAnonymousAsync(Listing.Detect.Request, cancellationToken)
				.ConfigureAwait(false);
			// Only the anonymous detect request is sent before this test, so a wrong device is
			// turned away before any sign-in.
			if (!Matches(response, session))
				return new ManagedPortsRouterDetection(Descriptor, false,
					"The configured origin is not a " + Listing.ShortName + " router.");
			// A guidance match reports the guidance text and stops there: no table is read and no
			// package is kept.
			if (Listing.Guidance != null)
				return new ManagedPortsRouterDetection(Descriptor, true, RouterPackageText.GuidanceDetail(Listing));

			// A copy Peldedex does not hold confirms the model, not the copy.
			if (held is null)
				return new ManagedPortsRouterDetection(Descriptor, true,
					Listing.ShortName + " matched Peldedex's router package listing (revision " + Listing.Revision + ").");
			package ??= held;

			// Read every forwarding table with the package's own request.
			foreach (var forward in held.Forwards)
				await RouterPackageTables.ReadAsync(session, forward.Table, cancellationToken)
					.ConfigureAwait(false);
			// Reached only after every forwarding table was read without error, so a failed read
			// lands in the catch blocks below instead of reporting a match.
			return new ManagedPortsRouterDetection(Descriptor, true, Listing.ShortName +
				" matched Peldedex's router package (revision " + Listing.Revision
				+ ") and its forwarding table was read.");
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// Rethrown only when the caller's own token asked for it. A TaskCanceledException from
			// elsewhere, such as a request timeout, falls through to the router-failure case and
			// is reported as an unreadable router.
			throw;
		}
		catch (RouterSignInRejectedException)
		{
			// The flag lets callers tell wrong credentials apart from a wrong or unreadable
			// device.
			return new ManagedPortsRouterDetection(Descriptor, false, Listing.ShortName + " rejected the user name or password.")
			{
				SignInRejected = true,
			};
		}
		catch (Exception exception) when (IsRouterFailure(exception) || exception is JsonException)
		{
			// Router failures and JSON parse failures are both reported as an origin that is not a
			// readable router of this model.
			return new ManagedPortsRouterDetection(Descriptor, false,
				"The configured origin is not a readable " + Listing.ShortName + " router.");
		}
	}

	/// What the package is measured by: its request answers as it expects, nothing written.
	internal async Task<bool> IdentifyAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken)
	{
		// Always uses the minimal package and an empty password, so it neither needs nor sets the
		// loaded package.
		try
		{
			await using var session = NewSession(configuration, string.Empty, RecognitionPackage());
			var response = await session.SendAnonymousAsync(Listing.Detect.Request, cancellationToken)
				.ConfigureAwait(false);
			return Matches(response, session);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (Exception exception) when (IsRouterFailure(exception) || exception is JsonException)
		{
			// Any router failure or JSON error simply means no match. Cancellation by the caller's
			// token still propagates.
			return false;
		}
	}

	/// Just enough for recognition: the request it sends and the tests it applies.
	private RouterPackage RecognitionPackage() => new()
	{
		PackageId = Listing.PackageId,
		Family = Listing.Family,
		Revision = Listing.Revision,
		PublishedAtUtc = Listing.PublishedAtUtc,
		MinimumPeldedexVersion = Listing.MinimumPeldedexVersion,
		DisplayName = Listing.DisplayName,
		ShortName = Listing.ShortName,
		Scheme = Listing.Scheme,
		Port = Listing.Port,
		Level = Listing.Level,
		Evidence = Listing.Evidence,
		Session = new Peldedex.Core.ManagedPorts.RouterPackageSession { Kind = Listing.SessionKind },
		Detect = Listing.Detect,
		Forwards = Array.Empty<RouterPackageForwardTable>(),
		Guidance = Listing.Guidance,
	};

	/// <summary>
	/// A page matches only if all of these hold. The status is from 200 to 399 inclusive, so a 302
	/// passes and a 404 fails. Every AllMarkers string appears in the body, which holds trivially
	/// when there are none. No NoneOfMarkers string appears. Every JsonEquals path has the expected
	/// text. All string tests are ordinal and case-sensitive.
	/// </summary>
	private bool Matches(RouterPackageResponse page, RouterPackageSession session)
	{
		if (page.Status is < 200 or > 399)
			return false;
		var detect = Listing.Detect;
		if (!detect.AllMarkers.All(marker => page.Body.Contains(marker, StringComparison.Ordinal)))
			return false;
		if (detect.NoneOfMarkers.Any(marker => page.Body.Contains(marker, StringComparison.Ordinal)))
			return false;
		if (detect.JsonEquals.Count > 0)
		{
			// The body is parsed as JSON only when there are JSON tests to apply.
			var json = session.Tree(page);
			if (!detect.JsonEquals.All(pair => RouterPackageTables.Text(RouterPackageJson.Find(json, pair.Key)) == pair.Value))
				return false;
		}
		return true;
	}

	/// <summary>
	/// Always reports no empty rows, which agrees with DeleteEmptyRowAsync refusing every call.
	/// </summary>
	public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
	{
		var rules = await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		return new ManagedPortsRouterInventory(rules, Array.Empty<ManagedPortEmptyRow>());
	}

	public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
	{
		// Must come before NewSession, whose two-argument form reads Package.
		await LoadAsync(cancellationToken).ConfigureAwait(false);
		await using var session = NewSession(configuration, password);
		var tables = await ReadForwardsAsync(session, cancellationToken).ConfigureAwait(false);
		return Rules(tables);
	}

	/// <summary>
	/// Deletion reads the same rules as an ordinary read.
	/// </summary>
	public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
		=> ReadRulesAsync(configuration, password, cancellationToken);

	/// <summary>
	/// A null expected snapshot skips the check that the router is unchanged since it was read.
	/// </summary>
	public Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
		=> ChangeForwardsAsync(configuration, password, null, rules, cancellationToken);

	public Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
		=> ChangeForwardsAsync(configuration, password, expected, rules, cancellationToken);

	/// <summary>
	/// Always throws. These tables are never reported as having blank rows.
	/// </summary>
	public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row, CancellationToken cancellationToken)
		=> throw new NotSupportedException(Listing.ShortName + " has no blank forwarding rows; there is nothing to delete.");

	private async Task ChangeForwardsAsync(ManagedPortsConfiguration configuration,
		string password,
		IReadOnlyList<ManagedPortRule>? expected,
		IReadOnlyList<ManagedPortRule> desired,
		CancellationToken cancellationToken)
	{
		// Permission is checked before the package is fetched or any request is sent.
		RequireMayChange(configuration);
		await LoadAsync(cancellationToken).ConfigureAwait(false);
		await using var session = NewSession(configuration, password);
		// One read of every forwarding table in this session serves the snapshot check, the plan
		// and the rollback baseline.
		var before = await ReadForwardsAsync(session, cancellationToken).ConfigureAwait(false);
		// Compared as folded rules, the same shape ReadRulesAsync returned to the caller.
		if (expected is not null)
			ManagedPortsReconcilePlanner.RequireUnchanged(Rules(before), expected);

		// If any table stores one port per row, the desired rules are expanded to single ports,
		// bounded by the largest row limit among the read tables, before planning.
		var onePort = Package.Forwards.Any(forward => forward.OnePortPerRow);
		var wanted = onePort
			? RouterPackageForwards.Expand(desired, before.Max(table => table.Data.Table.MaximumRows))
			: desired;
		// Rows from every table are flattened and tagged with their table's index, so each planned
		// removal can be traced back to its table and its forward definition.
		var plan = ManagedPortsReconcilePlanner.Plan(
			before.SelectMany((table, index) => table.Data.Rows.Select(row => (Index: index, Row: row))).ToArray(),
			row => RouterPackageForwards.ToRules(Package.Forwards[row.Index], row.Row),
			wanted);
		// Nothing differs, so nothing is written and nothing is verified.
		if (plan.IsEmpty)
			return;

		// Only the one table the package can write is changed; a rule in any
		// other table can only be read.
		var writable = Array.FindIndex(before, table => table.Data.Table.Write is not null || table.Data.Table.RowInsert is not null);
		// The first table with either a whole-table write or a row insert is the only one that can
		// change.
		if (writable < 0)
			throw new InvalidOperationException("Peldedex's " + Package.ShortName + " package cannot change forwards on this router. Nothing was changed.");
		if (plan.Remove.Any(row => row.Index != writable))
			throw new InvalidOperationException("That change needs a " + Package.ShortName + " rule Peldedex can only read. Nothing was changed.");
		// Peldedex never rewrites a rule it did not write, even one it recognises.
		if (plan.Add.Any(rule => !ManagedPortsReconcilePlanner.IsOwned(rule)))
			throw new InvalidOperationException("That change would rewrite someone else's rule on this "
				+ Package.ShortName + " router; change that rule on the router itself. Nothing was changed.");
		// A rule someone else wrote, with settings the package does not show, could
		// not be written back as it was; that rule is the router's to change instead.
		if (plan.Remove.Any(row =>
			Package.Forwards[row.Index].KeepUnless.Any(pair =>
			{
				// A KeepUnless field missing from the row never blocks. A present value outside
				// the listed ones marks settings that are not shown, and the removal is refused
				// only if that row also yields a rule not owned here.
				var node = row.Row[pair.Key];
				return node is not null && !pair.Value.Contains(RouterPackageTables.Text(node), StringComparer.Ordinal);
			}) && RouterPackageForwards.ToRules(Package.Forwards[row.Index], row.Row).Any(rule => !ManagedPortsReconcilePlanner.IsOwned(rule))))
			throw new InvalidOperationException("That rule on the " + Package.ShortName
				+ " router has settings Peldedex does not show (such as a source limit or a schedule); change it on the router itself. Nothing was changed.");
		// Where the package allows only Peldedex's own rules, no other rule is removed.
		if (Package.Forwards[writable].OwnRowsOnly && plan.Remove.Any(row => RouterPackageForwards.ToRules(Package.Forwards[row.Index], row.Row).Any(rule => !ManagedPortsReconcilePlanner.IsOwned(rule))))
			throw new InvalidOperationException(Package.ShortName
				+ " lets Peldedex change only the forwards it added itself; change that rule on the router. Nothing was changed.");
		// Matched by reference, because planned removals are the very row objects from this read.
		// Two identical rows therefore stay distinct.
		var removed = plan.Remove.Select(row => row.Row).ToHashSet(ReferenceEqualityComparer.Instance);
		var target = before[writable].Data;
		var forward = Package.Forwards[writable];
		// The new table is the kept rows in their router order, followed by the added rules
		// converted into rows of the writable table.
		var keep = target.Rows.Where(row => !removed.Contains(row)).ToArray();
		var write = keep.Concat(plan.Add.Select(rule => RouterPackageForwards.FromRule(forward, target.Table, rule))).ToArray();
		// Rows are told apart by their kept-name key when the table keeps names elsewhere,
		// otherwise by their rules joined with "|".
		await WriteCheckedAsync(session, target, write, keep,
			target.Table.KeptNameField != null
				? row => RouterPackageKeptNames.RowKey(target.Table, row)
				: row => string.Join("|", RouterPackageForwards.ToRules(forward, row)),
			async () =>
			{
				// Holds the writable table as last read by the verification, so the write step
				// checks its untouched rows against that same read.
				RouterPackageTableData? last = null;
				// Re-reads every table and requires the router to hold the wanted rules.
				await ManagedPortsReconcilePlanner.RequireAppliedAsync(async () =>
				{
					var after = await ReadForwardsAsync(session, cancellationToken).ConfigureAwait(false);
					last = after[writable].Data;
					// With one-port tables the expanded list is compared row by row, because
					// folding would hide how the rows are split.
					return onePort ? RowRules(after) : Rules(after);
				}, wanted).ConfigureAwait(false);
				return last!;
			}, cancellationToken, data => Visible(forward, data)).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads in package order, so the index of each entry equals its index in Package.Forwards.
	/// Code elsewhere relies on this when it looks up Package.Forwards[row.Index].
	/// </summary>
	private async Task<(RouterPackageForwardTable Forward, RouterPackageTableData Data)[]> ReadForwardsAsync(RouterPackageSession session, CancellationToken cancellationToken)
	{
		var tables = new List<(RouterPackageForwardTable, RouterPackageTableData)>();
		foreach (var forward in Package.Forwards)
		{
			var data = await RouterPackageTables.ReadAsync(session, forward.Table, cancellationToken).ConfigureAwait(false);
			tables.Add((forward, Visible(forward, data)));
		}
		return tables.ToArray();
	}

	/// Rows left out of what Peldedex shows are left untouched: the package's
	/// system rows, and rows whose volatile field is set.
	private static RouterPackageTableData Visible(RouterPackageForwardTable forward, RouterPackageTableData read)
		=> forward.VolatileField is null && forward.SystemRows.Count == 0 ? read : new()
		{
			Table = read.Table,
			Answer = read.Answer,
			Document = read.Document,
			Rows = read.Rows.Where(row => !(forward.VolatileField is { } volatileField
				&& RouterPackageTables.Text(row[volatileField]).Trim() is not ("" or "0"))
				&& !forward.SystemRows.Any(pair => row[pair.Key] is { } node
					&& pair.Value.Contains(RouterPackageTables.Text(node), StringComparer.Ordinal))).ToArray(),
		};

	/// <summary>
	/// One-port-per-row tables are folded, so several single-port rows can come back as one rule.
	/// Other tables map each row to its rules directly.
	/// </summary>
	private static IReadOnlyList<ManagedPortRule> Rules((RouterPackageForwardTable Forward, RouterPackageTableData Data)[] tables)
		=> tables.SelectMany(table => table.Forward.OnePortPerRow
			? RouterPackageForwards.Fold(table.Data.Rows.SelectMany(row => RouterPackageForwards.ToRules(table.Forward, row)))
			: table.Data.Rows.SelectMany(row => RouterPackageForwards.ToRules(table.Forward, row))).ToArray();

	/// The rules row by row, with no folding.
	private static IReadOnlyList<ManagedPortRule> RowRules((RouterPackageForwardTable Forward, RouterPackageTableData Data)[] tables)
		=> tables.SelectMany(table => table.Data.Rows.SelectMany(row => RouterPackageForwards.ToRules(table.Forward, row))).ToArray();

	// ------------------------------------------------------------------ DHCP

	public async Task<ManagedPortsDhcpInventory> ReadReservationsAsync(ManagedPortsConfiguration configuration, string password, string hostIpv4, CancellationToken cancellationToken)
	{
		// Reading needs no permission. An untested package is reported through
		// UnsupportedServiceDetail instead.
		await LoadAsync(cancellationToken).ConfigureAwait(false);
		// Throws NotSupportedException when the package has no reservation table.
		var reservations = RequireReservations();
		await using var session = NewSession(configuration, password);
		var read = await ReadReservationTableAsync(session, reservations, cancellationToken).ConfigureAwait(false);
		// Leases are always empty from this driver.
		return new ManagedPortsDhcpInventory(
			await RouterPackageReservations.DhcpServerOnAsync(session, reservations, read, cancellationToken).ConfigureAwait(false),
			read.Rows.Select(row => RouterPackageReservations.ToReservation(reservations, row)).ToArray(),
			Array.Empty<ManagedPortsDhcpLease>())
		{
			UnsupportedServiceDetail = MayChange(configuration) ? null : RouterPackageText.UntestedDetail(Listing),
		};
	}

	public async Task AddReservationAsync(ManagedPortsConfiguration configuration, string password, string hostName, string hardwareAddress, string ipv4, CancellationToken cancellationToken)
	{
		// The order is permission, then package, then reservation support, then input format, all
		// before any request is sent.
		RequireMayChange(configuration);
		await LoadAsync(cancellationToken).ConfigureAwait(false);
		var reservations = RequireReservations();
		if (!ManagedPortsHardwareAddress.IsCanonical(hardwareAddress) || !ManagedPortsHardwareAddress.IsHostIpv4(ipv4))
			throw new InvalidDataException("The reservation needs this PC's hardware address and IPv4 address.");

		await using var session = NewSession(configuration, password);
		// The unfiltered read is kept for the client path, which searches every row for this PC's
		// entry.
		var all = await RouterPackageTables.ReadAsync(session, reservations.Table, cancellationToken).ConfigureAwait(false);
		var read = RouterPackageReservations.Visible(reservations, all);
		// A reservation does nothing while the router's DHCP server is off.
		if (!await RouterPackageReservations.DhcpServerOnAsync(session, reservations, read, cancellationToken).ConfigureAwait(false))
			throw new InvalidOperationException(Package.ShortName + "'s DHCP server is off, so a reservation would do nothing. Turn on its DHCP server first; nothing was changed.");
		var before = read.Rows.Select(row => RouterPackageReservations.ToReservation(reservations, row)).ToArray();
		// Either a matching hardware address or a matching IPv4 is enough to refuse. A second
		// reservation for one adapter is refused just like a clash of addresses.
		if (before.Any(item => item.HardwareAddress == hardwareAddress || item.Ipv4 == ipv4))
			throw new InvalidOperationException("The router already has a reservation for this adapter or address; nothing was changed.");

		// On client-row tables the reservation is written onto this PC's existing client entry
		// instead of being appended as a new row.
		if (reservations.ClientRows)
		{
			await ReserveForClientAsync(session, reservations, all, before,
				OpenWrtDhcpTable.ReservationName(hostName), hardwareAddress, ipv4, cancellationToken).ConfigureAwait(false);
			return;
		}

		var added = RouterPackageReservations.FromReservation(reservations, OpenWrtDhcpTable.ReservationName(hostName), hardwareAddress, ipv4);
		// The new row goes at the end, and every current row must survive. Rows are told apart by
		// name, hardware address and IPv4.
		await WriteCheckedAsync(session, read, [.. read.Rows, added], read.Rows, row => Signature(reservations, row), async () =>
		{
			var after = await ReadReservationTableAsync(session, reservations, cancellationToken).ConfigureAwait(false);
			var reservationsAfter = after.Rows.Select(row => RouterPackageReservations.ToReservation(reservations, row)).ToArray();
			if (!ManagedPortsHostReservationPlanner.IsExactlyAdded(before, reservationsAfter, hardwareAddress, ipv4))
				throw new InvalidOperationException("The router did not hold exactly the one new reservation after Peldedex saved it.");
			return after;
		}, cancellationToken).ConfigureAwait(false);
	}

	/// Reserving for a client already on the network: choose the device by its
	/// adapter, so a second device behind the same router is never taken
	/// instead, and write its name and this reservation's address.
	private async Task ReserveForClientAsync(RouterPackageSession session, RouterPackageReservationTable reservations, RouterPackageTableData all, ManagedPortsDhcpReservation[] before, string name, string hardwareAddress, string ipv4, CancellationToken cancellationToken)
	{
		// Only unreserved rows whose normalized hardware address equals the canonical address
		// given are candidates.
		var clients = all.Rows.Where(row => !RouterPackageReservations.IsReserved(reservations, row)
			&& ManagedPortsHardwareAddress.Normalize(RouterPackageTables.Text(row[reservations.HardwareAddressField])) == hardwareAddress).ToArray();
		// Zero means the router has no entry for it at all, and more than one
		// would leave Peldedex unsure which to change.
		if (clients.Length != 1)
			throw new InvalidOperationException(Package.ShortName + " does not list this PC among its clients, so Peldedex cannot reserve its address there; nothing was changed.");
		// An existing name is never overwritten, even one that only holds spaces after trimming...
		// no: a name that is empty after trimming counts as no name, and any other name is never
		// overwritten.
		if (RouterPackageTables.Text(clients[0][reservations.NameField]).Trim().Length > 0)
			throw new InvalidOperationException(Package.ShortName + " already has a name for this PC, which a reservation would replace; reserve its address on the router itself. Nothing was changed.");
		await UpdateClientCheckedAsync(session, reservations, before, clients[0],
			RouterPackageReservations.ClientChange(reservations, clients[0], name, ipv4, true),
			after =>
			{
				if (!ManagedPortsHostReservationPlanner.IsExactlyAdded(before, after, hardwareAddress, ipv4))
					return "The router did not hold exactly the one new reservation after Peldedex saved it.";
				return null;
			}, cancellationToken).ConfigureAwait(false);
	}

	/// Write one client's reservation, then confirm the router holds exactly the
	/// change. Should the check fail, the client's entry is written back as it
	/// was and Peldedex says whether the reservations are back as before.
	private async Task UpdateClientCheckedAsync(RouterPackageSession session, RouterPackageReservationTable reservations, IReadOnlyList<ManagedPortsDhcpReservation> before, System.Text.Json.Nodes.JsonObject client, string change, Func<IReadOnlyList<ManagedPortsDhcpReservation>, string?> check, CancellationToken cancellationToken)
	{
		// Tables without a key field send an empty {key}.
		var key = reservations.Table.KeyField is { } keyField
			? RouterPackageTables.Text(client[keyField]) : string.Empty;
		try
		{
			await session.SendAsync(reservations.Update, new Dictionary<string, string>
			{
				["{row}"] = change, ["{key}"] = key,
			}, cancellationToken).ConfigureAwait(false);
			var after = await ReadReservationTableAsync(session, reservations, cancellationToken).ConfigureAwait(false);
			var reservationsAfter = after.Rows.Select(row => RouterPackageReservations.ToReservation(reservations, row)).ToArray();
			// The check returns an error message, or null when the router holds exactly the
			// expected change.
			var failure = check(reservationsAfter);
			if (failure is not null)
				throw new InvalidOperationException(failure);
		}
		catch (Exception exception)
		{
			var restored = false;
			try
			{
				// Uses CancellationToken.None so the original entry is written back even after the
				// caller cancelled.
				await session.SendAsync(reservations.Update, new Dictionary<string, string>
				{
					["{row}"] = RouterPackageReservations.ClientOriginal(reservations, client), ["{key}"] = key,
				}, CancellationToken.None).ConfigureAwait(false);
			}
			catch (Exception rollback) when (IsRouterFailure(rollback)) { /* reported below */ }
			try
			{
				var now = await ReadReservationTableAsync(session, reservations, CancellationToken.None).ConfigureAwait(false);
				// Compared as sets, so order is ignored and duplicate reservations count once.
				restored = now.Rows.Select(row => RouterPackageReservations.ToReservation(reservations, row)).ToHashSet()
					.SetEquals(before);
			}
			catch (Exception readback) when (IsRouterFailure(readback)) { /* reported below */ }
			// A cancellation is rethrown as is only when the router was confirmed restored. Every
			// other failure is wrapped, and its message says whether the reservations are back.
			if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested && restored)
				throw;
			throw new InvalidOperationException(exception.Message + (restored
				? " Peldedex put the router's reservations back as they were before the change."
				: " Peldedex could not confirm the router's reservations are back as they were; check them on the router."), exception);
		}
	}

	private RouterPackageReservationTable RequireReservations()
		=> Package.Reservations
			?? throw new NotSupportedException("Peldedex's " + Package.ShortName + " package does not handle reservations.");

	public async Task RemoveReservationAsync(ManagedPortsConfiguration configuration, string password, ManagedPortsDhcpReservation reservation, CancellationToken cancellationToken)
	{
		RequireMayChange(configuration);
		await LoadAsync(cancellationToken).ConfigureAwait(false);
		var reservations = RequireReservations();
		// The null check runs after the package is loaded but before any session is opened.
		ArgumentNullException.ThrowIfNull(reservation);

		await using var session = NewSession(configuration, password);
		var read = await ReadReservationTableAsync(session, reservations, cancellationToken).ConfigureAwait(false);
		var before = read.Rows.Select(row => RouterPackageReservations.ToReservation(reservations, row)).ToArray();
		// The reservation must equal the one built from exactly one current row, so a reservation
		// changed on the router since it was read finds no match.
		var target = read.Rows.Where(row => RouterPackageReservations.ToReservation(reservations, row) == reservation).ToArray();
		// The reservation must match exactly one current row and carry Peldedex's mark.
		if (target.Length != 1 || !reservation.IsPeldedexMarked)
			throw new InvalidOperationException("That reservation is not Peldedex's or changed on the router since it was read; nothing was changed.");
		if (reservations.ClientRows)
		{
			await UpdateClientCheckedAsync(session, reservations, before, target[0],
				RouterPackageReservations.ClientChange(reservations, target[0], string.Empty, string.Empty, false),
				after =>
				{
					if (!ManagedPortsHostReservationPlanner.IsExactlyRemoved(before, after, reservation))
						return "The router did not lose exactly that one reservation when Peldedex saved.";
					return null;
				}, cancellationToken).ConfigureAwait(false);
			return;
		}
		// The row is dropped by reference, and every remaining row must survive the write.
		var rows = read.Rows.Where(row => row != target[0]).ToArray();
		await WriteCheckedAsync(session, read, rows, rows, row => Signature(reservations, row), async () =>
		{
			var after = await ReadReservationTableAsync(session, reservations, cancellationToken).ConfigureAwait(false);
			var reservationsAfter = after.Rows.Select(row => RouterPackageReservations.ToReservation(reservations, row)).ToArray();
			if (!ManagedPortsHostReservationPlanner.IsExactlyRemoved(before, reservationsAfter, reservation))
				throw new InvalidOperationException("The router did not lose exactly that one reservation when Peldedex saved.");
			return after;
		}, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Every reservation read goes through the package's filter, so the hidden rows never enter
	/// comparisons or writes.
	/// </summary>
	private static async Task<RouterPackageTableData> ReadReservationTableAsync(RouterPackageSession session, RouterPackageReservationTable reservations, CancellationToken cancellationToken)
		=> RouterPackageReservations.Visible(reservations, await RouterPackageTables.ReadAsync(session, reservations.Table, cancellationToken).ConfigureAwait(false));

	/// A write to the router is checked before Peldedex says it worked: the rows
	/// the caller did not ask to change must still be there afterwards, or the
	/// change is put back and Peldedex says so plainly.
	private async Task WriteCheckedAsync(RouterPackageSession session, RouterPackageTableData before, IReadOnlyList<System.Text.Json.Nodes.JsonObject> rows, IReadOnlyList<System.Text.Json.Nodes.JsonObject> untouched, Func<System.Text.Json.Nodes.JsonObject, string> signature, Func<Task<RouterPackageTableData>> verify, CancellationToken cancellationToken, Func<RouterPackageTableData, RouterPackageTableData>? visible = null)
	{
		// A table written row at a time is changed row at a time.
		if (before.Table.RowInsert is not null)
		{
			// Row-insert tables go row by row. Without a filter, rows are used as read.
			await ChangeRowsAsync(session, before, rows, untouched, signature, verify, cancellationToken, visible ?? (data => data))
				.ConfigureAwait(false);
			return;
		}
		// Otherwise the whole table is written in one request, which needs the table's write
		// request.
		var request = before.Table.Write
			?? throw new InvalidOperationException("Peldedex's " + Package.ShortName + " package cannot change this table. Nothing was changed.");
		var values = RouterPackageTables.WriteValues(before, rows);
		// The original values are built before sending, so the rollback resends exactly the table
		// as first read.
		var original = RouterPackageTables.WriteValues(before, before.Rows);
		try
		{
			await session.SendAsync(request, values, cancellationToken).ConfigureAwait(false);
			// The caller's verification runs first. Then every untouched row's identity must still
			// be present, compared ordinally.
			var after = await verify().ConfigureAwait(false);
			var present = after.Rows.Select(RouterPackageTables.Identity).ToHashSet(StringComparer.Ordinal);
			if (!untouched.All(row => present.Contains(RouterPackageTables.Identity(row))))
				throw new InvalidOperationException(Package.ShortName + " changed a rule Peldedex did not ask it to change.");
		}
		catch (Exception exception)
		{
			bool restored = false;
			try
			{
				// Rollback ignores the caller's token so it always runs.
				await session.SendAsync(request, original, CancellationToken.None).ConfigureAwait(false);
			}
			catch (Exception rollback) when (IsRouterFailure(rollback))
			{
				// Reported below, beside what the change itself did.
			}
			try
			{
				var now = await RouterPackageTables.ReadAsync(session, before.Table, CancellationToken.None).ConfigureAwait(false);
				// Restored only if a fresh read shows the same row identities in the same order as
				// before.
				restored = now.Rows.Select(RouterPackageTables.Identity).SequenceEqual(before.Rows.Select(RouterPackageTables.Identity), StringComparer.Ordinal);
			}
			catch (Exception readback) when (IsRouterFailure(readback))
			{
				// Reported below as not confirmed.
			}
			// Same rule as the reservation path: a plain cancellation escapes only when the
			// restore is confirmed.
			if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested && restored)
				throw;
			throw new InvalidOperationException(exception.Message + (restored
				? " Peldedex put the router's table back as it was before the change."
				: " Peldedex could not confirm the router's table is back as it was; check it on the router."), exception);
		}
	}

	/// Change a table the package writes row at a time: removals first, then
	/// additions, then the check. On failure, what was done is undone.
	private async Task ChangeRowsAsync(RouterPackageSession session, RouterPackageTableData before, IReadOnlyList<System.Text.Json.Nodes.JsonObject> rows, IReadOnlyList<System.Text.Json.Nodes.JsonObject> untouched, Func<System.Text.Json.Nodes.JsonObject, string> signature, Func<Task<RouterPackageTableData>> verify, CancellationToken cancellationToken, Func<RouterPackageTableData, RouterPackageTableData> visible)
	{
		var table = before.Table;
		// Reference sets: a row object in both lists is kept, a before-row missing from rows is
		// removed, and a rows-entry not in before is added.
		var keep = rows.ToHashSet(ReferenceEqualityComparer.Instance);
		var old = before.Rows.ToHashSet(ReferenceEqualityComparer.Instance);
		var removing = before.Rows.Where(row => !keep.Contains(row)).ToArray();
		var adding = rows.Where(row => !old.Contains(row)).ToArray();
		// Both limits are checked before the first request is sent.
		if (rows.Count > table.MaximumRows)
			throw new InvalidOperationException("The router's table would be longer than it holds; nothing was changed.");
		if (removing.Length * 2 + adding.Length > MaximumRowRequests)
			throw new InvalidOperationException("That is more changes than Peldedex makes to a " + Package.ShortName + " router at once; apply fewer at a time. Nothing was changed.");

		var removed = new List<System.Text.Json.Nodes.JsonObject>();
		var added = new List<System.Text.Json.Nodes.JsonObject>();
		// Rows are addressed by position unless the table is a JSON array with key fields.
		var byPosition = table.Format != RouterPackageTableFormat.JsonArray || table.KeyFields.Count == 0;
		// Tracks the current row count so each insert names the end of the table as its index.
		var length = before.Rows.Count;

		// A fresh read through the same visibility filter the caller used for its rows.
		async Task<RouterPackageTableData> Answer(CancellationToken token)
		{
			var data = await RouterPackageTables.ReadAsync(session, table, token).ConfigureAwait(false);
			return visible(data);
		}

		// Presence means some row with the same signature, not the same object.
		bool Holds(RouterPackageTableData data, System.Text.Json.Nodes.JsonObject row)
			=> data.Rows.Any(candidate => signature(candidate) == signature(row));

		async Task RemoveAsync(System.Text.Json.Nodes.JsonObject row, CancellationToken token)
		{
			// Unless the table is addressed by key, the row is found afresh on the
			// router and removed by its current position.
			var now = byPosition ? await Answer(token).ConfigureAwait(false) : null;
			// In key mode there is no fresh read: the position stays 0 and the row's own key is
			// sent.
			var candidates = now?.Rows.ToList();
			int position;
			if (candidates is not null)
			{
				// Among rows with equal signatures, the one with the same key-field value is
				// preferred, so of two identical rules that differ only by id the right one goes.
				// Without such a match, the first signature match is used.
				var id = table.KeyField;
				var external = id is not null ? candidates.FindIndex(candidate =>
					signature(candidate) == signature(row) && RouterPackageTables.Text(candidate[id]) == RouterPackageTables.Text(row[id])) : -1;
				position = external >= 0 ? external : candidates.FindIndex(candidate => signature(candidate) == signature(row));
			}
			else
				position = 0;
			if (position < 0)
				throw new InvalidOperationException("A row Peldedex meant to remove is no longer on the router.");
			// The key comes from the row as it is on the router now, when it was read afresh.
			var live = now?.Rows[position] ?? row;
			await session.SendAsync(table.RowRemove, new Dictionary<string, string>
			{
				["{key}"] = RouterPackageTables.KeyValue(table, live),
				["{index}"] = position.ToString(CultureInfo.InvariantCulture),
			}, token).ConfigureAwait(false);
			// Taken from the fresh count when there is one, otherwise from the tracked count,
			// never below 0.
			length = Math.Max(0, (candidates?.Count ?? length) - 1);
		}

		async Task AddAsync(System.Text.Json.Nodes.JsonObject row, CancellationToken token)
		{
			// Works on a deep copy, so dropping fields leaves the caller's row intact for
			// signature checks and rollback.
			var item = (System.Text.Json.Nodes.JsonObject)row.DeepClone();
			// Fields the router refuses on a new row are left out.
			foreach (var field in table.DropOnReinsert)
				item.Remove(field);
			// A name the router does not store is kept by Peldedex instead.
			if (table.KeptNameField is { } keptNameField)
			{
				// The name is always removed from what is sent. It is remembered for this router
				// only if it is non-empty and not "(other)".
				var name = RouterPackageTables.Text(item[keptNameField]);
				item.Remove(keptNameField);
				if (name.Length > 0 && name != "(other)")
					session.KeptNames.Remember(session.RouterKey, table, item, name);
			}
			var values = new Dictionary<string, string>
			{
				["{row}"] = RouterPackageTables.RowValue(table, item),
				["{index}"] = length.ToString(CultureInfo.InvariantCulture),
			};
			// Form-style tables also get one {row.field} placeholder per field. A field's text is
			// swapped for its mapped value when SendValues maps it; for example a field mapping
			// "TCP" to "1" sends "1".
			if (table.Format is RouterPackageTableFormat.HtmlRows or RouterPackageTableFormat.IndexedForm)
				foreach (var field in table.Fields)
				{
					var text = RouterPackageTables.Text(item[field]);
					values["{row." + field + "}"] = table.SendValues.TryGetValue(field, out var map) && map.TryGetValue(text, out var sent) ? sent : text;
				}
			// Only tables with a row insert reach this method.
			await session.SendAsync(table.RowInsert!, values, token).ConfigureAwait(false);
			// Inserts append, so the next insert goes one position further.
			length++;
		}

		async Task AfterAsync(CancellationToken token)
		{
			// An optional request with no values, sent once after all row changes rather than
			// after each row.
			if (table.AfterChange is { } after)
				await session.SendAsync(after, null, token).ConfigureAwait(false);
		}

		try
		{
			// Removals run before additions, so a table near its row limit has room for the new
			// rows.
			foreach (var row in removing)
			{
				// Recorded before the request, so the rollback also considers a request that may
				// have taken effect before failing.
				removed.Add(row);
				await RemoveAsync(row, cancellationToken).ConfigureAwait(false);
			}
			foreach (var row in adding)
			{
				added.Add(row);
				await AddAsync(row, cancellationToken).ConfigureAwait(false);
			}
			if (removed.Count + added.Count > 0)
				await AfterAsync(cancellationToken).ConfigureAwait(false);
			// The caller's verification comes first. Then every untouched row must still be
			// present by signature.
			await verify().ConfigureAwait(false);
			var after = await Answer(cancellationToken).ConfigureAwait(false);
			if (!untouched.All(row => Holds(after, row)))
				throw new InvalidOperationException(Package.ShortName + " changed a rule Peldedex did not ask it to change.");
		}
		catch (Exception exception)
		{
			bool restored = false;
			try
			{
				var now = await Answer(CancellationToken.None).ConfigureAwait(false);
				// Undoes additions that are still on the router.
				foreach (var row in added.Where(item => Holds(now, item)))
					await RemoveAsync(row, CancellationToken.None).ConfigureAwait(false);
				now = await Answer(CancellationToken.None).ConfigureAwait(false);
				// Resynced, because removals during the rollback may leave the tracked count
				// wrong.
				length = now.Rows.Count;
				// Puts back removed rows, and any untouched row that went missing.
				foreach (var row in removed.Concat(untouched).Where(item => !Holds(now, item)))
					await AddAsync(row, CancellationToken.None).ConfigureAwait(false);
				if (removed.Count + added.Count > 0)
					await AfterAsync(CancellationToken.None).ConfigureAwait(false);
				now = await Answer(CancellationToken.None).ConfigureAwait(false);
				// Restored means every original row is present and no added row remains, unless an
				// original row has the same signature.
				restored = before.Rows.All(item => Holds(now, item))
					&& !added.Any(item => Holds(now, item)
						&& !before.Rows.Any(earlier => signature(earlier) == signature(item)));
			}
			catch (Exception rollback) when (IsRouterFailure(rollback))
			{
				// Reported below as not confirmed.
			}
			if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested && restored)
				throw;
			throw new InvalidOperationException(exception.Message + (restored
				? " Peldedex put the router's table back as it was before the change."
				: " Peldedex could not confirm the router's table is back as it was; check it on the router."), exception);
		}
	}

	/// <summary>
	/// Timeouts, I/O, HTTP and data errors all count as router failures, and so do the driver's own
	/// InvalidOperationException guards. Any other exception type is left to propagate.
	/// </summary>
	private static bool IsRouterFailure(Exception exception)
		=> exception is HttpRequestException or InvalidDataException or InvalidOperationException or TaskCanceledException or IOException;

	private void RequireMayChange(ManagedPortsConfiguration configuration)
	{
		if (!MayChange(configuration))
			throw new InvalidOperationException(RouterPackageText.UntestedDetail(Listing) + " Nothing was changed.");
	}

	/// <summary>
	/// Package is evaluated before the handler is created, so an unloaded package throws without
	/// creating a handler.
	/// </summary>
	private RouterPackageSession NewSession(ManagedPortsConfiguration configuration, string password)
		=> NewSession(configuration, password, Package);

	private RouterPackageSession NewSession(ManagedPortsConfiguration configuration, string password, RouterPackage sessionPackage)
	{
		// One handler per session. A handler that is not shared belongs to the session and is
		// disposed if building the session fails.
		var handler = createHandler();
		try
		{
			return new RouterPackageSession(sessionPackage, configuration, password, handler, delay, !sharedHandler)
			{
				KeptNames = keptNames,
				DefaultRequestTimeout = RequestTimeout,
			};
		}
		catch
		{
			if (!sharedHandler)
				handler.Dispose();
			throw;
		}
	}

	/// <summary>
	/// Rows with the same name, hardware address and IPv4 count as the same reservation, whatever
	/// their other fields.
	/// </summary>
	private static string Signature(RouterPackageReservationTable reservations, System.Text.Json.Nodes.JsonObject row)
	{
		var reservation = RouterPackageReservations.ToReservation(reservations, row);
		return reservation.Name + "|" + reservation.HardwareAddress + "|" + reservation.Ipv4;
	}

}
