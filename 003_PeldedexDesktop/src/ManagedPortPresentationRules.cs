/*
 * Presentation helpers for managed ports: one picks the rule that represents a profile, and the
 * other builds an order-independent signature of server profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Configuration;

namespace Peldedex.Desktop;

internal static class ManagedPortPresentationRules
{
    /// <summary>
    /// A non-Managed rule is preferred as evidence, and the first rule is used otherwise. The
    /// result is null when status is null or no rule matches the profile.
    /// </summary>
    internal static ManagedPortRuleStatus? SelectProfileEvidence(
        ManagedPortsStatus? status, Guid profileId)
    {
        var rules = status?.Rules.Where(rule => rule.Requirement.ProfileId == profileId).ToArray();
        return rules?.FirstOrDefault(rule => rule.State != ManagedPortRuleState.Managed) ??
               rules?.FirstOrDefault();
    }

    // Ordering is normalised so profile and port order do not change the signature.
    internal static string ServerSignature(IEnumerable<ServerProfile> profiles) =>
        string.Join(';', profiles.OrderBy(profile => profile.Id).Select(profile =>
            $"{profile.Id:N}|{profile.ManageWindowsFirewall}|" +
            string.Join(',', profile.Network.Ports
                .OrderBy(port => port.Key, StringComparer.Ordinal)
                .Select(port => $"{port.Key}={port.Value}"))));
}
