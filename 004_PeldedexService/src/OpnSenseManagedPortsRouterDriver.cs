/*
 * Manages router port forwards through an OPNsense destination NAT client: each public method
 * opens a session with the configuration and password, lists the current forwards, and flattens
 * every forward into managed rules with `ToManagedRules`. Writes go through `ReconcileAsync`. It
 * asks the planner for removals and additions, deletes by UUID, adds new rules, issues one apply
 * call, and then re-reads the table to verify the result. If a step fails, `RestoreAsync` undoes
 * the steps already done. The write self-test adds a single TCP forward on a caller-chosen free
 * port, reads it back, deletes it, and checks that the rest of the table is unchanged.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

/// <summary>
/// Router port forwarding through OPNsense's Firewall → NAT → Port Forward (Destination
/// NAT) HTTPS API. Independent of any game.
/// </summary>
internal sealed class OpnSenseManagedPortsRouterDriver(IOpnSenseDnatClient client) :
    IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterWriteSelfTest
{
    /// <summary>
    /// Shared static descriptor; `Descriptor` returns this same instance, so every detection result
    /// carries identical identifying text.
    /// </summary>
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
        "opnsense",
        "OPNsense Destination NAT (port forward)",
        "OPNsense API key and secret (HTTPS Basic auth)",
        "OPNsense");

    private readonly IOpnSenseDnatClient _client = client;

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    /// <summary>
    /// Detection succeeds only if listing the forwards completes. The list itself is discarded, and
    /// any non-cancellation exception becomes a negative result instead of propagating.
    /// </summary>
    public async Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        try
        {
            using var session = _client.Connect(configuration, password);
            await _client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            return new ManagedPortsRouterDetection(
                Descriptor, true, "The OPNsense Destination NAT API answered with the configured API key.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not reported as "not an OPNsense API".
            throw;
        }
        catch (Exception)
        {
            return new ManagedPortsRouterDetection(
                Descriptor, false, "The configured origin is not an OPNsense Destination NAT API, or the API key was rejected.");
        }
    }

    /// <summary>
    /// OPNsense has no blank rows, so the inventory always pairs the flattened rules with an empty
    /// row list.
    /// </summary>
    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) => new(
            await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false),
            Array.Empty<ManagedPortEmptyRow>());

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        using var session = _client.Connect(configuration, password);
        var forwards = await _client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // `SelectMany` is used because one OPNsense forward can project to more than one managed
        // rule, and the result is the flat list of all of them.
        return [.. forwards.SelectMany(forward => forward.ToManagedRules())];
    }

    /// <summary>
    /// Deletion reads use the same full rule list as ordinary reads.
    /// </summary>
    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) =>
        ReadRulesAsync(configuration, password, cancellationToken);

    public async Task ApplyRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken)
    {
        using var session = _client.Connect(configuration, password);
        var current = await _client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the live table and compares its flattened rules to the caller's `expected` snapshot
    /// before any delete or add; only after `RequireUnchanged` returns does reconciliation run
    /// against that same `current` list.
    /// </summary>
    public async Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> expected,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken)
    {
        using var session = _client.Connect(configuration, password);
        var current = await _client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        ManagedPortsReconcilePlanner.RequireUnchanged(
            current.SelectMany(forward => forward.ToManagedRules()), expected);
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Always throws, consistent with `ReadInventoryAsync` never returning empty rows.
    /// </summary>
    public Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row, CancellationToken cancellationToken) =>
        throw new NotSupportedException("OPNsense has no blank forwarding rows; there is nothing to delete.");

    /// <summary>Description for the temporary destination NAT test rule; the only thing ever deleted is this exact rule, by the id OPNsense returned for it.</summary>
    internal const string SelfTestDescription = "*PeldedexSelfTest";

    public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(
        ManagedPortsConfiguration configuration, string password, int unusedPublicPort,
        string targetIpv4, CancellationToken cancellationToken)
    {
        // Port and address are validated before any connection, so bad input returns a failed
        // result without touching the router.
        if (unusedPublicPort < 1 || unusedPublicPort > 65535)
            return new ManagedPortsRouterSelfTestResult(false, "The self-test port is out of range.");
        if (!IsValidIpv4(targetIpv4))
            return new ManagedPortsRouterSelfTestResult(false, "The self-test target is not a valid IPv4 address.");

        OpnSenseSession? session = null;
        string? createdUuid = null;
        try
        {
            session = _client.Connect(configuration, password);
            var current = await _client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // Range overlap test: with an existing forward on 27015–27020, a requested port of
            // 27018 satisfies both bounds and the test stops here.
            if (current.Any(forward => forward.DestinationStartPort <= unusedPublicPort
                                       && unusedPublicPort <= forward.DestinationEndPort))
                return new ManagedPortsRouterSelfTestResult(false,
                    $"A port forward already uses public port {unusedPublicPort}. Choose a port that is free.");

            // Every pre-existing port forward must survive the test unchanged, proven by
            // comparing the set of rule keys before and after.
            var beforeKeys = current.Select(ForwardKey).OrderBy(key => key, StringComparer.Ordinal).ToArray();

            // The UUID is empty because OPNsense assigns one. The local port equals the public
            // port, and the rule is enabled TCP.
            createdUuid = await _client.AddAsync(session,
                new OpnSenseDnatRule(string.Empty, "tcp", unusedPublicPort, unusedPublicPort,
                    targetIpv4, unusedPublicPort, SelfTestDescription, true),
                cancellationToken).ConfigureAwait(false);
            await _client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);

            // The post-reload read must show the rule with the id OPNsense returned and
            // with its own distinctive description.
            var after = await _client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            var read = after.FirstOrDefault(forward => forward.DestinationStartPort == unusedPublicPort
                                                       && forward.TargetIp == targetIpv4
                                                       && forward.Description == SelfTestDescription);
            if (read is null)
                return new ManagedPortsRouterSelfTestResult(false,
                    "The test rule was not read back after creation; this OPNsense API shape is not confirmed.");
            // A match found by port, target and description must also carry the UUID returned by
            // the add; otherwise the later delete by UUID could not be trusted to hit this rule.
            if (read.Uuid != createdUuid)
                return new ManagedPortsRouterSelfTestResult(false,
                    "The rule read back does not carry the id OPNsense returned for it.");

            // Delete only this exact rule by its create-time UUID, reload, then confirm
            // the table holds no rule on that port and every pre-existing forward is unchanged.
            await _client.DeleteAsync(session, createdUuid, cancellationToken).ConfigureAwait(false);
            await _client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
            // Cleared only after delete and apply both returned, so the `finally` block deletes
            // the rule only when an earlier step left it in place.
            createdUuid = null;

            var finalRules = await _client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            if (finalRules.Any(forward => forward.DestinationStartPort <= unusedPublicPort
                                          && unusedPublicPort <= forward.DestinationEndPort))
                return new ManagedPortsRouterSelfTestResult(false, "The test rule was not removed by the delete.");
            var afterKeys = finalRules.Select(ForwardKey).OrderBy(key => key, StringComparer.Ordinal);
            // Both key lists are sorted ordinally, so only content matters, not the order the API
            // lists forwards in.
            if (!afterKeys.SequenceEqual(beforeKeys, StringComparer.Ordinal))
                return new ManagedPortsRouterSelfTestResult(false, "A pre-existing port forward changed during the self-test; writes are not safe on this router.");

            return new ManagedPortsRouterSelfTestResult(true,
                "OPNsense add, read-back and delete succeeded and left every existing port forward unchanged.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            return new ManagedPortsRouterSelfTestResult(false, $"The OPNsense write self-test did not complete: {exception.Message}");
        }
        finally
        {
            // Cleanup uses `CancellationToken.None` so it still runs after cancellation; its
            // failures are swallowed so they cannot replace the result or the exception already in
            // flight.
            if (session is not null)
            {
                if (createdUuid is not null)
                {
                    // Do not leave a dead test rule behind on an error path.
                    try { await _client.DeleteAsync(session, createdUuid, CancellationToken.None).ConfigureAwait(false); }
                    catch { }
                    try { await _client.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false); }
                    catch { }
                }
                session.Dispose();
            }
        }
    }

    private async Task ReconcileAsync(
        OpnSenseSession session, IReadOnlyList<OpnSenseDnatRule> current,
        IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
    {
        // `plan.Remove` holds live OPNsense forwards (their UUIDs are deleted) and `plan.Add`
        // holds managed rules to create; an empty plan returns before any write, apply or
        // verification.
        var plan = ManagedPortsReconcilePlanner.Plan(current, forward => forward.ToManagedRules(), desired);
        if (plan.IsEmpty)
            return;

        // OPNsense offers no server-side batch: remove first (exact UUIDs), then add,
        // then one reload. Keep track of each step for an automatic restore if any
        // step fails, so the forwards are not left replaced.
        var removed = new List<OpnSenseDnatRule>();
        var added = new List<string>();
        try
        {
            foreach (var forward in plan.Remove)
            {
                await _client.DeleteAsync(session, forward.Uuid, cancellationToken).ConfigureAwait(false);
                // Recorded only after the delete returns, so a restore re-creates only the
                // forwards that were actually removed.
                removed.Add(forward);
            }
            foreach (var rule in plan.Add)
            {
                // Each new forward maps UDP to "udp" and every other protocol value to "tcp". Its
                // local port is the rule's start port, and its description is the rule's
                // application name. The returned UUID is kept for rollback.
                added.Add(await _client.AddAsync(session, new OpnSenseDnatRule(
                    string.Empty,
                    rule.Protocol == NetworkProtocol.Udp ? "udp" : "tcp",
                    rule.StartPort, rule.EndPort, rule.TargetIpv4, rule.StartPort,
                    rule.Application, rule.Enabled), cancellationToken).ConfigureAwait(false));
            }
            await _client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception failure)
        {
            // Restore runs for every failure, including cancellation. A cancellation is rethrown
            // unchanged, and any other failure is wrapped with the original as the inner
            // exception.
            await RestoreAsync(session, removed, added).ConfigureAwait(false);
            if (failure is OperationCanceledException) throw;
            throw new InvalidOperationException(
                $"The OPNsense change did not complete ({failure.Message}). Peldedex tried to restore the previous rules; refresh and review the router table.",
                failure);
        }
        // Verification happens only after a successful apply. It supplies a callback that re-lists
        // the table and flattens it, so the planner checks the live result against `desired`.
        await ManagedPortsReconcilePlanner.RequireAppliedAsync(
            async () => (await _client.ListAsync(session, cancellationToken).ConfigureAwait(false))
                .SelectMany(forward => forward.ToManagedRules()),
            desired).ConfigureAwait(false);
    }

    /// <summary>
    /// Best-effort undo of earlier steps in the same operation (deletes for adds,
    /// re-creates for deleted rules). Failures here are swallowed: the operation has
    /// already failed and the caller gets the failure, with the state ideally restored.
    /// </summary>
    private async Task RestoreAsync(
        OpnSenseSession session, IReadOnlyList<OpnSenseDnatRule> removed, IReadOnlyList<string> added)
    {
        // New UUIDs are deleted before removed forwards are re-added. Re-added forwards are sent
        // with an empty UUID, so OPNsense gives them new ids rather than their old ones.
        foreach (var uuid in added)
        {
            try { await _client.DeleteAsync(session, uuid, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }
        foreach (var rule in removed)
        {
            try { await _client.AddAsync(session, rule with { Uuid = string.Empty }, CancellationToken.None).ConfigureAwait(false); }
            catch { }
        }
        // One final apply, attempted even if every individual undo step failed.
        try { await _client.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// A port forward's identity for before/after comparison across the whole table:
    /// protocol, range, target, mapping, enabled flag and description.
    /// </summary>
    private static string ForwardKey(OpnSenseDnatRule forward) =>
        $"{forward.Protocol}|{forward.DestinationStartPort}-{forward.DestinationEndPort}|{forward.TargetIp}|{forward.LocalPort}|{forward.Enabled}|{forward.Description}";

    /// <summary>Strict dotted-quad check; <see cref="System.Net.IPAddress.TryParse(string?, out System.Net.IPAddress?)"/> alone also accepts IPv6 literals and short forms.</summary>
    private static bool IsValidIpv4(string value) =>
        System.Net.IPAddress.TryParse(value, out var address)
        && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && address.ToString() == value;
}
