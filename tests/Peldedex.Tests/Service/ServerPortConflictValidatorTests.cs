/*
 * Checks the port conflict validator, which refuses a candidate profile whose inbound ports
 * overlap another profile in the list. Each profile comes from a helper with one UDP game rule on
 * the configured port with EndOffset 1. The tests vary only the package, the names, the port and
 * the rule direction. A clash throws InvalidOperationException, and its message names the
 * candidate, the protocol, the port and the other server.
 */
using Peldedex.Core.Configuration;
using Peldedex.Service.Supervisor;

namespace Peldedex.Tests.Service;

public sealed class ServerPortConflictValidatorTests
{
    /// <summary>
    /// Fills every field a profile needs, so only the port and the rule direction affect the
    /// outcome.
    /// </summary>
    private static ServerProfile Profile(string packageId, string packageName, string displayName, int gamePort, FirewallDirection direction = FirewallDirection.Inbound) => new()
    {
        SchemaVersion = 1,
        DisplayName = displayName,
        Package = new GamePackageMetadata
        {
            PackageId = packageId,
            DisplayName = packageName,
            PackageVersion = "1.0",
            Update = new PackageUpdateMetadata
            {
                Provider = "Peldedex",
                ManifestUri = $"peldedex-local://packages/{packageId}/manifest-v1",
                SignatureAlgorithm = "ECDSA-P256-SHA256",
                PublisherKeyId = "remote-package-updates-disabled",
            },
            Distribution = new DistributionMetadata { InstallDirectoryRelativePath = "Games/" + packageId },
            FirewallRequirements =
            [
                new FirewallRequirement
                {
                    // EndOffset 1 makes the rule cover the game port and the next one, so port
                    // 2456 covers 2456 and 2457.
                    Id = "game", DisplayName = "game port", Protocol = NetworkProtocol.Udp, Direction = direction,
                    PortName = "game", EndOffset = 1, ExecutableRelativePath = "Games/" + packageId + "/server.exe",
                },
            ],
        },
        Launch = new ProcessLaunchConfiguration { ExecutableRelativePath = "Games/" + packageId + "/server.exe", WorkingDirectoryRelativePath = "Games/" + packageId },
        Network = new ServerNetworkConfiguration { Ports = new Dictionary<string, int> { ["game"] = gamePort } },
    };

    [Fact]
    public void A_shared_inbound_port_is_refused_naming_both_servers_of_the_same_game()
    {
        var first = Profile("valheim", "Valheim", "Valheim", 2456);
        var second = Profile("valheim", "Valheim", "Valheim · Two", 2457);

        // The first profile's range, 2456 to 2457, contains the second profile's 2457, so the
        // second one is refused.
        var refused = Assert.Throws<InvalidOperationException>(() => ServerPortConflictValidator.ValidateOrThrow(second, [first, second]));
        Assert.Contains("Valheim · Two cannot be installed or started: its game port uses UDP port 2457", refused.Message);
        Assert.Contains("also assigned to Valheim's game port", refused.Message);
    }

    [Fact]
    public void Distinct_ranges_outbound_rules_and_the_candidate_itself_pass()
    {
        var valheim = Profile("valheim", "Valheim", "Valheim", 2456);
        // The candidate appears in its own list and is not counted as a clash with itself. The
        // range 2458 to 2459 does not touch 2456 to 2457.
        ServerPortConflictValidator.ValidateOrThrow(valheim, [valheim, Profile("icarus", "Icarus", "Icarus", 2458)]);
        // An outbound rule on the very same port does not count as a conflict.
        ServerPortConflictValidator.ValidateOrThrow(valheim, [Profile("icarus", "Icarus", "Icarus", 2456, FirewallDirection.Outbound)]);
    }
}
