/*
 * Connects a pfSense port-forward client to the managed-ports driver interfaces. Each public
 * operation logs in with its own session, lists the current NAT forwards and turns them into
 * managed rules. Writes go through a reconcile step that deletes and adds forwards, applies them
 * once, then lists the forwards again to confirm. If a write fails, the step tries to undo the
 * deletes and adds already made in the same session. The write self-test adds one marked probe
 * forward on a free port, reads it back, deletes it and checks that no other forward changed, and
 * a finally block removes a leftover probe.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

internal sealed class PfSenseManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterWriteSelfTest
{
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
        "pfsense",
        "pfSense Port Forward (NAT)",
        "pfSense webConfigurator form login (with the per-session CSRF token)",
        "pfSense");

    /// <summary>
    /// Description that marks the self-test probe forward. The finally-block cleanup matches
    /// forwards on this value alone.
    /// </summary>
    internal const string SelfTestDescription = "*PeldedexSelfTest";

    private readonly IPfSensePortForwardClient client;

    public PfSenseManagedPortsRouterDriver(IPfSensePortForwardClient client)
    {
        this.client = client;
    }

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    /// <summary>
    /// Detection succeeds only when both the login and one list read succeed. Any other failure is
    /// reported as "not detected" rather than thrown, and the exception detail is dropped.
    /// </summary>
    public async Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        CancellationToken cancellationToken)
    {
        try
        {
            using PfSenseSession session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            return new ManagedPortsRouterDetection(Descriptor, true, "The pfSense NAT port-forward page was read after login.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that a cancelled call is not reported as "not pfSense".
            throw;
        }
        catch (Exception)
        {
            return new ManagedPortsRouterDetection(
                Descriptor,
                false,
                "The configured origin is not a pfSense webConfigurator, or the login was rejected.");
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ManagedPortRule> rules = await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // The empty-row list is always empty here, which is why DeleteEmptyRowAsync never receives
        // a row from this driver.
        return new ManagedPortsRouterInventory(rules, Array.Empty<ManagedPortEmptyRow>());
    }

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        CancellationToken cancellationToken)
    {
        using PfSenseSession session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<PfSensePortForward> forwards = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // One forward can expand into two rules (TCP and UDP), so there can be more rules than
        // forwards.
        return forwards.SelectMany(forward => forward.ToManagedRules()).ToArray();
    }

    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        CancellationToken cancellationToken)
    {
        // Deletion works from the same full rule list as a normal read.
        return ReadRulesAsync(configuration, password, cancellationToken);
    }

    public async Task ApplyRulesAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken)
    {
        using PfSenseSession session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<PfSensePortForward> current = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // The session stays open through the reconcile and its confirmation read, and it is
        // disposed only afterwards.
        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        IReadOnlyList<ManagedPortRule> expected,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken)
    {
        using PfSenseSession session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<PfSensePortForward> current = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
        // The live rules are compared with the caller's snapshot before any delete or add is sent,
        // so the write is planned only against the table the caller saw.
        ManagedPortsReconcilePlanner.RequireUnchanged(
            current.SelectMany(f => f.ToManagedRules()),
            expected);

        await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        ManagedPortEmptyRow row,
        CancellationToken cancellationToken)
    {
        // Always throws; pfSense inventories never report empty rows.
        throw new NotSupportedException("pfSense has no blank forwarding rows; there is nothing to delete.");
    }

    public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(
        ManagedPortsConfiguration configuration,
        string? password,
        int unusedPublicPort,
        string targetIpv4,
        CancellationToken cancellationToken)
    {
        // Input is checked before login, so bad input never opens a session.
        if (unusedPublicPort < 1 || unusedPublicPort > 65535)
        {
            return new ManagedPortsRouterSelfTestResult(false, "The self-test port is out of range.");
        }

        if (!IsValidIpv4(targetIpv4))
        {
            return new ManagedPortsRouterSelfTestResult(false, "The self-test target is not a valid IPv4 address.");
        }

        PfSenseSession? session = null;
        bool created = false;

        try
        {
            session = await client.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            IReadOnlyList<PfSensePortForward> before = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // Any forward whose external range covers the port blocks the test. For example, a
            // range of 8000-8100 blocks port 8080.
            if (before.Any(f => unusedPublicPort >= f.ExternalStartPort && unusedPublicPort <= f.ExternalEndPort))
            {
                return new ManagedPortsRouterSelfTestResult(
                    false,
                    $"A port forward already uses public port {unusedPublicPort}. Choose a port that is free.");
            }

            // Sorted snapshot of every forward's key. Ids are not part of the key, so Ids that
            // change after a delete do not count as a change.
            string[] beforeKeys = before.Select(ForwardKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();

            // The flag is set before the add is attempted. From there on the finally block
            // deletes any rule carrying the self-test description if a later step throws or
            // returns early.
            created = true;
            // Id 0 marks a new forward. The probe is an enabled TCP forward whose external and
            // internal port are both the test port.
            await client.AddAsync(
                session,
                new PfSensePortForward(0, "tcp", unusedPublicPort, unusedPublicPort, targetIpv4, unusedPublicPort, unusedPublicPort, SelfTestDescription, true),
                cancellationToken).ConfigureAwait(false);
            await client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);

            IReadOnlyList<PfSensePortForward> afterCreate = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);
            // The read-back must match port, target and description. If the router changed any of
            // them, the probe is not found and the test fails, while the finally block still looks
            // for it by description.
            PfSensePortForward? probe = afterCreate.FirstOrDefault(f =>
                f.ExternalStartPort == unusedPublicPort
                && f.TargetIp == targetIpv4
                && f.Description == SelfTestDescription);

            if (probe is null)
            {
                return new ManagedPortsRouterSelfTestResult(
                    false,
                    "The test rule was not read back after creation; this pfSense form shape is not confirmed.");
            }

            // created is cleared only after both the delete and the apply return. If either
            // throws, the finally block tries the cleanup again.
            await client.DeleteAsync(session, probe.Id, cancellationToken).ConfigureAwait(false);
            await client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
            created = false;

            IReadOnlyList<PfSensePortForward> after = await client.ListAsync(session, cancellationToken).ConfigureAwait(false);

            // The whole range of each forward is checked again, so any forward still covering the
            // port fails the test.
            if (after.Any(f => unusedPublicPort >= f.ExternalStartPort && unusedPublicPort <= f.ExternalEndPort))
            {
                return new ManagedPortsRouterSelfTestResult(false, "The test rule was not removed by the delete.");
            }

            string[] afterKeys = after.Select(ForwardKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            // The keys are compared in ordinal sorted order with duplicates counted, so a lost or
            // extra copy of an identical forward is also detected.
            if (!beforeKeys.SequenceEqual(afterKeys, StringComparer.Ordinal))
            {
                return new ManagedPortsRouterSelfTestResult(
                    false,
                    "A pre-existing port forward changed during the self-test; writes are not safe on this router.");
            }

            return new ManagedPortsRouterSelfTestResult(
                true,
                "pfSense add, read-back and delete succeeded and left every existing port forward unchanged.");
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Any failure other than cancellation becomes a failed result carrying the exception
            // message.
            return new ManagedPortsRouterSelfTestResult(false, "The pfSense write self-test did not complete: " + exception.Message);
        }
        finally
        {
            // session is null when the login threw; then there is nothing to clean up or dispose.
            if (session is not null)
            {
                if (created)
                {
                    try
                    {
                        // CancellationToken.None lets the cleanup run even after the test was
                        // cancelled. Only the first matching forward is deleted.
                        IReadOnlyList<PfSensePortForward> leftovers = await client.ListAsync(session, CancellationToken.None).ConfigureAwait(false);
                        PfSensePortForward? probe = leftovers.FirstOrDefault(f => f.Description == SelfTestDescription);
                        if (probe is not null)
                        {
                            await client.DeleteAsync(session, probe.Id, CancellationToken.None).ConfigureAwait(false);
                            await client.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false);
                        }
                    }
                    catch
                    {
                        // best effort
                    }
                }

                session.Dispose();
            }
        }
    }

    /// <summary>
    /// The plan compares the current forwards, expanded into rules, with the desired rules. It
    /// lists whole forwards to remove and rules to add.
    /// </summary>
    private async Task ReconcileAsync(
        PfSenseSession session,
        IReadOnlyList<PfSensePortForward> current,
        IReadOnlyList<ManagedPortRule> desired,
        CancellationToken cancellationToken)
    {
        ManagedPortsReconcilePlan<PfSensePortForward> plan = ManagedPortsReconcilePlanner.Plan(
            current,
            f => f.ToManagedRules(),
            desired);
        if (plan.IsEmpty)
        {
            return;
        }

        List<PfSensePortForward> removed = new();
        List<PfSensePortForward> added = new();

        try
        {
            // Deletes go in descending Id order. If Ids are positions that shift down after a
            // delete, each remaining Id in this loop still points at its forward.
            foreach (PfSensePortForward forward in plan.Remove.OrderByDescending(f => f.Id))
            {
                await client.DeleteAsync(session, forward.Id, cancellationToken).ConfigureAwait(false);
                // A forward is recorded only after its delete returns, so the restore re-adds only
                // forwards that were actually deleted.
                removed.Add(forward);
            }

            foreach (ManagedPortRule rule in plan.Add)
            {
                PfSensePortForward forward = ToForward(rule);
                await client.AddAsync(session, forward, cancellationToken).ConfigureAwait(false);
                added.Add(forward);
            }

            // A single apply covers all deletes and adds.
            await client.ApplyAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The restore also runs on cancellation; it uses its own uncancellable token.
            await RestoreAsync(session, removed, added).ConfigureAwait(false);

            if (exception is OperationCanceledException)
            {
                throw;
            }

            // The original exception is kept as the inner exception.
            throw new InvalidOperationException(
                "The pfSense change did not complete ("
                + exception.Message
                + "). Peldedex tried to restore the previous rules; refresh and review the router table.",
                exception);
        }

        // After the apply, the forwards are listed again and their expanded rules must match the
        // desired rules.
        await ManagedPortsReconcilePlanner.RequireAppliedAsync(
            async () =>
            {
                IReadOnlyList<PfSensePortForward> confirmed = await client
                    .ListAsync(session, cancellationToken)
                    .ConfigureAwait(false);
                return confirmed.SelectMany(f => f.ToManagedRules());
            },
            desired).ConfigureAwait(false);
    }

    /// <summary>
    /// Undoes a failed reconcile. It deletes the forwards it added, re-adds the ones it removed,
    /// then applies once.
    /// </summary>
    private async Task RestoreAsync(
        PfSenseSession session,
        IReadOnlyList<PfSensePortForward> removed,
        IReadOnlyList<PfSensePortForward> added)
    {
        try
        {
            if (added.Count > 0)
            {
                // The added forwards were built with Id 0, so their real Ids are found by key.
                // pending works as a multiset: each key is consumed once, so two identical added
                // forwards remove two router forwards.
                List<string> pending = added.Select(ForwardKey).ToList();
                IReadOnlyList<PfSensePortForward> current = await client
                    .ListAsync(session, CancellationToken.None)
                    .ConfigureAwait(false);

                foreach (PfSensePortForward forward in current.OrderByDescending(f => f.Id))
                {
                    int index = pending.IndexOf(ForwardKey(forward));
                    if (index >= 0)
                    {
                        pending.RemoveAt(index);
                        await client.DeleteAsync(session, forward.Id, CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }

            foreach (PfSensePortForward forward in removed)
            {
                // Removed forwards are re-added with the fields recorded before their delete.
                await client.AddAsync(session, forward, CancellationToken.None).ConfigureAwait(false);
            }

            await client.ApplyAsync(session, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            // Best effort only: the original change error is rethrown by the caller.
        }
    }

    private static PfSensePortForward ToForward(ManagedPortRule rule)
    {
        // The internal ports copy the external ports, and the rule's Application becomes the
        // description. UDP maps to "udp" and every other protocol maps to "tcp". For example, a
        // UDP rule for 5000-5010 becomes a udp forward, external and internal 5000-5010.
        return new PfSensePortForward(
            0,
            rule.Protocol == NetworkProtocol.Udp ? "udp" : "tcp",
            rule.StartPort,
            rule.EndPort,
            rule.TargetIpv4,
            rule.StartPort,
            rule.EndPort,
            rule.Application,
            rule.Enabled);
    }

    private static string ForwardKey(PfSensePortForward forward)
    {
        return $"{forward.Protocol}|{forward.ExternalStartPort}-{forward.ExternalEndPort}|{forward.TargetIp}|{forward.InternalStartPort}|{forward.Enabled}|{forward.Description}";
    }

    private static bool IsValidIpv4(string value)
    {
        return System.Net.IPAddress.TryParse(value, out System.Net.IPAddress? address)
            && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && address.ToString() == value;
    }
}
