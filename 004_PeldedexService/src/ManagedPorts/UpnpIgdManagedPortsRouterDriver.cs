/*
 * Manages router port mappings over UPnP IGD through the injected transport, which handles
 * discovery, listing, adding and deleting. Rule reads and writes look up the gateway on every call
 * and throw when none is found. Detection and the write self-test instead turn failures into
 * negative results. Writes expand each rule into single-port rules, reconcile them against the
 * listed mappings with a rollback on failure, and then read the table back. Every method rethrows
 * cancellation as it is rather than reporting it as a router failure.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Firmware-neutral port-mapping backend speaking standard UPnP IGD WANIP/WANPPP
/// control. Needs neither a captured web session nor a CSRF token, so unlike the
/// Zyxel and UniFi drivers it works on routers whose web interface cannot be
/// automated.
///
/// UPnP IGD has no forwarding rows that exist without an active mapping, so there
/// are never empty rows.
/// </summary>
internal sealed class UpnpIgdManagedPortsRouterDriver(IUpnpIgdTransport transport)
	: IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterWriteSelfTest, IManagedPortsFallbackRouterDriver {

	/// <summary>
	/// A single shared instance, returned by Descriptor, so every detection result from any
	/// instance carries the same descriptor.
	/// </summary>
	internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue =
		new("upnp-igd", "UPnP Internet Gateway Device (port mapping)", "None (UPnP IGD is an unauthenticated LAN control protocol)", "UPnP");

	/// <summary>
	/// Tags the temporary self-test mapping, and the read-back after creation matches on it. The
	/// password parameters in this class are never read.
	/// </summary>
	internal const string SelfTestDescription = "*PeldedexSelfTest";

	public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

	public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) {
		try {
			UpnpIgdDevice? device = await transport.DiscoverAsync(configuration, cancellationToken).ConfigureAwait(false);
			return device is null
				? new ManagedPortsRouterDetection(Descriptor, false, "No UPnP Internet Gateway Device was found on the configured gateway.")
				: new ManagedPortsRouterDetection(Descriptor, true, "A UPnP Internet Gateway Device with a WAN-connection service was found on the gateway.");
		}
		catch (OperationCanceledException) {
			// Rethrown so that a caller's cancellation is not reported as a gateway that did not
			// answer.
			throw;
		}
		catch (Exception) {
			// Any other discovery failure, such as a network error, becomes a negative detection
			// rather than an exception.
			return new ManagedPortsRouterDetection(Descriptor, false, "The configured gateway did not answer UPnP discovery.");
		}
	}

	/// <summary>
	/// The second collection is always empty, which fits DeleteEmptyRowAsync always throwing for
	/// this driver.
	/// </summary>
	public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) =>
		new(await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false), []);

	/// <summary>
	/// Each listed mapping becomes one single-port rule. A missing gateway throws through
	/// RequireDeviceAsync.
	/// </summary>
	public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) {
		UpnpIgdDevice device = await RequireDeviceAsync(configuration, cancellationToken).ConfigureAwait(false);
		return [.. (await transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false))
			.Select(mapping => mapping.ToManagedRule())];
	}

	/// <summary>
	/// The rules for deletion are the same active mappings, since this driver offers nothing else
	/// to delete.
	/// </summary>
	public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) =>
		ReadRulesAsync(configuration, password, cancellationToken);

	public async Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken) {
		UpnpIgdDevice device = await RequireDeviceAsync(configuration, cancellationToken).ConfigureAwait(false);
		var current = await transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
		await ReconcileAsync(device, current, rules, cancellationToken).ConfigureAwait(false);
	}

	public async Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken) {
		UpnpIgdDevice device = await RequireDeviceAsync(configuration, cancellationToken).ConfigureAwait(false);
		var current = await transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
		// Both sides are compared port by port. For example, an expected rule for 8000–8002 is
		// compared as three rows, matching how the router lists mappings. This check runs before
		// any write in this method.
		ManagedPortsReconcilePlanner.RequireUnchanged(current.Select(m => m.ToManagedRule()), expected.SelectMany(ExpandPorts));
		await ReconcileAsync(device, current, rules, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// This always throws, whatever the row.
	/// </summary>
	public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row, CancellationToken cancellationToken) =>
		throw new NotSupportedException("UPnP IGD has no blank forwarding rows; there is nothing to delete.");

	public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(ManagedPortsConfiguration configuration, string password, int unusedPublicPort, string targetIpv4, CancellationToken cancellationToken) {
		// The port and target are checked before any network traffic. For example, a port of 0 or
		// 70000 returns a failure at once.
		if (unusedPublicPort is < 1 or > 65535) {
			return new ManagedPortsRouterSelfTestResult(false, "The self-test port is out of range.");
		}
		if (!IsValidIpv4(targetIpv4)) {
			return new ManagedPortsRouterSelfTestResult(false, "The self-test target is not a valid IPv4 address.");
		}
		UpnpIgdDevice? device;
		try {
			device = await transport.DiscoverAsync(configuration, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException) {
			throw;
		}
		catch (Exception exception) {
			return new ManagedPortsRouterSelfTestResult(false, $"UPnP discovery failed: {exception.Message}");
		}
		if (device is null) {
			return new ManagedPortsRouterSelfTestResult(false, "No UPnP Internet Gateway Device was found on the configured gateway.");
		}
		// Tracks whether a test mapping may be on the router, so the finally block can remove it
		// after an early return or a failure. If AddMappingAsync itself throws, it stays false.
		bool created = false;
		try {
			var current = await transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
			// Refused because the later delete by port and protocol would remove that existing
			// mapping.
			if (current.Any(m => m.ExternalPort == unusedPublicPort && m.Protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase))) {
				return new ManagedPortsRouterSelfTestResult(false, $"A mapping already uses TCP external port {unusedPublicPort}. Choose a port that is free.");
			}
			// Keys are sorted ordinally, so the after-delete comparison does not depend on the
			// order in which the router lists mappings.
			string[] beforeKeys = [.. current.Select(MappingKey).OrderBy(key => key, StringComparer.Ordinal)];

			var mapping = new UpnpPortMapping(unusedPublicPort, "TCP", targetIpv4, unusedPublicPort, true, SelfTestDescription);
			await transport.AddMappingAsync(device, mapping, cancellationToken).ConfigureAwait(false);
			// Set straight after the add, so a failing read-back still leads to cleanup.
			created = true;
			var afterCreate = await transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
			if (!afterCreate.Any(m => m.ExternalPort == unusedPublicPort && m.InternalClient == targetIpv4 && m.Description == SelfTestDescription)) {
				return new ManagedPortsRouterSelfTestResult(false, "The test mapping was not read back after creation; this router's UPnP write path is not confirmed.");
			}
			await transport.DeleteMappingAsync(device, unusedPublicPort, "TCP", cancellationToken).ConfigureAwait(false);
			// Cleared once the delete has succeeded, so the finally block does not delete a second
			// time.
			created = false;

			var afterDelete = await transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false);
			if (afterDelete.Any(m => m.ExternalPort == unusedPublicPort && m.Protocol.Equals("TCP", StringComparison.OrdinalIgnoreCase))) {
				return new ManagedPortsRouterSelfTestResult(false, "The test mapping was not removed by DeletePortMapping.");
			}
			string[] afterKeys = [.. afterDelete.Select(MappingKey).OrderBy(key => key, StringComparer.Ordinal)];
			// Keys cover every field, so a changed target, port, enabled flag or description on
			// any other mapping also fails the test.
			if (!afterKeys.SequenceEqual(beforeKeys, StringComparer.Ordinal)) {
				return new ManagedPortsRouterSelfTestResult(false, "A pre-existing mapping changed during the self-test; writes are not safe on this router.");
			}
			return new ManagedPortsRouterSelfTestResult(true, "UPnP AddPortMapping, read-back and DeletePortMapping succeeded and left every existing mapping unchanged.");
		}
		catch (OperationCanceledException) {
			throw;
		}
		catch (Exception exception) {
			return new ManagedPortsRouterSelfTestResult(false, $"The UPnP write self-test did not complete: {exception.Message}");
		}
		finally {
			if (created) {
				try {
					// Uses CancellationToken.None so cleanup still runs after cancellation. Its
					// errors are swallowed so the result or exception from the try block stands.
					await transport.DeleteMappingAsync(device, unusedPublicPort, "TCP", CancellationToken.None).ConfigureAwait(false);
				}
				catch {
				}
			}
		}
	}

	private async Task<UpnpIgdDevice> RequireDeviceAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken) =>
		await transport.DiscoverAsync(configuration, cancellationToken).ConfigureAwait(false)
			?? throw new InvalidOperationException("No UPnP Internet Gateway Device was found on the configured gateway. No router rule was changed.");

	/// <summary>
	/// Brings the mappings to exactly the desired state: undesired mappings are
	/// removed and missing ones added, leaving matching mappings untouched. A failed
	/// change tries to restore the earlier state. Ranges are expanded to one mapping
	/// per port because the router reports each active mapping at a single port.
	/// </summary>
	private async Task ReconcileAsync(UpnpIgdDevice device, IReadOnlyList<UpnpPortMapping> current, IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken) {
		// For example, a UDP rule for 5000–5002 becomes three UDP rules for 5000, 5001 and 5002.
		var expanded = desired.SelectMany(ExpandPorts).ToArray();
		// Each router mapping is projected to a one-element rule list. The plan then holds
		// mappings to remove and rules to add.
		var plan = ManagedPortsReconcilePlanner.Plan(current, m => [m.ToManagedRule()], expanded);
		// When nothing differs, no writes and no read-back happen.
		if (plan.IsEmpty) {
			return;
		}
		// These record only the steps that succeeded, so the rollback undoes exactly those.
		var removed = new List<UpnpPortMapping>();
		var added = new List<UpnpPortMapping>();
		try {
			// Deletes run before adds, so a mapping being replaced at the same port and protocol
			// is gone before its successor is added.
			foreach (UpnpPortMapping mapping in plan.Remove) {
				await transport.DeleteMappingAsync(device, mapping.ExternalPort, mapping.Protocol, cancellationToken).ConfigureAwait(false);
				removed.Add(mapping);
			}
			foreach (ManagedPortRule rule in plan.Add) {
				// The internal port equals the external port. Any protocol other than Udp is sent
				// as TCP, and Application becomes the description.
				var mapping = new UpnpPortMapping(
					rule.StartPort,
					rule.Protocol == NetworkProtocol.Udp ? "UDP" : "TCP",
					rule.TargetIpv4,
					rule.StartPort,
					rule.Enabled,
					rule.Application);
				await transport.AddMappingAsync(device, mapping, cancellationToken).ConfigureAwait(false);
				added.Add(mapping);
			}
		}
		catch (Exception exception) {
			// Rollback first deletes what was added, then re-adds what was removed. It uses no
			// cancellation and ignores each step's failure, so every restoration is attempted.
			foreach (UpnpPortMapping mapping in added) {
				try {
					await transport.DeleteMappingAsync(device, mapping.ExternalPort, mapping.Protocol, CancellationToken.None).ConfigureAwait(false);
				}
				catch {
				}
			}
			foreach (UpnpPortMapping mapping in removed) {
				try {
					await transport.AddMappingAsync(device, mapping, CancellationToken.None).ConfigureAwait(false);
				}
				catch {
				}
			}
			// Cancellation keeps its type after rollback. Other errors are wrapped, keeping the
			// original as the inner exception.
			if (exception is OperationCanceledException) {
				throw;
			}
			throw new InvalidOperationException($"The UPnP change did not complete ({exception.Message}). Peldedex tried to restore the previous mappings; refresh and review the router table.", exception);
		}
		// Deletes and adds are not atomic, so the router table is read back and
		// checked against the requested mappings.
		await ManagedPortsReconcilePlanner.RequireAppliedAsync(
			async () => (await transport.ListMappingsAsync(device, cancellationToken).ConfigureAwait(false))
				.Select(m => m.ToManagedRule()),
			expanded).ConfigureAwait(false);
	}

	/// <summary>
	/// UPnP IGD has no range mappings: each external port is its own row, and the
	/// protocol is part of the row identity, so TCP and UDP may share a port.
	/// </summary>
	private static IEnumerable<ManagedPortRule> ExpandPorts(ManagedPortRule rule) {
		// Both ends are inclusive: 80–81 yields two rules. An EndPort below StartPort yields none.
		for (int port = rule.StartPort; port <= rule.EndPort; port++) {
			yield return rule with { StartPort = port, EndPort = port };
		}
	}

	/// <summary>
	/// The protocol is upper-cased, so "tcp" and "TCP" give the same key. All other fields are used
	/// as they are.
	/// </summary>
	private static string MappingKey(UpnpPortMapping mapping) =>
		$"{mapping.Protocol.ToUpperInvariant()}|{mapping.ExternalPort}|{mapping.InternalClient}|{mapping.InternalPort}|{mapping.Enabled}|{mapping.Description}";

	/// <summary>
	/// The round-trip check rejects inputs that TryParse accepts but rewrites, such as "10.1",
	/// which becomes 10.0.0.1. The family check rejects IPv6.
	/// </summary>
	private static bool IsValidIpv4(string value) =>
		IPAddress.TryParse(value, out IPAddress? address) && address.AddressFamily == AddressFamily.InterNetwork && address.ToString() == value;
}
