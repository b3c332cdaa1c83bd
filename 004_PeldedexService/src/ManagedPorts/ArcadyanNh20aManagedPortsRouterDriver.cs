/*
 * Manages port forwarding rules and DHCP reservations on an NH20A router over an HTTP transport
 * that is built fresh for each operation. Detection reads evidence from an injected source or a
 * new transport, then fingerprints it against the accepted model list from a router definition
 * provider. Rule changes all go through ReconcileAsync, which one semaphore serializes. It reads
 * the live table, optionally checks a reviewed snapshot, and sorts physical rows into kept,
 * updated, deleted or created. It then simulates the whole plan and sends edits only when the
 * simulated table projects to exactly the desired rules.
 */
using System.Text.Json;
using Peldedex.Core;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Each constructor argument is optional. An evidence source replaces the transport read during
/// detection and also turns reservations off. A missing factory builds a transport from
/// RouterAddress alone. A missing definition provider falls back to the built-in definitions.
/// </summary>
internal sealed class ArcadyanNh20aManagedPortsRouterDriver(
    IArcadyanNh20aEvidenceSource? evidenceSource = null,
    Func<ManagedPortsConfiguration, ArcadyanNh20aHttpTransport>? transportFactory = null,
    RouterDefinitionProvider? verifiedDefinition = null) : IManagedPortsRouterDriver, IManagedPortsRouterOperations, IManagedPortsRouterReservations
{
    /// <summary>
    /// Its Id is the key AcceptedModelsAsync uses to pick this driver's model list out of the
    /// router definitions.
    /// </summary>
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
        "arcadyan-nh20a", "Arcadyan NH20A Port Forwarding",
        "Router sign-in form (SHA512 of MD5 hex), session cookie, per-request token and AES-CBC fields",
        "NH20A");

    /// <summary>
    /// The default factory passes null for the transport's two other constructor arguments.
    /// </summary>
    private readonly Func<ManagedPortsConfiguration, ArcadyanNh20aHttpTransport> createTransport =
        transportFactory ?? (configuration => new ArcadyanNh20aHttpTransport(configuration.RouterAddress, null, null));
    /// <summary>
    /// One permit serializes reconciliations on this driver instance; reads and reservation calls
    /// never take it.
    /// </summary>
    private readonly SemaphoreSlim mutations = new(1, 1);

    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    public async Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        ArcadyanNh20aEvidence evidence;
        try
        {
            // With no injected source, the evidence is read through a short-lived transport that
            // logs out afterwards.
            evidence = evidenceSource is null
                ? await WithTransportAsync(
                        configuration,
                        transport => transport.ReadAsync(configuration, password, cancellationToken))
                    .ConfigureAwait(false)
                : await evidenceSource.ReadAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that it is never reported as a failed detection.
            throw;
        }
        catch (RouterSignInRejectedException)
        {
            // A rejected sign-in is reported apart from other failures so the caller can tell bad
            // credentials from a wrong device.
            return new ManagedPortsRouterDetection(
                Descriptor,
                false,
                "The NH20A router rejected the user name or password.")
            {
                SignInRejected = true,
            };
        }
        catch (Exception)
        {
            // Any other failure, including a parse error or an HTTP error, counts as the origin
            // not being an NH20A.
            return new ManagedPortsRouterDetection(
                Descriptor,
                false,
                "The configured origin did not return the Arcadyan NH20A pages.");
        }

        // The fingerprint only counts as a match if the reported model is in the currently
        // accepted list.
        var accepted = await AcceptedModelsAsync(cancellationToken).ConfigureAwait(false);
        var result = ArcadyanNh20aFingerprint.Evaluate(evidence, accepted);
        // Only a Match outcome marks the router as detected; an AuthenticationRequired outcome
        // also sets SignInRejected.
        return new ManagedPortsRouterDetection(
            Descriptor,
            result.Outcome == RouterFingerprintOutcome.Match,
            result.Detail)
        {
            SignInRejected = result.Outcome == RouterFingerprintOutcome.AuthenticationRequired,
        };
    }

    private async Task<IReadOnlyList<string>> AcceptedModelsAsync(CancellationToken cancellationToken) =>
        (await (verifiedDefinition ?? RouterDefinitionProvider.BuiltInOnly).GetAsync(cancellationToken).ConfigureAwait(false))
            .For(DescriptorValue.Id).Models;

    /// <summary>
    /// Each call creates its own transport, and the using declaration disposes it after the logout
    /// attempt.
    /// </summary>
    private async Task<T> WithTransportAsync<T>(
        ManagedPortsConfiguration configuration,
        Func<ArcadyanNh20aHttpTransport, Task<T>> action)
    {
        using var transport = createTransport(configuration);
        // The accepted models are set before the action runs, and this lookup ignores the caller's
        // token.
        transport.AcceptedModels = await AcceptedModelsAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            return await action(transport).ConfigureAwait(false);
        }
        finally
        {
            // Logout gets its own 12-second token, so it is still attempted after the caller
            // cancels. Its errors are swallowed so they never replace the action's result or
            // exception.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            try { await transport.LogoutAsync(cleanup.Token).ConfigureAwait(false); }
            catch { }
        }
    }

    /// <summary>
    /// The inventory never lists empty rows, which matches DeleteEmptyRowAsync refusing to delete
    /// them.
    /// </summary>
    public Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken) =>
        WithTransportAsync(
            configuration,
            async transport => new ManagedPortsRouterInventory(
                Project(await transport.ReadTableAsync(configuration, password, cancellationToken).ConfigureAwait(false)),
                Array.Empty<ManagedPortEmptyRow>()));

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken) =>
        (await ReadInventoryAsync(configuration, password, cancellationToken).ConfigureAwait(false)).Rules;

    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken) => ReadRulesAsync(configuration, password, cancellationToken);

    public Task DeleteEmptyRowAsync(
        ManagedPortsConfiguration configuration,
        string password,
        ManagedPortEmptyRow row,
        CancellationToken cancellationToken) =>
        throw new NotSupportedException(
            "NH20A has fixed spare array capacity, not removable empty forwarding rules. No router rule was changed.");

    /// <summary>
    /// Passing a null snapshot skips the check that the router changed since review.
    /// </summary>
    public Task ApplyRulesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken) =>
        ReconcileAsync(configuration, password, null, rules, cancellationToken);

    public Task ApplyRulesPreservingSnapshotAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule> expected,
        IReadOnlyList<ManagedPortRule> rules,
        CancellationToken cancellationToken) =>
        ReconcileAsync(configuration, password, expected, rules, cancellationToken);

    private async Task ReconcileAsync(
        ManagedPortsConfiguration configuration,
        string password,
        IReadOnlyList<ManagedPortRule>? expected,
        IReadOnlyList<ManagedPortRule> desired,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(desired);
        // The 64 limit counts managed rules, and the check runs before validation and before the
        // lock, so oversized input fails at once.
        if (desired.Count > 64)
        {
            throw new InvalidDataException("The requested router inventory exceeds the native capacity.");
        }

        foreach (var rule in desired)
        {
            ManagedPortRuleValidator.Validate(rule);
        }

        // The lock is taken only after validation, so invalid requests never wait behind another
        // change.
        await mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WithTransportAsync(configuration, async transport =>
            {
                var current = await transport.ReadTableAsync(configuration, password, cancellationToken)
                    .ConfigureAwait(false);
                // The snapshot comparison is order-sensitive, so it needs the same row order that
                // Project produces.
                if (expected is not null && !Project(current).SequenceEqual(expected))
                {
                    throw new InvalidOperationException(
                        "The complete router inventory changed since review. No router rule was changed.");
                }

                // A working copy is used, so removing matched rules leaves the caller's list
                // untouched.
                var remainingDesired = desired.ToList();
                var semanticRows = new List<ArcadyanPortMapRow>();
                foreach (var row in current.Rows)
                {
                    // One physical row can expand to several managed rules. For example, a TCP+UDP
                    // row yields a TCP rule and a UDP rule: if both are desired, the row stays as
                    // it is; if only one is, the change is refused.
                    var rows = row.ToManagedRules();
                    var owned = rows.Count(remainingDesired.Contains);
                    if (owned == rows.Count)
                    {
                        foreach (var rule in rows)
                        {
                            remainingDesired.Remove(rule);
                        }

                        continue;
                    }

                    if (owned != 0)
                    {
                        throw new InvalidOperationException(
                            "A TCP+UDP physical row cannot be partly removed or split. No router rule was changed.");
                    }

                    // A row that is not wanted may change only if its description starts with '*'
                    // and it is comparable. Any other such row aborts the whole reconciliation.
                    if (!row.Description.StartsWith('*') || !row.IsRequirementComparable)
                    {
                        throw new InvalidOperationException(
                            "An unrelated or unmarked physical row would change. No router rule was changed.");
                    }

                    // The rows collected here are marked rows that differ from the desired set,
                    // and each one becomes either an update or a delete.
                    semanticRows.Add(row);
                }

                var specs = new List<ArcadyanPortMapRuleSpec>();
                // Desired rules are grouped on every field except protocol, so TCP and UDP rules
                // that share all else merge into one native row.
                foreach (var group in remainingDesired.GroupBy(
                             r => (r.Application, r.StartPort, r.EndPort, r.TargetIpv4, r.Enabled)))
                {
                    var protocols = group.Select(r => r.Protocol).Distinct().ToArray();
                    // Each group must be marked with '*' and hold no repeated protocol. Two
                    // identical TCP rules give Count 2 but one distinct protocol, so they are
                    // refused.
                    if (!group.Key.Application.StartsWith('*') || group.Count() != protocols.Length ||
                        protocols.Length > 2)
                    {
                        throw new InvalidOperationException(
                            "Only distinct, explicitly marked Peldedex requirements may be added. No router rule was changed.");
                    }

                    var protocol = protocols.Length == 2
                        ? Peldedex.Service.ArcadyanPortMapProtocol.Both
                        : protocols[0] == NetworkProtocol.Tcp
                            ? Peldedex.Service.ArcadyanPortMapProtocol.Tcp
                            : Peldedex.Service.ArcadyanPortMapProtocol.Udp;
                    // The external and internal port ranges are set equal, because managed rules
                    // carry only one range.
                    specs.Add(new ArcadyanPortMapRuleSpec(
                        protocol, group.Key.TargetIpv4, group.Key.StartPort, group.Key.EndPort,
                        group.Key.StartPort, group.Key.EndPort, group.Key.Enabled, group.Key.Application));
                }

                // Pair a marked row with the single spec of the same description and target, so a
                // TCP->BOTH change updates one physical row instead of destroying the original TCP rule.
                var plan = new List<PlannedEdit>();
                // The loop walks a copy because matched rows are removed from semanticRows inside
                // it.
                foreach (var row in semanticRows.ToArray())
                {
                    var match = specs.Where(s => s.Description == row.Description &&
                                                 s.TargetIpv4 == row.TargetIpv4).ToArray();
                    // Pairing needs exactly one spec and exactly one row for a description and
                    // target. Ambiguous cases fall through to a delete followed by a create.
                    if (match.Length != 1 ||
                        semanticRows.Count(r => r.Description == row.Description &&
                                                r.TargetIpv4 == row.TargetIpv4) != 1)
                    {
                        continue;
                    }

                    plan.Add(new PlannedEdit("update", row, match[0]));
                    semanticRows.Remove(row);
                    specs.Remove(match[0]);
                }

                // Updates come first, then deletes from the highest slot down, then creates. This
                // order lets ports freed by deletions pass the unused-port check for later
                // creates.
                plan.AddRange(semanticRows.OrderByDescending(r => r.Slot).Select(r => new PlannedEdit("delete", r, null)));
                plan.AddRange(specs.Select(s => new PlannedEdit("create", null, s)));

                // The dry run acts only on in-memory table copies; nothing is sent to the router
                // until it proves the result.
                var simulated = current;
                foreach (var edit in plan)
                {
                    if (edit.Row is not null)
                    {
                        transport.RequireLocalTarget(edit.Row.TargetIpv4);
                    }

                    if (edit.Spec is not null)
                    {
                        transport.RequireLocalTarget(edit.Spec.TargetIpv4);
                        // An update passes its own slot, so the row it replaces does not count as
                        // a conflict with the new spec.
                        ArcadyanNh20aHttpTransport.RequireUnusedPorts(simulated, edit.Spec, edit.Row?.Slot);
                    }

                    // The digest comes from the current simulated state, just as the real run
                    // computes it from the table returned by the previous edit.
                    var digest = simulated.EvidenceDigest();
                    var change = edit.Kind switch
                    {
                        "create" => simulated.PlanCreate(edit.Spec!, digest),
                        "update" => simulated.PlanUpdate(edit.Row!, edit.Spec!, digest),
                        _ => simulated.PlanDelete(edit.Row!, digest)
                    };
                    simulated = simulated.Simulate(change);
                }

                // Both lists are sorted by RuleKey with ordinal comparison, so only content
                // matters here, not row order.
                if (!Project(simulated).OrderBy(RuleKey, StringComparer.Ordinal)
                        .SequenceEqual(desired.OrderBy(RuleKey, StringComparer.Ordinal)))
                {
                    throw new InvalidOperationException(
                        "The desired rules cannot be represented as complete native rows. No router rule was changed.");
                }

                // Each transport call returns the new table, and that table's digest feeds the
                // next edit.
                foreach (var edit in plan)
                {
                    var digest = current.EvidenceDigest();
                    current = edit.Kind switch
                    {
                        "create" => await transport.CreateAsync(
                            configuration, password, edit.Spec!, digest, cancellationToken).ConfigureAwait(false),
                        "update" => await transport.UpdateAsync(
                            configuration, password, edit.Row!, edit.Spec!, digest, cancellationToken)
                            .ConfigureAwait(false),
                        _ => await transport.DeleteAsync(
                            configuration, password, edit.Row!, digest, cancellationToken).ConfigureAwait(false)
                    };
                }

                // The value only satisfies the generic WithTransportAsync; callers ignore it.
                return true;
            }).ConfigureAwait(false);
        }
        finally
        {
            mutations.Release();
        }
    }

    /// <summary>
    /// Kind holds "create", "update" or "delete"; both switches treat any other value as a delete.
    /// </summary>
    private sealed record PlannedEdit(string Kind, ArcadyanPortMapRow? Row, ArcadyanPortMapRuleSpec? Spec);

    /// <summary>
    /// The key joins every rule field with '|' and is used only as a stable sort key.
    /// </summary>
    private static string RuleKey(ManagedPortRule rule) =>
        $"{rule.Application}|{rule.Protocol}|{rule.StartPort}|{rule.EndPort}|{rule.TargetIpv4}|{rule.Enabled}";

    /// <summary>
    /// The rules are flattened in physical row order, and a TCP+UDP row contributes two rules.
    /// </summary>
    private static IReadOnlyList<ManagedPortRule> Project(ArcadyanPortMapTable table) =>
        table.Rows.SelectMany(row => row.ToManagedRules()).ToArray();

    /// <summary>
    /// Reservations need a real transport, so an injected evidence source disables them.
    /// </summary>
    public bool SupportsReservations => evidenceSource is null;

    public Task<ManagedPortsDhcpInventory> ReadReservationsAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string? hostIpv4,
        CancellationToken cancellationToken) =>
        WithTransportAsync(
            configuration,
            transport => transport.ReadDhcpInventoryAsync(configuration, password, hostIpv4, cancellationToken));

    /// <summary>
    /// A reservation change opens its own transport and logs out afterwards, and it does not hold
    /// the rule-mutation lock.
    /// </summary>
    public Task AddReservationAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string? hostName,
        string hardwareAddress,
        string ipv4,
        CancellationToken cancellationToken) =>
        WithTransportAsync(
            configuration,
            transport => transport.AddDhcpReservationAsync(
                configuration,
                password,
                hostName,
                hardwareAddress,
                ipv4,
                cancellationToken));

    public Task RemoveReservationAsync(
        ManagedPortsConfiguration configuration,
        string password,
        ManagedPortsDhcpReservation reservation,
        CancellationToken cancellationToken) =>
        WithTransportAsync(
            configuration,
            transport => transport.RemoveDhcpReservationAsync(
                configuration,
                password,
                reservation,
                cancellationToken));
}
