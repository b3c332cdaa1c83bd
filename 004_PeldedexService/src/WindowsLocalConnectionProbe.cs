/*
 * Answers whether Windows Firewall holds an inbound allow rule matching a plan, whether a rule of
 * a given name exists, and which UDP ports have listeners. The direct methods create the firewall
 * policy COM object for each call, look a rule up by name, and release every COM object they
 * obtained in a finally block. ForPresentation returns a view that answers from a shared snapshot
 * of all rule names plus the state of prefixed rules. That snapshot is reused for two seconds or
 * until invalidated. The view falls back to the direct lookups whenever the snapshot cannot settle
 * the answer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Peldedex.Service;

internal sealed class WindowsLocalConnectionProbe : ILocalConnectionProbe
{
    /// <summary>
    /// Only rules whose names start with this text (ignoring case) have their full state captured
    /// in the snapshot; other rules contribute just their names.
    /// </summary>
    private const string PeldedexRulePrefix = "Peldedex:";

    /// <summary>
    /// These match Windows Firewall API values for allow and inbound, and IANA protocol numbers for
    /// TCP and UDP.
    /// </summary>
    private const int NetFwActionAllow = 1;
    private const int NetFwDirectionIn = 1;
    private const int NetFwIpProtocolTcp = 6;
    private const int NetFwIpProtocolUdp = 17;

    /// <summary>
    /// Creates COM objects from a ProgID; the internal constructor lets a caller substitute this
    /// factory and the clock.
    /// </summary>
    private readonly Func<string, object> _createComObject;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Guards the snapshot fields only briefly, so invalidation never waits for a slow COM
    /// enumeration.
    /// </summary>
    private readonly object _snapshotSync = new();
    /// <summary>
    /// Serializes snapshot loads so concurrent presentation callers trigger one enumeration and
    /// then reuse its result.
    /// </summary>
    private readonly object _loadSync = new();
    /// <summary>
    /// Bumped by invalidation; a load that began under an older generation is returned to its
    /// caller but not cached.
    /// </summary>
    private long _snapshotGeneration;
    private FirewallRuleSnapshot? _snapshot;
    private long _snapshotTimestamp;

    public WindowsLocalConnectionProbe()
        : this(CreateComObject)
    {
    }

    internal WindowsLocalConnectionProbe(Func<string, object> createComObject, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(createComObject);
        _createComObject = createComObject;
        _clock = clock ?? TimeProvider.System;
    }

    public IReadOnlySet<int> GetActiveUdpPorts()
    {
        // Keeps only port numbers, so listeners on several addresses with the same port collapse
        // into one set entry.
        return IPGlobalProperties.GetIPGlobalProperties()
            .GetActiveUdpListeners()
            .Select(endpoint => endpoint.Port)
            .ToHashSet();
    }

    /// <summary>
    /// Each view is new but shares this instance's snapshot cache.
    /// </summary>
    public ILocalConnectionProbe ForPresentation() => new PresentationView(this);

    public void InvalidatePresentationSnapshot()
    {
        lock (_snapshotSync)
        {
            _snapshotGeneration++;
            _snapshot = null;
        }
    }

    public bool HasExactInboundAllowRule(FirewallRulePlan plan)
    {
        object? policy = null;
        object? rules = null;
        object? rule = null;

        try
        {
            policy = _createComObject("HNetCfg.FwPolicy2");
            dynamic policyAccess = policy;
            // Bitmask of the currently active network profiles, read once and passed to Matches.
            var activeProfiles = (int)policyAccess.CurrentProfileTypes;
            rules = policyAccess.Rules;

            try
            {
                dynamic rulesAccess = rules;
                // Item throws when the name is absent; only the missing-rule error maps to false,
                // and other failures propagate.
                rule = rulesAccess.Item(plan.Name);
            }
            catch (Exception exception) when (IsMissingFirewallRule(exception))
            {
                return false;
            }

            return Matches(ReadRuleState(rule), plan, activeProfiles);
        }
        finally
        {
            // Released in reverse order of acquisition; nulls from an early failure are skipped.
            ReleaseComObject(rule);
            ReleaseComObject(rules);
            ReleaseComObject(policy);
        }
    }

    internal static bool Matches(FirewallRuleState rule, FirewallRulePlan plan, int activeProfiles)
    {
        // Any protocol text other than UDP selects TCP, so "udp" gives 17 while "TCP" or an
        // unknown value gives 6.
        var expectedProtocol = plan.Protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase)
            ? NetFwIpProtocolUdp
            : NetFwIpProtocolTcp;

        // Profiles must equal the plan's exactly and also include every active profile; the
        // application paths are compared as full paths ignoring case, with relative paths resolved
        // against the current directory.
        return rule.Enabled
            && rule.Direction == NetFwDirectionIn
            && rule.Action == NetFwActionAllow
            && rule.Protocol == expectedProtocol
            && rule.Profiles == (int)plan.EffectiveNetworkProfiles
            && CoversActiveProfiles(rule.Profiles, activeProfiles)
            && string.Equals(rule.LocalPorts, plan.LocalPorts, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(rule.ApplicationName)
            && string.Equals(
                Path.GetFullPath(rule.ApplicationName!),
                Path.GetFullPath(plan.ExecutablePath),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A property of an unexpected type makes these dynamic casts throw; ReadSnapshot catches that,
    /// but the direct lookup lets it propagate.
    /// </summary>
    private static FirewallRuleState ReadRuleState(dynamic rule)
    {
        return new FirewallRuleState(
            (bool)rule.Enabled,
            (int)rule.Direction,
            (int)rule.Action,
            (int)rule.Protocol,
            (int)rule.Profiles,
            (string)rule.LocalPorts,
            (string)rule.ApplicationName);
    }

    /// <summary>
    /// An incomplete snapshot, or a name present without usable state, falls back to a live query.
    /// That includes unprefixed, duplicated or unreadable rules. A name absent from a complete
    /// snapshot is reported missing without COM calls.
    /// </summary>
    private bool HasExactInboundAllowRuleFromSnapshot(FirewallRulePlan plan)
    {
        var snapshot = GetPresentationSnapshot();
        if (!snapshot.Complete)
        {
            return HasExactInboundAllowRule(plan);
        }

        if (!snapshot.Names.Contains(plan.Name))
        {
            return false;
        }

        if (!snapshot.PeldedexRules.TryGetValue(plan.Name, out var rule) || rule is null)
        {
            return HasExactInboundAllowRule(plan);
        }

        return Matches(rule, plan, snapshot.ActiveProfiles);
    }

    private bool HasInboundRuleNamedFromSnapshot(string name)
    {
        var snapshot = GetPresentationSnapshot();
        // An incomplete snapshot cannot prove absence, so the live lookup decides.
        return snapshot.Complete ? snapshot.Names.Contains(name) : HasInboundRuleNamed(name);
    }

    /// <summary>
    /// The load runs outside _snapshotSync and is stored only if no invalidation happened
    /// meanwhile; callers waiting on _loadSync then see the fresh cache.
    /// </summary>
    private FirewallRuleSnapshot GetPresentationSnapshot()
    {
        lock (_loadSync)
        {
            long generation;
            lock (_snapshotSync)
            {
                if (_snapshot is not null && _clock.GetElapsedTime(_snapshotTimestamp) < PresentationSnapshotLifetime)
                {
                    return _snapshot;
                }

                generation = _snapshotGeneration;
            }

            var loaded = ReadSnapshot();
            lock (_snapshotSync)
            {
                if (generation == _snapshotGeneration)
                {
                    _snapshot = loaded;
                    // Stamped after loading, so the two-second lifetime counts from when
                    // enumeration finished.
                    _snapshotTimestamp = _clock.GetTimestamp();
                }
            }

            return loaded;
        }
    }

    private FirewallRuleSnapshot ReadSnapshot()
    {
        object? policy = null;
        object? rules = null;
        try
        {
            policy = _createComObject("HNetCfg.FwPolicy2");
            dynamic policyAccess = policy;
            var activeProfiles = (int)policyAccess.CurrentProfileTypes;
            rules = policyAccess.Rules;
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var peldedexRules = new Dictionary<string, FirewallRuleState?>(StringComparer.OrdinalIgnoreCase);
            var complete = true;
            // Each enumerated rule object is released in its finally, whether it was read, skipped
            // or failed.
            foreach (object rule in (System.Collections.IEnumerable)rules!)
            {
                try
                {
                    dynamic ruleAccess = rule;
                    var name = (string)ruleAccess.Name;
                    if (string.IsNullOrEmpty(name))
                        continue;
                    // A repeated prefixed name is set to null, so lookups fall back to the live
                    // query rather than trusting either copy.
                    if (!names.Add(name))
                    {
                        if (peldedexRules.ContainsKey(name)) peldedexRules[name] = null;
                        continue;
                    }
                    if (name.StartsWith(PeldedexRulePrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // An unreadable prefixed rule is stored as null but leaves the snapshot
                        // complete.
                        try { peldedexRules[name] = ReadRuleState(ruleAccess); }
                        catch (Exception exception) when (IsUnreadableRule(exception)) { peldedexRules[name] = null; }
                    }
                }
                catch (Exception exception) when (IsUnreadableRule(exception))
                {
                    // An unreadable name means absence can no longer be proven, so the whole
                    // snapshot is marked incomplete; enumeration continues.
                    complete = false;
                }
                finally
                {
                    ReleaseComObject(rule);
                }
            }
            return new FirewallRuleSnapshot(complete, activeProfiles, names, peldedexRules);
        }
        finally
        {
            ReleaseComObject(rules);
            ReleaseComObject(policy);
        }
    }

    /// <summary>
    /// Other exception types abort the snapshot load and reach the caller.
    /// </summary>
    private static bool IsUnreadableRule(Exception exception) =>
        exception is COMException or InvalidCastException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException;

    public bool HasInboundRuleNamed(string name)
    {
        object? policy = null;
        object? rules = null;
        object? rule = null;

        try
        {
            policy = _createComObject("HNetCfg.FwPolicy2");
            dynamic policyAccess = policy;
            rules = policyAccess.Rules;

            try
            {
                dynamic rulesAccess = rules;
                rule = rulesAccess.Item(name);
                // Any non-null object returned for the name counts as a match, regardless of its
                // direction or state.
                return rule is not null;
            }
            catch (Exception exception) when (IsMissingFirewallRule(exception))
            {
                return false;
            }
        }
        finally
        {
            ReleaseComObject(rule);
            ReleaseComObject(rules);
            ReleaseComObject(policy);
        }
    }

    /// <summary>
    /// With no active profile nothing is covered; ruleProfiles 3 with active 2 gives (3&amp;2)==2,
    /// true, but active 4 gives false.
    /// </summary>
    internal static bool CoversActiveProfiles(int ruleProfiles, int activeProfiles) =>
        activeProfiles != 0 && (ruleProfiles & activeProfiles) == activeProfiles;

    /// <summary>
    /// Only this one HRESULT counts as missing; the same exception types carrying other codes
    /// propagate.
    /// </summary>
    internal static bool IsMissingFirewallRule(Exception exception) =>
        (exception is COMException or FileNotFoundException)
        && exception.HResult == unchecked((int)0x80070002);

    internal static object CreateComObject(string programmaticIdentifier)
    {
        // throwOnError makes an unregistered ProgID throw here; the null check is a further guard.
        var type = Type.GetTypeFromProgID(programmaticIdentifier, throwOnError: true)
            ?? throw new InvalidOperationException($"Windows COM class '{programmaticIdentifier}' is unavailable.");
        return Activator.CreateInstance(type)
            ?? throw new InvalidOperationException($"Windows COM class '{programmaticIdentifier}' could not be created.");
    }

    internal static void ReleaseComObject(object? value)
    {
        // Non-COM values and nulls are ignored. FinalReleaseComObject drops every runtime-wrapper
        // reference, so the object must not be used afterwards.
        if (value is not null && Marshal.IsComObject(value))
        {
            Marshal.FinalReleaseComObject(value);
        }
    }

    internal static readonly TimeSpan PresentationSnapshotLifetime = TimeSpan.FromSeconds(2);

    internal sealed record FirewallRuleState(
        bool Enabled,
        int Direction,
        int Action,
        int Protocol,
        int Profiles,
        string LocalPorts,
        string? ApplicationName);

    /// <summary>
    /// A null value in PeldedexRules means the name exists but its state cannot be relied on.
    /// </summary>
    private sealed record FirewallRuleSnapshot(
        bool Complete,
        int ActiveProfiles,
        IReadOnlySet<string> Names,
        IReadOnlyDictionary<string, FirewallRuleState?> PeldedexRules);

    /// <summary>
    /// Presence and rule checks go through the owner's snapshot; ForPresentation returns itself,
    /// and invalidation clears the owner's shared cache.
    /// </summary>
    private sealed class PresentationView : ILocalConnectionProbe
    {
        private WindowsLocalConnectionProbe _owner;

        public PresentationView(WindowsLocalConnectionProbe owner) => _owner = owner;

        public IReadOnlySet<int> GetActiveUdpPorts() => _owner.GetActiveUdpPorts();

        public bool HasExactInboundAllowRule(FirewallRulePlan plan) =>
            _owner.HasExactInboundAllowRuleFromSnapshot(plan);

        public bool HasInboundRuleNamed(string name) =>
            _owner.HasInboundRuleNamedFromSnapshot(name);

        public ILocalConnectionProbe ForPresentation() => this;

        public void InvalidatePresentationSnapshot() => _owner.InvalidatePresentationSnapshot();
    }
}
