using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

// OpenWrt / LuCI adapter.
// OpenWrt's firewall redirects are generic "rows": each has an enable bit, a protocol (tcp/udp/both), an
// external/internal port range and an internal IPv4 — there is no fixed-row model and no blank rows.
// Kept behind the existing IManagedPortsRouterDriver/IManagedPortsRouterOperations seam, receiving the router
// transport by DI; the transport is the OpenWrt LuCI seam in IOpenWrtLuciTransport.
//
// Mutation strategy: read the entire current table, merge Peldedex rules into it, apply only
// by commit(firewall). ubus (with a LuCI-form login) is the mechanism. The reconcile planner decides which
// redirects are removed and which rules are added, so unrelated redirects stay untouched.
internal sealed class OpenWrtLuciManagedPortsRouterDriver : IManagedPortsRouterDriver, IManagedPortsRouterOperations,
    IManagedPortsRouterWriteSelfTest
{
    private readonly IOpenWrtLuciTransport transport;

    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
        "openwrt-luci", "OpenWrt LuCI Port Forwarding", "LuCI web login (form); the sysauth cookie is the ubus session id", "OpenWrt");

    // A fixed name for the create/readback/delete self-test rule. Never a real Peldedex
    // rule name, so an aborted self-test cannot be confused with managed configuration.
    internal const string SelfTestRuleName = "*PeldedexSelfTest";

    public OpenWrtLuciManagedPortsRouterDriver(IOpenWrtLuciTransport transport)
    {
        this.transport = transport;
    }

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    // No further probing: login with the configured credentials and reading and parsing the firewall config
    // over ubus, then logging out, is the proof of reachability and credentials.
    public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string password,
        CancellationToken cancellationToken)
    {
        OpenWrtLuciSession? session = null;
        try
        {
            session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            var firewall = await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false);
            // A successful login that returns a non-object still counts as not detected; it is not
            // an exception.
            if (firewall.ValueKind != JsonValueKind.Object)
            {
                return new ManagedPortsRouterDetection(Descriptor, false, "The configured origin authenticated but did not expose an OpenWrt firewall configuration.");
            }

            // Only the parse outcome matters here: a firewall config that fails to parse throws
            // and is reported as not readable.
            OpenWrtLuciPortForwardTable.Parse(firewall);
            return new ManagedPortsRouterDetection(Descriptor, true, "OpenWrt LuCI firewall configuration was read over ubus.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so a caller's cancellation is never reported as a failed
            // detection.
            throw;
        }
        catch (Exception)
        {
            return new ManagedPortsRouterDetection(Descriptor, false, "The configured origin is not a readable OpenWrt LuCI router.");
        }
        finally
        {
            if (session is not null)
            {
                await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    public async Task<ManagedPortsRouterInventory> ReadInventoryAsync(ManagedPortsConfiguration configuration, string password,
        CancellationToken cancellationToken)
    {
        var rules = await ReadRulesAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        // OpenWrt has no blank rows, so the inventory's empty-row list is always empty.
        return new ManagedPortsRouterInventory(rules, Array.Empty<ManagedPortEmptyRow>());
    }

    // Stateless: each call opens its own LuCI session, then logs out.
    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password,
        CancellationToken cancellationToken)
    {
        var session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        try
        {
            var firewall = await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false);
            var redirects = OpenWrtLuciPortForwardTable.Parse(firewall);
            return OpenWrtLuciPortForwardTable.ToManagedRules(redirects);
        }
        finally
        {
            await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
        }
    }

    // OpenWrt has no protected fixed rows, so deletion reads the same full managed-rule list.
    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(ManagedPortsConfiguration configuration, string password,
        CancellationToken cancellationToken)
    {
        return ReadRulesAsync(configuration, password, cancellationToken);
    }

    // Reconcile: read the full current table once, merge Peldedex rules into it,
    // and apply only additions/removals (never delete the entire firewall list).
    public async Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken)
    {
        var session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        try
        {
            var firewall = await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false);
            var current = OpenWrtLuciPortForwardTable.Parse(firewall);
            await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
        }
    }

    // Compare-and-swap apply: login, read the live table once, refuse if it differs from the snapshot the
    // desired set was derived from, then merge and apply the planned changes.
    public async Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string password,
        IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        var session = await transport.LoginAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        try
        {
            var firewall = await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false);
            var current = OpenWrtLuciPortForwardTable.Parse(firewall);
            // Fails before any write when the live rules differ from the snapshot the desired set
            // was built from, so a concurrent router edit is never overwritten.
            ManagedPortsReconcilePlanner.RequireUnchanged(OpenWrtLuciPortForwardTable.ToManagedRules(current), expected);
            await ReconcileAsync(session, current, rules, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await SafeLogoutAsync(session, cancellationToken).ConfigureAwait(false);
        }
    }

    // OpenWrt has no blank forwarding rows; there is nothing to delete for an empty row.
    public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password, ManagedPortEmptyRow row,
        CancellationToken cancellationToken)
    {
        // This throws synchronously instead of returning a faulted task, because the inventory
        // never reports empty rows for this driver.
        throw new NotSupportedException("OpenWrt has no blank forwarding rows; there is nothing to delete.");
    }

    // Create a throwaway redirect (a reserved *PeldedexSelfTest name, an unused public port and a supplied
    // LAN host), read it back, then delete it and confirm it is gone and the rest of the table is unchanged.
    public async Task<ManagedPortsRouterSelfTestResult> RunWriteSelfTestAsync(ManagedPortsConfiguration configuration,
        string password, int unusedPublicPort, string targetIpv4, CancellationToken cancellationToken)
    {
        // Checked before login, so an invalid argument never opens a router session.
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
            var before = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
            // Any overlap with an existing public range blocks the test, not just an exact
            // start-port match, so the throwaway rule never collides with a real forward.
            if (before.Any(r => r.PublicStartPort <= unusedPublicPort && unusedPublicPort <= r.PublicEndPort))
            {
                return new ManagedPortsRouterSelfTestResult(false, $"A forwarding rule already uses public port {unusedPublicPort}. Choose a port that is free.");
            }

            // Section ids are part of each key, so a rule deleted and re-created under a new
            // section id counts as changed, not as unchanged.
            var beforeKeys = before.Select(RedirectKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();

            var createValues = RedirectValues(SelfTestRuleName, NetworkProtocol.Tcp, unusedPublicPort, unusedPublicPort, targetIpv4, enabled: true);
            createdSection = await transport.AddRedirectAsync(session, createValues, cancellationToken).ConfigureAwait(false);
            await transport.CommitFirewallAsync(session, cancellationToken).ConfigureAwait(false);

            var afterCreate = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
            // Matching on the returned section id as well as port and target means an unrelated
            // rule on the same port cannot pass for the created one.
            var created = afterCreate.FirstOrDefault(r => r.Section == createdSection
                && r.PublicStartPort == unusedPublicPort && r.TargetIpv4 == targetIpv4);
            if (created is null)
            {
                return new ManagedPortsRouterSelfTestResult(false, "The test rule was not read back after creation; this firmware's write path is not confirmed.");
            }

            await transport.DeleteSectionAsync(session, createdSection, cancellationToken).ConfigureAwait(false);
            await transport.CommitFirewallAsync(session, cancellationToken).ConfigureAwait(false);
            // Cleared only after the delete is committed, so a failure before this point leaves
            // the finally block responsible for removing the test rule.
            createdSection = null;

            var afterDelete = OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false));
            // Checks the whole public port, not just the section, so a leftover or duplicate
            // redirect on that port also fails the test.
            var gone = !afterDelete.Any(r => r.PublicStartPort <= unusedPublicPort && unusedPublicPort <= r.PublicEndPort);
            var afterKeys = afterDelete.Select(RedirectKey).OrderBy(k => k, StringComparer.Ordinal).ToArray();
            if (!gone)
            {
                return new ManagedPortsRouterSelfTestResult(false, "The test rule was not fully removed by the native delete.");
            }

            // Both key lists are sorted ordinally, so only the set of redirects is compared; a
            // reordered table still passes.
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
        catch (Exception ex)
        {
            return new ManagedPortsRouterSelfTestResult(false, "The OpenWrt write self-test did not complete: " + ex.Message);
        }
        finally
        {
            if (session is not null)
            {
                // Reached only when creation succeeded but the delete was not committed; the
                // cleanup is best effort, and its errors are swallowed so they cannot replace the
                // result or exception already on its way out.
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

    // Diff-based application: remove every redirect the plan no longer requires and add every
    // desired rule that is missing. On failure, whatever was added is removed again and
    // every removed redirect is re-added in its original shape, so the pre-call state is restored when the
    // router keeps responding; only if the router dies mid-restore can the deletion survive the error.
    private async Task ReconcileAsync(OpenWrtLuciSession session, IReadOnlyList<OpenWrtRedirect> current,
        IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
    {
        // The planner works on whole redirects, so a "both" redirect maps to two managed rules but
        // is deleted or kept as one section.
        var plan = ManagedPortsReconcilePlanner.Plan(current, r => r.ToManagedRules(), desired);
        // An empty plan skips the commit entirely, so an unchanged table causes no firewall
        // reload.
        if (plan.IsEmpty)
        {
            return;
        }

        var removed = new List<OpenWrtRedirect>();
        var added = new List<string>();
        try
        {
            // Removals run before additions, so a desired rule that reuses a removed redirect's
            // public port is never added while the old redirect still holds it.
            foreach (var redirect in plan.Remove)
            {
                await transport.DeleteSectionAsync(session, redirect.Section, cancellationToken).ConfigureAwait(false);
                // Recorded only after its delete call returns, so the restore re-adds exactly the
                // redirects that were actually deleted.
                removed.Add(redirect);
            }

            foreach (var rule in plan.Add)
            {
                added.Add(await transport.AddRedirectAsync(session, RedirectValues(rule.Application, rule.Protocol, rule.StartPort, rule.EndPort, rule.TargetIpv4, rule.Enabled), cancellationToken).ConfigureAwait(false));
            }

            // Nothing is applied until this single commit; a failure before it leaves only
            // uncommitted changes, which the restore reverses.
            await transport.CommitFirewallAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Undo runs with CancellationToken.None, so a cancelled apply still restores the table
            // instead of leaving it half changed.
            foreach (var id in added)
            {
                try
                {
                    // Each undo step swallows its own failure, so one bad delete does not stop the
                    // rest of the restore.
                    await transport.DeleteSectionAsync(session, id, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            foreach (var redirect in removed)
            {
                try
                {
                    // RestoreValues keeps the original protocol, including "tcp udp", and the
                    // separate private port range, which RedirectValues cannot express.
                    await transport.AddRedirectAsync(session, RestoreValues(redirect), CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            try
            {
                await transport.CommitFirewallAsync(session, CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
            }

            // Cancellation is rethrown unchanged after the restore; any other failure is wrapped
            // with a message to review the router table.
            if (ex is OperationCanceledException)
            {
                throw;
            }

            throw new InvalidOperationException(
                "The OpenWrt change did not complete (" + ex.Message + "). Peldedex tried to restore the previous rules; " +
                "refresh and review the router table.", ex);
        }

        // After a successful commit the table is read again and checked against the desired set,
        // so a commit the router silently ignored still surfaces as an error.
        await ManagedPortsReconcilePlanner.RequireAppliedAsync(async () =>
            OpenWrtLuciPortForwardTable.ToManagedRules(OpenWrtLuciPortForwardTable.Parse(await transport.GetFirewallAsync(session, cancellationToken).ConfigureAwait(false))),
            desired).ConfigureAwait(false);
    }

    // ubus add takes plain values named exactly like firewall-redirect options.
    // A single port is sent as a bare number, a real range as "start-end".
    // OpenWrt options take tcp / udp / "tcp udp".
    private static IReadOnlyDictionary<string, string> RestoreValues(OpenWrtRedirect redirect)
    {
        // For example, 8080 to 8080 is sent as "8080", and 8000 to 8010 as "8000-8010".
        static string Range(int start, int end) => start == end ? start.ToString(CultureInfo.InvariantCulture) : $"{start}-{end}";
        var values = new Dictionary<string, string>
        {
            ["name"] = redirect.Name,
            ["target"] = "DNAT",
            ["src"] = "wan",
            ["dest"] = "lan",
            ["proto"] = redirect.Protocol switch
            {
                OpenWrtRedirectProtocol.Udp => "udp",
                OpenWrtRedirectProtocol.Both => "tcp udp",
                _ => "tcp",
            },
            ["src_dport"] = Range(redirect.PublicStartPort, redirect.PublicEndPort),
            ["dest_ip"] = redirect.TargetIpv4,
            ["dest_port"] = Range(redirect.PrivateStartPort, redirect.PrivateEndPort),
            ["enabled"] = redirect.Enabled ? "1" : "0",
        };
        return values;
    }

    private static IReadOnlyDictionary<string, string> RedirectValues(string name, NetworkProtocol protocol, int startPort, int endPort,
        string targetIp, bool enabled)
    {
            // The same range is used for src_dport and dest_port, so a managed rule always
            // forwards to the same port numbers it listens on.
            var range = startPort == endPort ? startPort.ToString(CultureInfo.InvariantCulture) : $"{startPort}-{endPort}";
            return new Dictionary<string, string>
            {
                // A single port is sent as a bare number; only a real range uses the "start-end" form.
                // OpenWrt options take the lower-case protocol names directly.
                ["name"] = name,
                ["target"] = "DNAT",
                ["src"] = "wan",
                ["dest"] = "lan",
                ["proto"] = protocol == NetworkProtocol.Udp ? "udp" : "tcp",
                ["src_dport"] = range,
                ["dest_ip"] = targetIp,
                ["dest_port"] = range,
                ["enabled"] = enabled ? "1" : "0",
            };
    }

    // A full identity of one redirect (including section id and name), kept only for the self-test's
    // proof that every pre-existing rule was left unchanged.
    private static string RedirectKey(OpenWrtRedirect redirect)
    {
        return $"{redirect.Section}|{redirect.Protocol}|{redirect.PublicStartPort}-{redirect.PublicEndPort}|{redirect.PrivateStartPort}-{redirect.PrivateEndPort}|{redirect.TargetIpv4}|{redirect.Enabled}|{redirect.Name}";
    }

    private async Task SafeLogoutAsync(OpenWrtLuciSession session, CancellationToken cancellationToken)
    {
        try
        {
            await transport.LogoutAsync(session, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Logout failure must not mask the real result.
        }
    }
}
