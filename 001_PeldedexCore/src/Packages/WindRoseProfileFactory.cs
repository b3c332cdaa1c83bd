/*
 * Builds a ServerProfile for a Windrose dedicated server installed through SteamCMD. Unlike
 * Valheim, it passes no launch arguments and records all choices in GameSettings. Direct
 * connection is optional. When it is on, the profile gets a named port, TCP and UDP firewall rules
 * on that port, and Windows firewall management. When it is off, the port map and firewall rule
 * list are empty. The assembled profile is checked by ServerProfileValidator before it is
 * returned.
 */
using System.Globalization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

public static class WindRoseProfileFactory
{
    public const uint SteamAppId = 4_129_620;
    public const string PackageId = "windrose";
    public const string PackageVersion = "1.0.0";
    public const string DirectConnectionPortName = "direct-connection";
    public const string InstallDirectoryRelativePath =
        "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server";
    public const string ExecutableRelativePath =
        "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/WindroseServer.exe";
    public const string ServerDescriptionRelativePath =
        "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json";
    public const string GameLogRelativePath =
        "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved/Logs/R5.log";
    public const string SaveDirectoryRelativePath =
        "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved";

    public static ServerProfile Create(
        string displayName = "WindRose",
        Guid? profileId = null,
        bool useDirectConnection = false,
        int directConnectionPort = 7777,
        string? serverName = null,
        string? password = null,
        int maximumPlayers = 10,
        bool allowPublicFirewallProfile = false)
    {
        // Null inputs are replaced with generated values before the checks below, so generated
        // values must satisfy them too.
        serverName ??= DefaultGameName.Create();
        password ??= TemporaryGamePassword.Create();
        // The port is range-checked even when direct connection is off, because it is still stored
        // in GameSettings.
        if (directConnectionPort is < 1 or > 65_535)
        {
            throw new ArgumentOutOfRangeException(nameof(directConnectionPort));
        }

        // The server name must be non-blank, at most 128 characters and free of control
        // characters. The password has a 128-character maximum and no minimum, so an empty
        // password passes. Player count must be between 1 and 100. All of these failures share one
        // message and carry no parameter name.
        if (string.IsNullOrWhiteSpace(serverName) ||
            serverName.Length > 128 ||
            serverName.Any(char.IsControl) ||
            password.Length > 128 ||
            password.Any(char.IsControl) ||
            maximumPlayers is < 1 or > 100)
        {
            throw new ArgumentException("WindRose setup values are invalid.");
        }

        // With direct connection off, the port map stays empty, but GameSettings still holds the
        // port. For example, the defaults record "use-direct-connection" as "false" and
        // "direct-connection-port" as "7777".
        var profile = new ServerProfile
        {
            Id = profileId ?? Guid.NewGuid(),
            DisplayName = displayName,
            Package = new GamePackageMetadata
            {
                PackageId = PackageId,
                DisplayName = "Windrose Dedicated Server",
                PackageVersion = PackageVersion,
                ConnectionIdentifierKind = GameAdapterConnectionIdentifierKind.InviteCode,
                Distribution = new DistributionMetadata
                {
                    Provider = DistributionProvider.SteamCmd,
                    SteamAppId = SteamAppId,
                    InstallDirectoryRelativePath = InstallDirectoryRelativePath,
                    ValidateBeforeLaunch = true
                },
                Compatibility = BuiltInPackageVersioning.Compatibility(),
                Update = BuiltInPackageVersioning.Update(PackageId),
                FirewallRequirements = useDirectConnection
                    ?
                    [
                        new FirewallRequirement
                        {
                            // The same named port is declared twice, once for TCP and once for
                            // UDP, and both rules are tied to the server executable.
                            Id = "direct-connection-tcp",
                            DisplayName = "WindRose direct connection TCP",
                            Protocol = NetworkProtocol.Tcp,
                            PortName = DirectConnectionPortName,
                            ExecutableRelativePath = ExecutableRelativePath
                        },
                        new FirewallRequirement
                        {
                            Id = "direct-connection-udp",
                            DisplayName = "WindRose direct connection UDP",
                            Protocol = NetworkProtocol.Udp,
                            PortName = DirectConnectionPortName,
                            ExecutableRelativePath = ExecutableRelativePath
                        }
                    ]
                    : []
            },
            Launch = new ProcessLaunchConfiguration
            {
                ExecutableRelativePath = ExecutableRelativePath,
                WorkingDirectoryRelativePath = InstallDirectoryRelativePath,
                Arguments = []
            },
            Network = new ServerNetworkConfiguration
            {
                Ports = useDirectConnection
                    ? new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                    {
                        [DirectConnectionPortName] = directConnectionPort
                    }
                    : new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            },
            GameSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["server-name"] = serverName,
                ["password"] = password,
                ["max-players"] = maximumPlayers.ToString(CultureInfo.InvariantCulture),
                ["use-direct-connection"] = useDirectConnection.ToString().ToLowerInvariant(),
                ["direct-connection-port"] = directConnectionPort.ToString(CultureInfo.InvariantCulture)
            },
            ManageWindowsFirewall = useDirectConnection,
            AllowPublicFirewallProfile = allowPublicFirewallProfile
        };

        // The final validation throws on an invalid profile, so callers only ever receive a
        // profile that has passed it.
        ServerProfileValidator.ValidateAndThrow(profile);
        return profile;
    }
}
