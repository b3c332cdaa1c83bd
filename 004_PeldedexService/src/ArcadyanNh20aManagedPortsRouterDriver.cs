/*
 * Exposes an Arcadyan NH20A router as a managed-ports driver: detection passes fetched evidence to
 * the fingerprint check, reads flatten the native port-mapping table into per-protocol rules, and
 * writes reconcile the table toward a desired rule list. Each router session runs through
 * WithTransportAsync, which creates a transport, runs one action, then logs out and disposes it. A
 * reconcile validates input, takes a per-instance lock, reads the table, plans updates, deletes
 * and creates, replays that plan on an in-memory copy to confirm it yields exactly the desired
 * rules, and only then sends the edits.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

internal sealed class ArcadyanNh20aManagedPortsRouterDriver(
    IArcadyanNh20aEvidenceSource? evidenceSource = null,
    Func<ManagedPortsConfiguration, ArcadyanNh20aHttpTransport>? transportFactory = null)
    : IManagedPortsRouterDriver, IManagedPortsRouterOperations
{
    internal static readonly ManagedPortsRouterDriverDescriptor DescriptorValue = new(
        FamilyId: "arcadyan-nh20a",
        FamilyDisplayName: "Arcadyan NH20A Port Forwarding",
        PublicKeyEncoding: "Router sign-in form (SHA512 of MD5 hex), session cookie, per-request token and AES-CBC fields",
        SupportedModel: ArcadyanNh20aFingerprint.SupportedModel);

    /// <summary>
    /// Used only by DetectAsync; when set, detection reads evidence from it instead of opening a
    /// transport, so no logout follows.
    /// </summary>
    private readonly IArcadyanNh20aEvidenceSource? evidenceSourceOverride = evidenceSource;
    private readonly Func<ManagedPortsConfiguration, ArcadyanNh20aHttpTransport> createTransport = transportFactory ?? ((configuration) => new ArcadyanNh20aHttpTransport(configuration.RouterAddress));
    /// <summary>
    /// Lets one reconcile on this instance reach the router at a time; reads and other instances
    /// are not gated.
    /// </summary>
    private readonly SemaphoreSlim mutations = new(1, 1);
    public ManagedPortsRouterDriverDescriptor Descriptor => DescriptorValue;

    public async Task<ManagedPortsRouterDetection> DetectAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        ArcadyanNh20aEvidence evidence;
        try
        {
            if (evidenceSourceOverride is not null)
                evidence = await evidenceSourceOverride.ReadAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            else
                evidence = await WithTransportAsync(configuration, transport => transport.ReadAsync(configuration, password, cancellationToken)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown; any other failure to fetch the pages becomes a
            // not-detected result instead of an exception.
            throw;
        }
        catch (Exception)
        {
            return new ManagedPortsRouterDetection(Descriptor, false, "The configured origin did not return the Arcadyan NH20A pages.");
        }

        // Evaluate runs with its default model list, so only NH20A is detected; Unsupported and
        // AuthenticationRequired outcomes report false with their detail.
        var result = ArcadyanNh20aFingerprint.Evaluate(evidence);
        return new ManagedPortsRouterDetection(Descriptor, result.Outcome == RouterFingerprintOutcome.Match, result.Detail);
    }

    private async Task<T> WithTransportAsync<T>(ManagedPortsConfiguration configuration, Func<ArcadyanNh20aHttpTransport, Task<T>> action)
    {
        using var transport = createTransport(configuration);
        try { return await action(transport).ConfigureAwait(false); }
        finally
        {
            // Logout gets its own 12-second token rather than the caller's, so it is still
            // attempted after cancellation; its errors are swallowed so they cannot replace the
            // action's result or exception, and disposal follows this block.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            try { await transport.LogoutAsync(cleanup.Token).ConfigureAwait(false); } catch { }
        }
    }

    public Task<ManagedPortsRouterInventory> ReadInventoryAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
        => WithTransportAsync(configuration, async transport =>
        {
            var table = await transport.ReadTableAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            return new ManagedPortsRouterInventory(Project(table), []);
        });

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
        => (await ReadInventoryAsync(configuration, password, cancellationToken).ConfigureAwait(false)).Rules;

    public Task<IReadOnlyList<ManagedPortRule>> ReadRulesForDeletionAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
        => ReadRulesAsync(configuration, password, cancellationToken);

    public Task DeleteEmptyRowAsync(ManagedPortsConfiguration configuration, string password,
        ManagedPortEmptyRow row, CancellationToken cancellationToken)
        => throw new NotSupportedException("NH20A has fixed spare array capacity, not removable empty forwarding rules. No router rule was changed.");

    /// <summary>
    /// A null snapshot skips the check that the router still holds what was reviewed.
    /// </summary>
    public Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password,
        IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
        => ReconcileAsync(configuration, password, null, rules, cancellationToken);

    public Task ApplyRulesPreservingSnapshotAsync(ManagedPortsConfiguration configuration, string password,
        IReadOnlyList<ManagedPortRule> expected, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
        => ReconcileAsync(configuration, password, expected, rules, cancellationToken);

    private async Task ReconcileAsync(ManagedPortsConfiguration configuration, string password,
        IReadOnlyList<ManagedPortRule>? expected, IReadOnlyList<ManagedPortRule> desired, CancellationToken cancellationToken)
    {
        // Null, count and per-rule checks run before the lock and before any router contact; 64
        // rules is the largest list accepted.
        ArgumentNullException.ThrowIfNull(desired);
        if (desired.Count > 64)
            throw new InvalidDataException("The requested router inventory exceeds the native capacity.");
        foreach (var rule in desired)
            ManagedPortRuleValidator.Validate(rule);
        await mutations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await WithTransportAsync(configuration, async transport =>
            {
                var table = await transport.ReadTableAsync(configuration, password, cancellationToken).ConfigureAwait(false);
                // Order-sensitive: expected must list the current rules in the same row order that
                // Project produces.
                if (expected is not null && !Project(table).SequenceEqual(expected))
                    throw new InvalidOperationException("The complete router inventory changed since review. No router rule was changed.");
                var remainingDesired = desired.ToList();
                var removableRows = new List<ArcadyanPortMapRow>();
                // A row is kept when every rule it projects to is still desired, rejected when
                // only some are, and otherwise removable only if its description starts with '*'
                // and it is requirement-comparable. Kept rules leave remainingDesired one
                // occurrence each, so they are not created again; a row projecting to no rules
                // counts as kept.
                foreach (var existing in table.Rows)
                {
                    var existingRules = existing.ToManagedRules();
                    var retained = existingRules.Count(remainingDesired.Contains);
                    if (retained == existingRules.Count)
                    {
                        foreach (var rule in existingRules) remainingDesired.Remove(rule);
                        continue;
                    }
                    if (retained != 0)
                        throw new InvalidOperationException("A TCP+UDP physical row cannot be partly removed or split. No router rule was changed.");
                    if (!existing.Description.StartsWith('*') || !existing.IsRequirementComparable)
                        throw new InvalidOperationException("An unrelated or unmarked physical row would change. No router rule was changed.");
                    removableRows.Add(existing);
                }
                var createSpecs = new List<ArcadyanPortMapRuleSpec>();
                // Rules differing only in protocol merge into one spec with equal external and
                // internal ports: *Game TCP and *Game UDP on 27015–27015 to the same target and
                // enabled state become one Both spec, while a repeated protocol or an unmarked
                // application aborts.
                foreach (var group in remainingDesired.GroupBy(rule => new { rule.Application, rule.StartPort, rule.EndPort, rule.TargetIpv4, rule.Enabled }))
                {
                    var protocols = group.Select(rule => rule.Protocol).Distinct().ToArray();
                    if (!group.Key.Application.StartsWith('*') || group.Count() != protocols.Length || protocols.Length > 2)
                        throw new InvalidOperationException("Only distinct, explicitly marked Peldedex requirements may be added. No router rule was changed.");
                    createSpecs.Add(new ArcadyanPortMapRuleSpec(
                        protocols.Length == 2 ? ArcadyanPortMapProtocol.Both : protocols[0] == Core.Configuration.NetworkProtocol.Tcp ? ArcadyanPortMapProtocol.Tcp : ArcadyanPortMapProtocol.Udp,
                        group.Key.TargetIpv4, group.Key.StartPort, group.Key.EndPort, group.Key.StartPort, group.Key.EndPort,
                        group.Key.Enabled, group.Key.Application));
                }
                var edits = new List<PlannedEdit>();
                // Iterates over a copy because matched rows leave the list. A row becomes an
                // in-place update only when exactly one spec and exactly one removable row share
                // its description and target.
                foreach (var row in removableRows.ToArray())
                {
                    var updates = createSpecs.Where(spec => spec.Description == row.Description &&
                        spec.TargetIpv4 == row.TargetIpv4).ToArray();
                    if (updates.Length != 1 || removableRows.Count(r => r.Description == row.Description &&
                        r.TargetIpv4 == row.TargetIpv4) != 1) continue;
                    edits.Add(new PlannedEdit("update", row, updates[0]));
                    removableRows.Remove(row);
                    createSpecs.Remove(updates[0]);
                }
                // Plan order is updates, then deletes from the highest slot down, then creates, so
                // the dry run checks each create's ports after deletions have freed theirs.
                edits.AddRange(removableRows.OrderByDescending(r => r.Slot).Select(r => new PlannedEdit("delete", r, null)));
                edits.AddRange(createSpecs.Select(spec => new PlannedEdit("create", null, spec)));

                // Dry run on the in-memory table: each edit's target and ports are checked and the
                // edit is applied with Simulate, so an exception here stops the reconcile before
                // anything is sent.
                var simulated = table;
                foreach (var edit in edits)
                {
                    if (edit.Row is not null) transport.RequireLocalTarget(edit.Row.TargetIpv4);
                    if (edit.Spec is not null)
                    {
                        transport.RequireLocalTarget(edit.Spec.TargetIpv4);
                        // Passes the slot of the row being replaced, null for a create.
                        ArcadyanNh20aHttpTransport.RequireUnusedPorts(simulated, edit.Spec, edit.Row?.Slot);
                    }
                    var digest = simulated.EvidenceDigest();
                    var change = edit.Kind switch
                    {
                        "create" => simulated.PlanCreate(edit.Spec!, digest),
                        "update" => simulated.PlanUpdate(edit.Row!, edit.Spec!, digest),
                        _ => simulated.PlanDelete(edit.Row!, digest)
                    };
                    simulated = simulated.Simulate(change);
                }
                // Both sides are sorted by RuleKey so order is ignored; a plan leaving extra,
                // missing or altered rules aborts here.
                if (!Project(simulated).OrderBy(RuleKey, StringComparer.Ordinal)
                    .SequenceEqual(desired.OrderBy(RuleKey, StringComparer.Ordinal)))
                    throw new InvalidOperationException("The desired rules cannot be represented as complete native rows. No router rule was changed.");

                // Edits go out in plan order; each call gets the digest of the table returned by
                // the previous call, starting from the table read above.
                foreach (var edit in edits)
                {
                    var evidenceDigest = table.EvidenceDigest();
                    table = edit.Kind switch
                    {
                        "create" => await transport.CreateAsync(configuration, password, edit.Spec!, evidenceDigest, cancellationToken).ConfigureAwait(false),
                        "update" => await transport.UpdateAsync(configuration, password, edit.Row!, edit.Spec!, evidenceDigest, cancellationToken).ConfigureAwait(false),
                        _ => await transport.DeleteAsync(configuration, password, edit.Row!, evidenceDigest, cancellationToken).ConfigureAwait(false)
                    };
                }
                // The value only satisfies WithTransportAsync's result type.
                return true;
            }).ConfigureAwait(false);
        }
        finally { mutations.Release(); }
    }

    private sealed record PlannedEdit(string Kind, ArcadyanPortMapRow? Row, ArcadyanPortMapRuleSpec? Spec);

    /// <summary>
    /// Joins every rule field with '|'; used only as the sort key for the order-free comparison.
    /// </summary>
    private static string RuleKey(ManagedPortRule rule)
        => $"{rule.Application}|{rule.Protocol}|{rule.StartPort}|{rule.EndPort}|{rule.TargetIpv4}|{rule.Enabled}";

    /// <summary>
    /// Flattens rows in table order, each row contributing the rules from ToManagedRules.
    /// </summary>
    private static IReadOnlyList<ManagedPortRule> Project(ArcadyanPortMapTable table)
        => table.Rows.SelectMany(row => row.ToManagedRules()).ToArray();
}
