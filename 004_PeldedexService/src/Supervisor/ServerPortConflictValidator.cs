/*
 * Rejects a server profile whose inbound firewall ports collide with those of any other configured
 * profile on the same protocol and port number, and throws a message that names both servers. The
 * candidate and each compared profile first pass through ServerProfileValidator. Each inbound
 * requirement is then expanded into one endpoint per port in its resolved range, and the first
 * matching pair ends the check with an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Supervisor;

internal static class ServerPortConflictValidator
{
    public static void ValidateOrThrow(
        ServerProfile candidate,
        IEnumerable<ServerProfile> configuredProfiles)
    {
        if (candidate is null)
        {
            throw new ArgumentNullException(nameof(candidate));
        }

        if (configuredProfiles is null)
        {
            throw new ArgumentNullException(nameof(configuredProfiles));
        }

        ServerProfileValidator.ValidateAndThrow(candidate);
        var candidateEndpoints = Enumerate(candidate).ToArray();

        foreach (var other in configuredProfiles)
        {
            if (other is null)
            {
                throw new ArgumentNullException(nameof(other));
            }

            // A profile with the candidate's Id is the candidate's own stored entry, so it is
            // skipped rather than reported as conflicting with itself.
            if (other.Id == candidate.Id)
            {
                continue;
            }

            ServerProfileValidator.ValidateAndThrow(other);

            foreach (var candidateEndpoint in candidateEndpoints)
            {
                // Enumerate(other) is lazy and runs again for every candidate endpoint, so the
                // other profile's port ranges are resolved once per candidate endpoint. Only the
                // first endpoint with the same protocol and port is used in the message.
                var otherEndpoint = Enumerate(other).FirstOrDefault(endpoint =>
                    endpoint.Protocol == candidateEndpoint.Protocol
                    && endpoint.Port == candidateEndpoint.Port);
                if (otherEndpoint is null)
                {
                    continue;
                }

                // When both profiles run the same game, the per-server display names tell them
                // apart. Otherwise the package names identify which game owns each port.
                var sameGame = SameGameServers.AreSameGame(candidate, other);
                var candidateName = sameGame ? candidate.DisplayName : candidate.Package.DisplayName;
                var otherName = sameGame ? other.DisplayName : other.Package.DisplayName;
                throw new InvalidOperationException(
                    $"{candidateName} cannot be installed or started: its {candidateEndpoint.DisplayName} uses {Format(candidateEndpoint.Protocol)} port {candidateEndpoint.Port}, " +
                    $"which is also assigned to {otherName}'s {otherEndpoint.DisplayName}. " +
                    "Choose distinct server and query ports before continuing.");
            }
        }
    }

    /// <summary>
    /// Outbound requirements are skipped. An inbound range of 7777 to 7779 yields three endpoints
    /// that share the requirement's display name, and a range whose StartPort exceeds its EndPort
    /// yields none.
    /// </summary>
    private static IEnumerable<DeclaredEndpoint> Enumerate(ServerProfile profile)
    {
        foreach (var requirement in profile.Package.FirewallRequirements)
        {
            if (requirement.Direction != FirewallDirection.Inbound)
            {
                continue;
            }

            var range = requirement.ResolvePortRange(profile.Network);
            for (var port = range.StartPort; port <= range.EndPort; port++)
            {
                yield return new DeclaredEndpoint(requirement.Protocol, port, requirement.DisplayName);
            }
        }
    }

    /// <summary>
    /// A protocol without an explicit label falls back to its enum name in upper case.
    /// </summary>
    private static string Format(NetworkProtocol protocol) => protocol switch
    {
        NetworkProtocol.Tcp => "TCP",
        NetworkProtocol.Udp => "UDP",
        _ => protocol.ToString().ToUpperInvariant()
    };

    private sealed record DeclaredEndpoint(NetworkProtocol Protocol, int Port, string DisplayName);
}
