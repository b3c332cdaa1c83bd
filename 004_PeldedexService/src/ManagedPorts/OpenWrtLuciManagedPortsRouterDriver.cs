/*
 * Drives an OpenWrt router through a LuCI transport to read, reconcile and self-test port
 * forwarding redirects and, when a DHCP transport is supplied, to read, add and remove DHCP host
 * reservations. Each public operation logs in, does all its reads and writes inside that one
 * session, and logs out from a finally block through SafeLogoutAsync. Writes follow a read, plan,
 * write, commit, verify path: live redirects are parsed by OpenWrtLuciPortForwardTable,
 * ManagedPortsReconcilePlanner decides removals and additions, and the result is read back after
 * commit. OpenWrtDhcpTable turns dhcp and network configuration JSON plus lease data into an
 * inventory without touching the transport.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;
using Peldedex.Service.Activity;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Implements detection, rule reads and writes, the write self-test and DHCP reservations for one
/// router reached through the injected transports; it holds no session state between calls.
/// </summary>
internal sealed class OpenWrtLuciManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterWriteSelfTest, IManagedPortsRouterReservations
{
	/// <summary>
	/// Name given to the temporary redirect that RunWriteSelfTestAsync creates and deletes again.
	/// </summary>
	internal const string SelfTestRuleName = "*PeldedexSelfTest";

	/// <summary>
	/// Static descriptor shared by every instance and returned by Descriptor.
	/// </summary>
	internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue =
		new("openwrt-luci", "OpenWrt LuCI Port Forwarding", "LuCI web login (form); the sysauth cookie is the ubus session id", "OpenWrt");

	private readonly IOpenWrtLuciTransport transport;
	/// <summary>
	/// Null means reservations are unsupported: SupportsReservations is false and RequireDhcp
	/// throws before any login.
	/// </summary>
	private readonly IOpenWrtLuciDhcpTransport? dhcp;

	public OpenWrtLuciManagedPortsRouterDriver(IOpenWrtLuciTransport transport, IOpenWrtLuciDhcpTransport? dhcp = null)
	{
		this.transport = transport;
		this.dhcp = dhcp;
	}

	public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

	/// <summary>
	/// Reports failures as a detection result instead of throwing; only cancellation escapes. A
	/// rejected sign-in is flagged through SignInRejected so callers can tell bad credentials apart
	/// from a non-OpenWrt origin.
	/// </summary>
	public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken)
	{
		OpenWrtLuciSession? session = null;
		try
		{
			session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
			JsonElement firewall = await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false);
			if (firewall.ValueKind != JsonValueKind.Object)
			{
				return new ManagedPortsRouterDetection(Descriptor, false, "The configured origin authenticated but did not expose an OpenWrt firewall configuration.");
			}

			// The parsed table is discarded; the call is there so that a firewall configuration
			// the parser cannot read throws and is reported by the catch-all as not readable.
			OpenWrtLuciPortForwardTable.Parse(firewall);
			return new ManagedPortsRouterDetection(Descriptor, true, "OpenWrt LuCI firewall configuration was read over ubus.");
		}
		catch (RouterSignInRejectedException)
		{
			return new ManagedPortsRouterDetection(Descriptor, false, "OpenWrt rejected the user name or password.") { SignInRejected = true };
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception)
		{
			return new ManagedPortsRouterDetection(Descriptor, false, "The configured origin is not a readable OpenWrt LuCI router.");
		}
		finally
		{
			// Session is still null when login itself threw, so there is nothing to log out.
			if (session is not null)
			{
				await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	// A point-in-time read only. OpenWrt has no blank forwarding rows, so the inventory never lists any.
	public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken)
	{
		IReadOnlyList<ManagedPortRule> rules = await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		return new ManagedPortsRouterInventory(rules, Array.Empty<ManagedPortEmptyRow>());
	}

	public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken)
	{
		// Login sits outside the try, so a failed login leaves no session for the finally block to
		// close.
		OpenWrtLuciSession session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		try
		{
			IReadOnlyList<OpenWrtRedirect> redirects = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
			return OpenWrtLuciPortForwardTable.ToManagedRules(redirects);
		}
		finally
		{
			await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Deletion planning uses the same live read as ReadRulesAsync.
	/// </summary>
	public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string? password, CancellationToken cancellationToken) =>
		ReadRulesAsync(configuration, password, cancellationToken);

	// Reconciles against the live redirects read in this session: only the planned
	// removals and additions are written.
	public async Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string? password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
	{
		OpenWrtLuciSession session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		try
		{
			IReadOnlyList<OpenWrtRedirect> current = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
			await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
		}
	}

	// Rechecks the live redirects inside this session, so another router editor cannot
	// change what is applied between the snapshot the user reviewed and the commit.
	public async Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string? password, IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
	{
		OpenWrtLuciSession session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		try
		{
			IReadOnlyList<OpenWrtRedirect> current = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
			// The check uses the same parsed redirects that ReconcileAsync then plans from, so
			// what was compared is exactly what gets reconciled.
			ManagedPortsReconcilePlanner.RequireUnchanged(OpenWrtLuciPortForwardTable.ToManagedRules(current), expected);
			await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
		}
	}

	// OpenWrt has no blank forwarding rows; deletion is a per-rule section removal.
	public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string? password, ManagedPortEmptyRow row, CancellationToken cancellationToken) =>
		throw new NotSupportedException("OpenWrt has no blank forwarding rows; there is nothing to delete.");

	// A real create / read-back / native-delete round trip on the public port the caller
	// supplies, which must not be used by any existing rule. The test rule exists only
	// between its creation and its removal.
	public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(ManagedPortsConfiguration configuration, string? password, int unusedPublicPort, string targetIpv4, CancellationToken cancellationToken)
	{
		// Rejected before login, so an invalid request never opens a session.
		if (unusedPublicPort is < 1 or > 65535)
		{
			return new ManagedPortsRouterSelfTestResult(false, "The self-test port is out of range.");
		}

		if (!OpenWrtLuciPortForwardTable.IsValidLanIpv4(targetIpv4))
		{
			return new ManagedPortsRouterSelfTestResult(false, "The self-test target is not a valid IPv4 address.");
		}

		OpenWrtLuciSession? session = null;
		string? createdSection = null;
		try
		{
			session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
			IReadOnlyList<OpenWrtRedirect> before = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
			// Checks overlap with whole ranges, not only start ports: with a rule covering
			// 8000-8100, port 8080 is refused.
			if (before.Any(r => r.PublicStartPort <= unusedPublicPort && unusedPublicPort <= r.PublicEndPort))
			{
				return new ManagedPortsRouterSelfTestResult(false, $"A forwarding rule already uses public port {unusedPublicPort}. Choose a port that is free.");
			}

			// Keys are snapshotted so a successful round trip can prove it changed nothing else.
			string[] beforeKeys = before.Select(RedirectKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();

			// The test rule is TCP, enabled, with public and private port equal; the returned
			// section id is kept so the finally block can remove it if anything later fails.
			createdSection = await transport.AddRedirectAsync(session, RedirectValues(SelfTestRuleName, NetworkProtocol.Tcp, unusedPublicPort, unusedPublicPort, targetIpv4, true), cancellationToken).ConfigureAwait(false);
			await transport.CommitFirewallAsync(session, cancellationToken).ConfigureAwait(false);

			IReadOnlyList<OpenWrtRedirect> afterCreate = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
			// Matches on the new section id, the public start port and the target, so another rule
			// on the same port cannot satisfy the read-back.
			if (!afterCreate.Any(r => r.Section == createdSection && r.PublicStartPort == unusedPublicPort && r.TargetIpv4 == targetIpv4))
			{
				return new ManagedPortsRouterSelfTestResult(false, "The test rule was not read back after creation; this firmware's write path is not confirmed.");
			}

			await transport.DeleteSectionAsync(session, createdSection, cancellationToken).ConfigureAwait(false);
			await transport.CommitFirewallAsync(session, cancellationToken).ConfigureAwait(false);
			// Cleared only after the delete is committed, so the finally block does not delete the
			// section a second time.
			createdSection = null;

			IReadOnlyList<OpenWrtRedirect> afterDelete = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
			if (afterDelete.Any(r => r.PublicStartPort <= unusedPublicPort && unusedPublicPort <= r.PublicEndPort))
			{
				return new ManagedPortsRouterSelfTestResult(false, "The test rule was not fully removed by the native delete.");
			}

			string[] afterKeys = afterDelete.Select(RedirectKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();
			// Keys include section id and name, so a renamed or re-created section counts as a
			// change even if its ports are the same.
			if (!beforeKeys.SequenceEqual(afterKeys, StringComparer.Ordinal))
			{
				return new ManagedPortsRouterSelfTestResult(false, "A pre-existing forwarding rule changed during the self-test; writes are not safe on this router.");
			}

			return new ManagedPortsRouterSelfTestResult(true, "OpenWrt create, read-back and native delete succeeded and left every existing rule unchanged.");
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception exception)
		{
			// Any other failure, including a firmware error, becomes a failed result carrying the
			// exception message.
			return new ManagedPortsRouterSelfTestResult(false, $"The OpenWrt write self-test did not complete: {exception.Message}");
		}
		finally
		{
			if (session is not null)
			{
				// Still set when the run left after creation but before the committed delete,
				// including the failed read-back return; cleanup uses CancellationToken.None so it
				// runs even after cancellation, and its errors are ignored.
				if (createdSection is not null)
				{
					try
					{
						await transport.DeleteSectionAsync(session, createdSection, CancellationToken.None).ConfigureAwait(false);
						await transport.CommitFirewallAsync(session, CancellationToken.None).ConfigureAwait(false);
					}
					catch
					{
					}
				}

				await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// Plans from the redirects already read by the caller, mapping each redirect to managed rules
	/// through ToManagedRules, then writes only the differences.
	/// </summary>
	private async Task ReconcileAsync(OpenWrtLuciSession session, IReadOnlyList<OpenWrtRedirect> current, IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
	{
		ManagedPortsReconcilePlan<OpenWrtRedirect> plan = ManagedPortsReconcilePlanner.Plan(current, r => r.ToManagedRules(), desired);
		if (plan.IsEmpty)
		{
			// An empty plan writes nothing, commits nothing and skips the post-commit
			// verification.
			return;
		}

		// Old sections are deleted and new ones created, then everything is committed together.
		// A failure part way restores what was deleted and removes what was already created.
		List<OpenWrtRedirect> removed = [];
		List<string> added = [];
		try
		{
			foreach (OpenWrtRedirect redirect in plan.Remove)
			{
				// A redirect is recorded as removed only after its delete call returns, so
				// rollback restores just what was actually deleted.
				await transport.DeleteSectionAsync(session, redirect.Section, cancellationToken).ConfigureAwait(false);
				removed.Add(redirect);
			}

			foreach (ManagedPortRule rule in plan.Add)
			{
				// Collects the section ids returned by each add so a failure can delete exactly
				// those sections.
				added.Add(await transport.AddRedirectAsync(session, RedirectValues(rule.Application, rule.Protocol, rule.StartPort, rule.EndPort, rule.TargetIpv4, rule.Enabled), cancellationToken).ConfigureAwait(false));
			}

			// One commit covers every delete and add above; nothing is committed until all of them
			// succeed.
			await transport.CommitFirewallAsync(session, cancellationToken).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// The caller's token may already be cancelled; this compensating work must still run.
			foreach (string section in added)
			{
				try { await transport.DeleteSectionAsync(session, section, CancellationToken.None).ConfigureAwait(false); } catch { }
			}

			foreach (OpenWrtRedirect redirect in removed)
			{
				// Restored rules are rebuilt from the parsed redirect with RestoreValues, so their
				// private ports and combined protocol survive, but they are added as new sections.
				try { await transport.AddRedirectAsync(session, RestoreValues(redirect), CancellationToken.None).ConfigureAwait(false); } catch { }
			}

			// The rollback is committed even when some compensating calls failed, so whatever was
			// undone is not left pending.
			try { await transport.CommitFirewallAsync(session, CancellationToken.None).ConfigureAwait(false); } catch { }

			// Cancellation is rethrown unchanged; every other failure is wrapped with the restore
			// notice and keeps the original as inner exception.
			if (exception is OperationCanceledException)
			{
				throw;
			}

			throw new InvalidOperationException($"The OpenWrt change did not complete ({exception.Message}). Peldedex tried to restore the previous rules; refresh and review the router table.", exception);
		}

		// Commit is not success: parity is verified against actual reads before anything is adopted.
		await ManagedPortsReconcilePlanner.RequireAppliedAsync(async () => OpenWrtLuciPortForwardTable.ToManagedRules(OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false))), desired).ConfigureAwait(false);
	}

	/// <summary>
	/// Rebuilds a redirect as it was read, keeping separate public and private ranges. Range(8080,
	/// 8080) gives "8080" and Range(10, 20) gives "10-20"; Both is written as "tcp udp".
	/// </summary>
	private static IReadOnlyDictionary<string, string> RestoreValues(OpenWrtRedirect redirect)
	{
		string Range(int start, int end) => start == end ? start.ToString(CultureInfo.InvariantCulture) : $"{start}-{end}";

		return new Dictionary<string, string>
		{
			["name"] = redirect.Name,
			["target"] = "DNAT",
			["src"] = "wan",
			["dest"] = "lan",
			["proto"] = redirect.Protocol switch { OpenWrtRedirectProtocol.Udp => "udp", OpenWrtRedirectProtocol.Both => "tcp udp", _ => "tcp" },
			["src_dport"] = Range(redirect.PublicStartPort, redirect.PublicEndPort),
			["dest_ip"] = redirect.TargetIpv4,
			["dest_port"] = Range(redirect.PrivateStartPort, redirect.PrivateEndPort),
			["enabled"] = redirect.Enabled ? "1" : "0"
		};
	}

	/// <summary>
	/// Writes the same range to src_dport and dest_port, so public and private ports are equal;
	/// 5000 to 5010 gives "5000-5010" for both. Every protocol other than Udp is written as "tcp".
	/// </summary>
	private static IReadOnlyDictionary<string, string> RedirectValues(string name, NetworkProtocol protocol, int startPort, int endPort, string targetIp, bool enabled)
	{
		string range = startPort == endPort ? startPort.ToString(CultureInfo.InvariantCulture) : $"{startPort}-{endPort}";
		return new Dictionary<string, string>
		{
			["name"] = name,
			["target"] = "DNAT",
			["src"] = "wan",
			["dest"] = "lan",
			["proto"] = protocol == NetworkProtocol.Udp ? "udp" : "tcp",
			["src_dport"] = range,
			["dest_ip"] = targetIp,
			["dest_port"] = range,
			["enabled"] = enabled ? "1" : "0"
		};
	}

	/// <summary>
	/// Joins every field the self-test compares with '|', so two redirects match only if section,
	/// protocol, both ranges, target, enabled flag and name are all equal.
	/// </summary>
	private static string RedirectKey(OpenWrtRedirect redirect)
	{
		return $"{redirect.Section}|{redirect.Protocol}|{redirect.PublicStartPort}-{redirect.PublicEndPort}|{redirect.PrivateStartPort}-{redirect.PrivateEndPort}|{redirect.TargetIpv4}|{redirect.Enabled}|{redirect.Name}";
	}

	/// <summary>
	/// All logout errors are swallowed so a failing logout never hides the operation's result or
	/// its own exception.
	/// </summary>
	private async Task SafeLogoutAsync(OpenWrtLuciSession session, CancellationToken cancellationToken)
	{
		try { await transport.LogoutAsync(session, cancellationToken).ConfigureAwait(false); } catch { }
	}

	// DHCP reservations are optional per transport.
	public bool SupportsReservations => dhcp is not null;

	public async Task<ManagedPortsDhcpInventory> ReadReservationsAsync(ManagedPortsConfiguration configuration, string? password, string hostIpv4, CancellationToken cancellationToken)
	{
		// Checked before login, so an unsupported build never opens a session.
		IOpenWrtLuciDhcpTransport client = RequireDhcp();
		OpenWrtLuciSession session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		try
		{
			return await ReadDhcpAsync(client, session, hostIpv4, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
		}
	}

	public async Task AddReservationAsync(ManagedPortsConfiguration configuration, string? password, string hostName, string hardwareAddress, string ipv4, CancellationToken cancellationToken)
	{
		IOpenWrtLuciDhcpTransport client = RequireDhcp();
		// Validated before login so bad input never reaches the router.
		if (!ManagedPortsHardwareAddress.IsCanonical(hardwareAddress) || !ManagedPortsHardwareAddress.IsHostIpv4(ipv4))
		{
			throw new InvalidDataException("The reservation needs this PC's hardware address and IPv4 address.");
		}

		OpenWrtLuciSession session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		try
		{
			// Filling the row is the local step of the reservation workflow.
			ReservationProgress.Report(ReservationPhase.FillIn);
			// The section name comes from ReservationName, giving it the prefix that later marks
			// it as removable.
			await client.AddDhcpHostAsync(session, new Dictionary<string, string>
			{
				["name"] = OpenWrtDhcpTable.ReservationName(hostName),
				["mac"] = hardwareAddress,
				["ip"] = ipv4
			}, cancellationToken).ConfigureAwait(false);
			ReservationProgress.Report(ReservationPhase.Save);
			await client.CommitDhcpAsync(session, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
		}
	}

	// The section is resolved from a fresh read before deleting, and the match is required to be
	// uniquely a Peldedex reservation for this exact address, so a router edit between the dialog
	// load and the click cannot delete somebody else's work.
	public async Task RemoveReservationAsync(ManagedPortsConfiguration configuration, string? password, ManagedPortsDhcpReservation reservation, CancellationToken cancellationToken)
	{
		IOpenWrtLuciDhcpTransport client = RequireDhcp();
		OpenWrtLuciSession session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
		try
		{
			ManagedPortsDhcpInventory fresh = await ReadDhcpAsync(client, session, reservation.Ipv4, cancellationToken).ConfigureAwait(false);
			// Refused unless the entry is marked, its section id yields exactly one entry in the
			// fresh read, and the same entry is still present; a section listing several hardware
			// addresses produces several entries and is never deleted here.
			if (!reservation.IsPeldedexMarked || fresh.Reservations.Count(item => item.Id == reservation.Id) != 1 || !fresh.Reservations.Contains(reservation))
			{
				throw new InvalidOperationException("The reservation changed on the router. Refresh and review it again; nothing was removed.");
			}

			await client.DeleteDhcpSectionAsync(session, reservation.Id, cancellationToken).ConfigureAwait(false);
			ReservationProgress.Report(ReservationPhase.Save);
			await client.CommitDhcpAsync(session, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Reads dhcp and network configuration in the caller's session; both must succeed, only the
	/// lease read is allowed to fail.
	/// </summary>
	private static async Task<ManagedPortsDhcpInventory> ReadDhcpAsync(IOpenWrtLuciDhcpTransport client, OpenWrtLuciSession session, string? hostIpv4, CancellationToken cancellationToken)
	{
		JsonElement dhcpConfig = await client.GetConfigAsync(session, "dhcp", cancellationToken).ConfigureAwait(false);
		JsonElement network = await client.GetConfigAsync(session, "network", cancellationToken).ConfigureAwait(false);
		// A default JsonElement has ValueKind Undefined, which Parse treats as no lease data.
		JsonElement leases = default;
		try
		{
			leases = await client.GetDhcpLeasesAsync(session, cancellationToken).ConfigureAwait(false);
		}
		catch (InvalidOperationException)
		{
			// Leases are optional; without them the lease list stays empty.
		}

		return OpenWrtDhcpTable.Parse(dhcpConfig, network, leases, hostIpv4);
	}

	private IOpenWrtLuciDhcpTransport RequireDhcp() => dhcp ?? throw new InvalidOperationException("This Peldedex build cannot manage OpenWrt DHCP reservations.");
}

// Pure readouts of OpenWrt's own DHCP and network data, kept free of the transport.
internal static class OpenWrtDhcpTable
{
	/// <summary>
	/// Used both to build reservation names and, in Parse, to recognise reservations this service
	/// may remove.
	/// </summary>
	internal const string ReservationPrefix = "peldedex-";

	/// <summary>
	/// Produces a lowercase name of at most 63 characters made of ASCII letters, digits and single
	/// hyphens, always starting with the prefix.
	/// </summary>
	internal static string ReservationName(string hostName)
	{
		StringBuilder cleaned = new();
		// Example: "My PC_01" becomes "peldedex-my-pc-01". Leading symbols are dropped, and each
		// run of symbols collapses to one hyphen.
		foreach (char character in (hostName ?? string.Empty).ToLowerInvariant())
		{
			// Only ASCII letters and digits are kept; accented and other non-ASCII letters count
			// as symbols.
			if (char.IsAsciiLetterOrDigit(character))
			{
				cleaned.Append(character);
			}
			else if (cleaned.Length > 0 && cleaned[^1] != '-')
			{
				cleaned.Append('-');
			}
		}

		// Trim removes a trailing hyphen left by trailing symbols, as in "pc!" giving "pc".
		string safe = cleaned.ToString().Trim('-');
		// Empty, null or all-symbol host names fall back to "peldedex-host".
		if (safe.Length == 0)
		{
			safe = "host";
		}

		string name = $"{ReservationPrefix}{safe}";
		// After cutting to 63 characters a trailing hyphen is trimmed again, so the name never
		// ends in one.
		return name.Length > 63 ? name[..63].TrimEnd('-') : name;
	}

	/// <summary>
	/// Throws only when the dhcp configuration is missing; a missing or malformed network or lease
	/// element just yields no coverage or no leases.
	/// </summary>
	internal static ManagedPortsDhcpInventory Parse(JsonElement dhcpConfig, JsonElement network, JsonElement leases, string? hostIpv4)
	{
		if (dhcpConfig.ValueKind != JsonValueKind.Object)
		{
			throw new InvalidOperationException("OpenWrt did not return its dhcp configuration.");
		}

		List<ManagedPortsDhcpReservation> reservations = [];
		bool covered = false;
		foreach (JsonProperty section in dhcpConfig.EnumerateObject())
		{
			JsonElement value = section.Value;
			// Non-object entries are skipped.
			if (value.ValueKind != JsonValueKind.Object)
			{
				continue;
			}

			string type = Text(value, ".type");
			if (type == "host")
			{
				string address = Text(value, "ip");
				// Hosts without a valid host IPv4 are left out of the inventory entirely.
				if (!ManagedPortsHardwareAddress.IsHostIpv4(address))
				{
					continue;
				}

				// Only a host with exactly one hardware address counts as Peldedex-marked.
				string[] hardware = List(value, "mac").SelectMany(item => item.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Select(ManagedPortsHardwareAddress.Normalize).OfType<string>().Distinct().ToArray();
				string name = Text(value, "name");
				bool peldedexMarked = name.StartsWith(ReservationPrefix, StringComparison.Ordinal) && hardware.Length == 1;
				// One reservation is added per hardware address, all sharing the section name as
				// their id.
				foreach (string mac in hardware)
				{
					reservations.Add(new ManagedPortsDhcpReservation(section.Name, name, mac, address, peldedexMarked));
				}
			}
			else if (type == "dhcp" && Text(value, "ignore") != "1")
			{
				// Reached only for dhcp sections not set to ignore; sections without an interface
				// are skipped.
				string iface = Text(value, "interface");
				if (iface is { Length: > 0 })
				{
					// Coverage is OR-ed, so any single covering dhcp section is enough.
					covered |= NetworkCovers(network, iface, hostIpv4);
				}
			}
		}

		List<ManagedPortsDhcpLease> liveLeases = [];
		// Leases are read only from an object holding a dhcp_leases array; any other shape leaves
		// the list empty.
		if (leases.ValueKind == JsonValueKind.Object && leases.TryGetProperty("dhcp_leases", out JsonElement liveLease) && liveLease.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement entry in liveLease.EnumerateArray())
			{
				string address = Text(entry, "ipaddr");
				string? mac = ManagedPortsHardwareAddress.Normalize(Text(entry, "macaddr"));
				// Leases with an invalid address or hardware address are dropped.
				if (mac is not null && ManagedPortsHardwareAddress.IsHostIpv4(address))
				{
					liveLeases.Add(new ManagedPortsDhcpLease(mac, address));
				}
			}
		}

		return new ManagedPortsDhcpInventory(covered, reservations, liveLeases);
	}

	// A dhcp section applies to the LAN segment only when it serves an interface whose network
	// contains the host IPv4; without that, OpenWrt is not managing this PC and saying so beats
	// claiming a working reservation.
	internal static bool NetworkCovers(JsonElement network, string iface, string? hostIpv4)
	{
		if (network.ValueKind != JsonValueKind.Object || !network.TryGetProperty(iface, out JsonElement definition) || definition.ValueKind != JsonValueKind.Object)
		{
			return false;
		}

		// A null, unparsable or non-IPv4 host address means not covered.
		if (!System.Net.IPAddress.TryParse(hostIpv4, out System.Net.IPAddress? host) || host.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
		{
			return false;
		}

		string netmask = Text(definition, "netmask");
		// ipaddr may be one string or a list; each address is tried in turn and the first match
		// wins.
		foreach (string address in List(definition, "ipaddr"))
		{
			string[] parts = address.Split('/', 2);
			if (!System.Net.IPAddress.TryParse(parts[0], out System.Net.IPAddress? base_) || base_.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
			{
				continue;
			}

			System.Net.IPAddress? mask = null;
			// A prefix outside 1 to 32 leaves mask null and the address is skipped; the netmask
			// option is used only when no slash was present.
			if (parts.Length == 2 && int.TryParse(parts[1], out int prefix) && prefix is >= 1 and <= 32)
			{
				mask = PrefixMask(prefix);
			}
			else if (parts.Length == 1 && System.Net.IPAddress.TryParse(netmask, out System.Net.IPAddress? declared) && declared.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			{
				mask = declared;
			}

			// Subnet membership is decided by LocalLanIpv4Resolver.SameSubnet with the address and
			// mask found above.
			if (mask is not null && LocalLanIpv4Resolver.SameSubnet(base_, host, mask))
			{
				return true;
			}
		}

		return false;
	}

	internal static System.Net.IPAddress PrefixMask(int prefix)
	{
		// Prefix 24: uint.MaxValue >> 24 is 0x000000FF, its complement 0xFFFFFF00. Prefix 32 is
		// special-cased because C# masks a uint shift count to 0-31, so a shift by 32 would give
		// mask 0.
		uint value = prefix >= 32 ? uint.MaxValue : ~(uint.MaxValue >> prefix);
		// Bytes are emitted most significant first, so 0xFFFFFF00 becomes 255.255.255.0.
		return new System.Net.IPAddress([(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value]);
	}

	/// <summary>
	/// Returns an empty string for a non-object element, a missing property or a non-string value,
	/// so numeric JSON values read as empty.
	/// </summary>
	private static string Text(JsonElement values, string name) => values.ValueKind == JsonValueKind.Object && values.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

	/// <summary>
	/// Accepts a single string or an array, yielding only string items; any other shape yields
	/// nothing.
	/// </summary>
	private static IEnumerable<string> List(JsonElement values, string name)
	{
		if (values.ValueKind != JsonValueKind.Object || !values.TryGetProperty(name, out JsonElement value))
		{
			yield break;
		}

		if (value.ValueKind == JsonValueKind.String)
		{
			yield return value.GetString() ?? string.Empty;
		}
		else if (value.ValueKind == JsonValueKind.Array)
		{
			foreach (JsonElement item in value.EnumerateArray())
			{
				if (item.ValueKind == JsonValueKind.String)
				{
					yield return item.GetString() ?? string.Empty;
				}
			}
		}
	}
}
