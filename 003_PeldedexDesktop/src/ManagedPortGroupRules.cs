/*
 * Turns per-port rule statuses into per-game summaries for display. Games groups the rules by
 * profile id and passes each group to Game. Game picks a display name, takes the overall text and
 * tone from Status, joins the distinct details into one string, and builds one line per rule
 * through Line. Line combines Target, PointsAt and StateLabel for a single port. The class has no
 * fields, so each result depends only on the rules passed in.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Desktop;

internal static class ManagedPortGroupRules
{
    /// <summary>
    /// GroupBy keeps profiles in the order they first appear, and each group keeps its rules in
    /// input order.
    /// </summary>
    internal static IReadOnlyList<ManagedPortGame> Games(IEnumerable<ManagedPortRuleStatus> rules) =>
        rules.GroupBy(rule => rule.Requirement.ProfileId).Select(group => Game(group.Key, group.ToList()))
        .ToList();

    internal static ManagedPortGame Game(
        Guid profileId,
        IReadOnlyList<ManagedPortRuleStatus> rules)
    {
        // The name is the first non-blank server name among the rules. If every name is blank or
        // the list is empty, it falls back to "Game server".
        string name = rules.Select(rule => rule.Requirement.ServerName).FirstOrDefault(
            name => !string.IsNullOrWhiteSpace(name)) ?? "Game server";
        var (statusText, tone) = Status(rules);
        // Missing rules are left out because the single Apply sentence below covers them, and
        // stock "Managed by Peldedex." text is dropped; identical details from several ports
        // appear only once.
        List<string> details = rules
            .Where(rule => rule.State != ManagedPortRuleState.Missing &&
                !IsPlainManaged(rule)).Select(rule => rule.Detail?.Trim() ?? string.Empty).Where(
            detail => detail.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // The wording depends on the count: one missing rule gives the singular sentence, and two
        // or more give "forwards".
        int missingCount = rules.Count(rule => rule.State == ManagedPortRuleState.Missing);
        if (missingCount > 0)
            details.Add(missingCount == 1
                ? "Apply adds the missing forward."
                : "Apply adds the missing forwards.");
        // The flag is true when any rule is managed elsewhere. The lines keep the input rule
        // order.
        return new ManagedPortGame(
            profileId,
            name,
            statusText,
            tone,
            string.Join(" ", details),
            rules.Any(rule => rule.State == ManagedPortRuleState.ManagedElsewhere),
            rules.Select(Line).ToList());
    }

    /// <summary>
    /// The checks run in priority order: missing, then duplicate, then managed elsewhere, then all
    /// managed. For example, three rules with two missing give "2 forwards missing", while a lone
    /// missing rule gives "Forward missing". An empty list passes All, so it reports "All managed"
    /// with a Good tone.
    /// </summary>
    internal static (string Text, ExternalPortTone Tone) Status(
        IReadOnlyList<ManagedPortRuleStatus> rules)
    {
        int missingCount = rules.Count(rule => rule.State == ManagedPortRuleState.Missing);
        if (missingCount > 0)
            return (
                rules.Count == 1
                    ? "Forward missing"
                    : missingCount == 1 ? "1 forward missing" : $"{missingCount} forwards missing",
                ExternalPortTone.Bad);
        if (rules.Any(rule => rule.State == ManagedPortRuleState.DuplicateConflict))
            return ("Duplicate rule", ExternalPortTone.Warning);
        if (rules.Any(rule => rule.State == ManagedPortRuleState.ManagedElsewhere))
            return ("Another Peldedex host", ExternalPortTone.Warning);
        if (rules.All(rule => rule.State == ManagedPortRuleState.Managed))
            return (rules.Count == 1 ? "Managed" : "All managed", ExternalPortTone.Good);
        return ("Needs attention", ExternalPortTone.Warning);
    }

    /// <summary>
    /// Only Managed gets Good and only Missing gets Bad. Every other state falls to Warning.
    /// </summary>
    internal static ManagedPortLine Line(ManagedPortRuleStatus rule)
    {
        string port = Target(rule.Requirement);
        string detail = PointsAt(rule);
        string state = StateLabel(rule.State);
        ExternalPortTone tone = rule.State switch
        {
            ManagedPortRuleState.Managed => ExternalPortTone.Good,
            ManagedPortRuleState.Missing => ExternalPortTone.Bad,
            _ => ExternalPortTone.Warning
        };
        return new ManagedPortLine(port, detail, state, tone);
    }

    /// <summary>
    /// Invariant formatting keeps port numbers free of culture-specific digits. A range appears
    /// only when the end port differs from the start, for example "UDP 27015-27020".
    /// </summary>
    internal static string Target(ManagedPortRequirement requirement)
    {
        string port = requirement.Protocol.ToString().ToUpperInvariant();
        string start = requirement.StartPort.ToString(CultureInfo.InvariantCulture);
        return requirement.EndPort == requirement.StartPort
            ? port + " " + start
            : $"{port} {start}-{requirement.EndPort.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// An enabled rule with a target shows an arrow and the IPv4 address. An enabled rule with no
    /// target shows an empty string.
    /// </summary>
    internal static string PointsAt(ManagedPortRuleStatus rule)
    {
        if (rule.ExistingRule is { } existing)
            return existing.Enabled
                ? !string.IsNullOrWhiteSpace(existing.TargetIpv4) ? "→ " + existing.TargetIpv4 : string.Empty
                : "rule turned off";
        return "no router rule";
    }

    internal static string StateLabel(ManagedPortRuleState state) => state switch
    {
        ManagedPortRuleState.Managed => "Managed by Peldedex",
        ManagedPortRuleState.ManagedElsewhere => "Managed elsewhere",
        ManagedPortRuleState.Missing => "Forward missing",
        ManagedPortRuleState.DuplicateConflict => "Duplicate rule",
        _ => "Needs attention"
    };

    /// <summary>
    /// This matches only a Managed rule whose trimmed detail is exactly this text, compared
    /// ordinally.
    /// </summary>
    private static bool IsPlainManaged(ManagedPortRuleStatus rule) =>
        rule.State == ManagedPortRuleState.Managed &&
        string.Equals(rule.Detail?.Trim(), "Managed by Peldedex.", StringComparison.Ordinal);
}
