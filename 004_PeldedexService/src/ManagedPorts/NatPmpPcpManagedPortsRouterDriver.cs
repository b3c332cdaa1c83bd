/*
 * Turns the wanted port-forwarding rules into NAT-PMP or PCP mappings on an IPv4 gateway, and
 * keeps a record of each mapping in a PortMappingLeaseStore. Every read, plan and check works from
 * that store, not from a query to the gateway. Detection remembers which protocol generation each
 * gateway answered, keyed by the gateway's address string; reconciling and renewal then use that
 * generation. Reconciling splits each rule into one mapping per port, removes and adds mappings
 * one at a time, undoes a partial change if a step fails, and then reads the store again to
 * confirm the result. RenewAsync maps again any lease that is due, or that was recorded for a
 * different local address.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using Peldedex.Core.ManagedPorts;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Opens the ports the application asked for through the gateway's NAT-PMP (RFC 6886) or PCP (RFC 6887)
/// port mapping, so an application asks for the opening and the router puts it in place.
/// </summary>
/// <remarks>
/// Leases renew because both protocols time them out, so the driver advertises
/// <see cref="IManagedPortsLeaseRenewal"/>.
/// </remarks>
internal sealed class NatPmpPcpManagedPortsRouterDriver(
  PortMappingClient client,
  PortMappingLeaseStore leases,
  TimeProvider time,
  Microsoft.Extensions.Logging.ILogger<NatPmpPcpManagedPortsRouterDriver>? logger = null)
  : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsFallbackRouterDriver, IManagedPortsLeaseRenewal
{
  internal const string DriverId = "nat-pmp-pcp";

  internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
    DriverId,
    "NAT-PMP and PCP port mapping",
    "None (NAT-PMP and PCP are unauthenticated LAN control protocols)",
    "NAT-PMP/PCP");

  /// <summary>
  /// Keyed by the gateway's IPv4 address string, compared ordinally. DetectAsync and
  /// RequireKindAsync write to it, a failed detection removes the entry, and reconciling and
  /// renewal read it to choose the generation.
  /// </summary>
  private readonly ConcurrentDictionary<string, PortMappingProtocolKind> answered =
    new(StringComparer.Ordinal);

  public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

  /// <summary>
  /// Which generation of the protocol a gateway last answered, or <c>null</c> when no detection has
  /// succeeded for it.
  /// </summary>
  internal PortMappingProtocolKind? AnsweredOn(string? gateway) =>
    gateway is not null && answered.TryGetValue(gateway, out PortMappingProtocolKind kind) ? kind : null;

  /// <summary>
  /// The password is never used. A router address that is not IPv4 is reported as not found, and
  /// nothing is sent to it.
  /// </summary>
  public async Task<ManagedPortsRouterDetection> DetectAsync(
    ManagedPortsConfiguration configuration,
    string? password,
    CancellationToken cancellationToken)
  {
    System.Net.IPAddress? gateway = Gateway(configuration);
    if (gateway is null)
      return new ManagedPortsRouterDetection(
        Descriptor, false, "The router address is not an IPv4 address, so NAT-PMP and PCP were not tried.");

    try
    {
      PortMappingProtocolKind? kind = await client.DetectAsync(gateway, cancellationToken)
        .ConfigureAwait(false);
      if (kind is not { } protocol)
      {
        // Dropping the remembered generation makes a later reconcile detect again instead of using
        // an answer the gateway no longer gives.
        answered.TryRemove(gateway.ToString(), out _);
        return new ManagedPortsRouterDetection(Descriptor, false, "The gateway did not answer PCP or NAT-PMP.");
      }

      answered[gateway.ToString()] = protocol;
      return new ManagedPortsRouterDetection(
        Descriptor, true, $"The gateway answered {PortMappingClient.Name(protocol)}.");
    }
    catch (OperationCanceledException)
    {
      // Cancellation is passed on unchanged instead of being reported as a gateway that did not
      // answer.
      throw;
    }
    catch (Exception exception) when (exception is InvalidOperationException or SocketException)
    {
      // Only these two exception types count as "no answer"; any other exception reaches the
      // caller.
      return new ManagedPortsRouterDetection(Descriptor, false, "The gateway did not answer PCP or NAT-PMP.");
    }
  }

  /// <summary>
  /// The second list is always empty, because this driver has no blank rows; see
  /// DeleteEmptyRowAsync.
  /// </summary>
  public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(
    ManagedPortsConfiguration configuration,
    string? password,
    CancellationToken cancellationToken) => new(
      await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false),
      []);

  /// <summary>
  /// The rules come from the local lease store, filtered to unexpired leases, with one rule per
  /// single-port lease. The gateway itself is not queried.
  /// </summary>
  public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
    ManagedPortsConfiguration configuration,
    string? password,
    CancellationToken cancellationToken) =>
      (await LiveLeasesAsync(RequireGateway(configuration), cancellationToken).ConfigureAwait(false))
        .Select(lease => lease.ToManagedRule())
        .ToArray();

  public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
    ManagedPortsConfiguration configuration,
    string? password,
    CancellationToken cancellationToken) => ReadRulesAsync(configuration, password, cancellationToken);

  /// <summary>
  /// A null snapshot skips the unchanged-state check inside ReconcileAsync.
  /// </summary>
  public Task ApplyRulesAsync(
    ManagedPortsConfiguration configuration,
    string? password,
    IReadOnlyList<ManagedPortRule> rules,
    CancellationToken cancellationToken) => ReconcileAsync(configuration, null, rules, cancellationToken);

  public Task ApplyRulesPreservingSnapshotAsync(
    ManagedPortsConfiguration configuration,
    string? password,
    IReadOnlyList<ManagedPortRule> expected,
    IReadOnlyList<ManagedPortRule> rules,
    CancellationToken cancellationToken) => ReconcileAsync(configuration, expected, rules, cancellationToken);

  public Task DeleteEmptyRowAsync(
    ManagedPortsConfiguration configuration,
    string? password,
    ManagedPortEmptyRow row,
    CancellationToken cancellationToken) =>
      throw new NotSupportedException(
        "NAT-PMP and PCP have no blank forwarding rows; there is nothing to delete.");

  private async Task ReconcileAsync(
    ManagedPortsConfiguration configuration,
    IReadOnlyList<ManagedPortRule>? expected,
    IReadOnlyList<ManagedPortRule> desired,
    CancellationToken cancellationToken)
  {
    // The gateway, the protocol generation and this PC's address are all found before any mapping
    // or store change, so a failure here leaves everything as it was.
    System.Net.IPAddress gateway = RequireGateway(configuration);
    PortMappingProtocolKind protocol = await RequireKindAsync(gateway, cancellationToken).ConfigureAwait(false);
    System.Net.IPAddress self = client.LocalAddressToward(gateway) ??
      throw new InvalidOperationException("Peldedex could not find this PC's address toward the router. No router rule was changed.");
    IReadOnlyList<PortMappingLease> current = await LiveLeasesAsync(gateway, cancellationToken).ConfigureAwait(false);
    // The expected snapshot is split into single ports first, so that it compares like for like
    // with the stored per-port leases.
    if (expected is not null)
      ManagedPortsReconcilePlanner.RequireUnchanged(
        current.Select(lease => lease.ToManagedRule()),
        expected.SelectMany(ExpandPorts));

    // NAT-PMP and PCP forward to this PC only and expand a rule's range into one mapping per port,
    // so both sides of the plan are per port.
    ManagedPortRule[] wanted = desired.SelectMany(ExpandPorts).ToArray();
    // Example: a desired TCP rule for 5000–5002 becomes three wanted rules, for 5000, 5001 and
    // 5002. Each of these is planned against one stored lease.
    ManagedPortsReconcilePlan<PortMappingLease> plan =
      ManagedPortsReconcilePlanner.Plan(current, lease => [lease.ToManagedRule()], wanted);
    // When there is nothing to change, the method returns before the target check and before the
    // final verification.
    if (plan.IsEmpty) return;
    // Only planned additions are checked. Each must target this PC's address exactly and be
    // enabled. The check runs before the first removal, so a rejected plan changes nothing.
    ManagedPortRule? forward = plan.Add.FirstOrDefault(rule =>
      rule.TargetIpv4 != self.ToString() || !rule.Enabled);
    if (forward is not null)
      throw new InvalidOperationException(
        $"NAT-PMP and PCP can forward only to this PC ({self}), switched on; '{forward.Application}' asks for {forward.TargetIpv4}. No router rule was changed.");

    // Removals and additions are applied one at a time. Every change records its new shape the
    // moment it succeeds; a change that fails part-way is unwound.
    List<PortMappingLease> removed = [];
    // The two lists record what has already been done, so the catch block knows what to undo.
    List<PortMappingLease> added = [];
    try
    {
      foreach (PortMappingLease lease in plan.Remove)
      {
        // A lease recorded for a different client address is not unmapped on the gateway, but it
        // is still removed from the store.
        if (lease.ClientIpv4 == self.ToString())
          await client.UnmapAsync(lease, self, cancellationToken).ConfigureAwait(false);
        // The lease is recorded as removed before the store is updated. If the store write throws,
        // the undo step still maps it again.
        removed.Add(lease);
        await leases.ChangeAsync(
          other => PortMappingLeaseStore.Same(other, lease), [], cancellationToken).ConfigureAwait(false);
      }

      foreach (ManagedPortRule desiredRule in plan.Add)
      {
        // A new mapping passes no nonce. Because ranges were split, StartPort is the only port in
        // the rule.
        PortMappingLease created = await client.MapAsync(
          protocol, gateway, self, desiredRule.Protocol, desiredRule.StartPort, desiredRule.Application,
          null, time.GetUtcNow(), cancellationToken).ConfigureAwait(false);
        // The lease is recorded before the store write, so a failed write still leads to the
        // gateway mapping being removed.
        added.Add(created);
        await leases.ChangeAsync(
          other => PortMappingLeaseStore.Same(other, created), [created], cancellationToken)
          .ConfigureAwait(false);
      }
    }
    catch (Exception exception)
    {
      // The undo steps use CancellationToken.None so that caller cancellation cannot stop them.
      // Each step swallows its own error so that one failure does not skip the rest.
      foreach (PortMappingLease lease in added)
      {
        try { await client.UnmapAsync(lease, self, CancellationToken.None).ConfigureAwait(false); }
        catch { }
        try
        {
          await leases.ChangeAsync(
            other => PortMappingLeaseStore.Same(other, lease), [], CancellationToken.None)
            .ConfigureAwait(false);
        }
        catch { }
      }

      // Only removed leases that belonged to this PC's current address are mapped again. Each
      // keeps its own generation, description and nonce.
      foreach (PortMappingLease lease in removed.Where(lease => lease.ClientIpv4 == self.ToString()))
        try
        {
          PortMappingLease restored = await client.MapAsync(
            lease.Kind, gateway, self, lease.Protocol, lease.Port, lease.Description, lease.Nonce,
            time.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);
          await leases.ChangeAsync(
            other => PortMappingLeaseStore.Same(other, restored), [restored], CancellationToken.None)
            .ConfigureAwait(false);
        }
        catch { }

      // Cancellation is thrown again only after the undo steps have run. Any other failure is
      // wrapped in a message that asks the user to review the table.
      if (exception is OperationCanceledException) throw;
      throw new InvalidOperationException(
        $"The {PortMappingClient.Name(protocol)} change did not complete ({exception.Message}). Peldedex tried to restore the previous forwards; refresh and review the router table.",
        exception);
    }

    // The check reads the store again after the changes and compares it with the per-port wanted
    // rules, not with the original ranges.
    await ManagedPortsReconcilePlanner.RequireAppliedAsync(
      async () => (await LiveLeasesAsync(gateway, cancellationToken).ConfigureAwait(false))
        .Select(lease => lease.ToManagedRule()),
      wanted).ConfigureAwait(false);
  }

  /// <summary>
  /// Returns how many leases were renewed. It returns 0 with no network traffic when the router
  /// address is not IPv4, no leases are tracked, or no local address toward the gateway is found.
  /// </summary>
  public async Task<int> RenewAsync(
    ManagedPortsConfiguration configuration,
    CancellationToken cancellationToken)
  {
    System.Net.IPAddress? gateway = Gateway(configuration);
    if (gateway is null) return 0;

    IReadOnlyList<PortMappingLease> tracked = await leases.ForGatewayAsync(gateway.ToString(), cancellationToken)
      .ConfigureAwait(false);
    if (tracked.Count is 0) return 0;

    System.Net.IPAddress? self = client.LocalAddressToward(gateway);
    if (self is null) return 0;

    DateTimeOffset now = time.GetUtcNow();
    int renewed = 0;
    // Only the mappings due for renewal, or those recorded for another address of this PC.
    foreach (PortMappingLease lease in tracked.Where(lease =>
      lease.RenewAtUtc <= now || lease.ClientIpv4 != self.ToString()))
      try
      {
        // The generation the gateway last answered governs; the nonce is reused only when both the
        // client address and the generation are unchanged.
        bool changedAddress = lease.ClientIpv4 != self.ToString();
        // Example: a lease made over NAT-PMP on a gateway that now answers PCP is renewed over PCP
        // with a null nonce. If the generation and the address both match, the stored nonce is
        // sent again.
        PortMappingProtocolKind kind = AnsweredOn(gateway.ToString()) ?? lease.Kind;
        PortMappingLease next = await client.MapAsync(
          kind, gateway, self, lease.Protocol, lease.Port, lease.Description,
          changedAddress || kind != lease.Kind ? null : lease.Nonce,
          now, cancellationToken).ConfigureAwait(false);
        // The filter matches both the old record and the new one, so the renewed lease replaces
        // the old record instead of sitting beside it.
        await leases.ChangeAsync(
          other => PortMappingLeaseStore.Same(other, lease) || PortMappingLeaseStore.Same(other, next),
          [next], cancellationToken).ConfigureAwait(false);
        renewed++;
      }
      catch (OperationCanceledException)
      {
        throw;
      }
      catch (Exception exception) when (exception is
        InvalidOperationException or SocketException)
      {
        // The refresh is retried on the next pass. A record that has already expired and was made
        // for another address is dropped.
        logger?.LogWarning(
          "Managed Ports could not renew the {Protocol} forward for {Transport} port {Port}: {Reason}",
          PortMappingClient.Name(lease.Kind), lease.Protocol, lease.Port, exception.Message);
        if (lease.ExpiresAtUtc <= now && lease.ClientIpv4 != self.ToString())
          await leases.ChangeAsync(
            other => PortMappingLeaseStore.Same(other, lease), [], cancellationToken).ConfigureAwait(false);
      }

    return renewed;
  }

  /// <summary>
  /// The gateway's mappings that have not yet expired, so nothing already past its life is read back
  /// as a rule.
  /// </summary>
  private async Task<IReadOnlyList<PortMappingLease>> LiveLeasesAsync(
    System.Net.IPAddress gateway,
    CancellationToken cancellationToken)
  {
    // The comparison is strict, so a lease that expires exactly now is already left out.
    DateTimeOffset now = time.GetUtcNow();
    return (await leases.ForGatewayAsync(gateway.ToString(), cancellationToken).ConfigureAwait(false))
      .Where(lease => lease.ExpiresAtUtc > now)
      .ToArray();
  }

  /// <summary>
  /// The remembered generation is used when there is one. Otherwise the gateway is detected, and
  /// the result is stored in the dictionary by the assignment and also returned.
  /// </summary>
  private async Task<PortMappingProtocolKind> RequireKindAsync(
    System.Net.IPAddress gateway,
    CancellationToken cancellationToken) =>
      AnsweredOn(gateway.ToString()) is { } answered ? answered :
        await client.DetectAsync(gateway, cancellationToken).ConfigureAwait(false) is { } detected
          ? this.answered[gateway.ToString()] = detected
          : throw new InvalidOperationException(
            "The gateway did not answer PCP or NAT-PMP. No router rule was changed.");

  /// <summary>
  /// Only a literal IPv4 address is accepted. A hostname or an IPv6 address gives null.
  /// </summary>
  private static System.Net.IPAddress? Gateway(ManagedPortsConfiguration configuration) =>
    System.Net.IPAddress.TryParse(configuration.RouterAddress, out System.Net.IPAddress? value) &&
    value.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
      ? value
      : null;

  private static System.Net.IPAddress RequireGateway(ManagedPortsConfiguration configuration) =>
    Gateway(configuration) ??
      throw new InvalidOperationException("The router address is not an IPv4 address. No router rule was changed.");

  /// <summary>
  /// Expands one descriptive range into the single-port mappings the protocol stores, so each concrete
  /// port becomes its own <see cref="ManagedPortRule"/>.
  /// </summary>
  private static IEnumerable<ManagedPortRule> ExpandPorts(ManagedPortRule rule)
  {
    // Both ends are included, so 8080–8081 gives two rules. A start above the end gives no rules.
    for (int port = rule.StartPort; port <= rule.EndPort; port++)
      yield return rule with { StartPort = port, EndPort = port };
  }
}
