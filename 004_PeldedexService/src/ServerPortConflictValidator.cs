/*
 * Checks that a server profile's inbound firewall ports do not collide with those of any other
 * configured profile, and throws InvalidOperationException naming both packages when they do.
 * ValidateOrThrow validates the candidate and expands it once into protocol/port endpoints through
 * Enumerate. It then walks the other profiles, validating and expanding each one, and stops at the
 * first endpoint that shares both protocol and port. Format renders the protocol for the error
 * message, and DeclaredEndpoint carries each expanded port together with its requirement's display
 * name.
 */
using System.Linq;

namespace Peldedex.Service
{
    /// <summary>
    /// Rejects server profiles that would bind the same protocol/port pair
    /// as another configured profile.
    /// </summary>
    internal static class ServerPortConflictValidator
    {
        public static void ValidateOrThrow(
            Peldedex.Core.Configuration.ServerProfile candidate,
            System.Collections.Generic.IEnumerable<Peldedex.Core.Configuration.ServerProfile> configuredProfiles)
        {
            System.ArgumentNullException.ThrowIfNull(candidate);
            System.ArgumentNullException.ThrowIfNull(configuredProfiles);

            Peldedex.Core.Configuration.ServerProfileValidator.ValidateAndThrow(candidate);

            DeclaredEndpoint[] candidateEndpoints = Enumerate(candidate).ToArray();
            foreach (Peldedex.Core.Configuration.ServerProfile other in configuredProfiles)
            {
                System.ArgumentNullException.ThrowIfNull(other);
                // A profile with the candidate's Id is skipped, so a list that already holds the
                // candidate is never reported as clashing with itself.
                if (other.Id == candidate.Id)
                    continue;

                Peldedex.Core.Configuration.ServerProfileValidator.ValidateAndThrow(other);
                foreach (DeclaredEndpoint candidateEndpoint in candidateEndpoints)
                {
                    // A clash needs both fields to match, so TCP 8211 and UDP 8211 can coexist;
                    // the first matching endpoint is the one named in the error.
                    DeclaredEndpoint? conflict = Enumerate(other)
                        .FirstOrDefault(endpoint =>
                            endpoint.Protocol == candidateEndpoint.Protocol && endpoint.Port == candidateEndpoint.Port);
                    if (conflict is not null)
                    {
                        throw new System.InvalidOperationException(
                            $"{candidate.Package.DisplayName} cannot be installed or started: " +
                            $"its {candidateEndpoint.DisplayName} uses {Format(candidateEndpoint.Protocol)} port {candidateEndpoint.Port}, " +
                            $"which is also assigned to {other.Package.DisplayName}'s {conflict.DisplayName}. " +
                            "Choose distinct server and query ports before continuing.");
                    }
                }
            }
        }

        private static System.Collections.Generic.IEnumerable<DeclaredEndpoint> Enumerate(
            Peldedex.Core.Configuration.ServerProfile profile)
        {
            // Only inbound requirements are compared. Each resolved range becomes one endpoint per
            // port, with both ends included, so a range of 27015 to 27016 yields two endpoints.
            foreach (Peldedex.Core.Configuration.FirewallRequirement requirement in profile.Package.FirewallRequirements)
            {
                if (requirement.Direction is not Peldedex.Core.Configuration.FirewallDirection.Inbound)
                    continue;

                Peldedex.Core.Configuration.PortRange range = requirement.ResolvePortRange(profile.Network);
                for (int port = range.StartPort; port <= range.EndPort; port++)
                    yield return new DeclaredEndpoint(requirement.Protocol, port, requirement.DisplayName);
            }
        }

        /// <summary>
        /// TCP and UDP get fixed spellings; any other protocol value falls back to its enum name,
        /// upper-cased with the invariant culture.
        /// </summary>
        private static string Format(Peldedex.Core.Configuration.NetworkProtocol protocol)
            => protocol switch
            {
                Peldedex.Core.Configuration.NetworkProtocol.Tcp => "TCP",
                Peldedex.Core.Configuration.NetworkProtocol.Udp => "UDP",
                _ => protocol.ToString().ToUpperInvariant()
            };

        private sealed record DeclaredEndpoint(
            Peldedex.Core.Configuration.NetworkProtocol Protocol,
            int Port,
            string DisplayName);
    }
}
