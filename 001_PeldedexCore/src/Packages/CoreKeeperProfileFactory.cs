/*
 * Checks the caller's world name, player limit, port and password, then builds a complete
 * ServerProfile for a dedicated server installed by SteamCMD. The profile holds the package
 * metadata, a firewall requirement, the launch command line, one named port and the password
 * stored as a game setting. The finished profile goes through ServerProfileValidator before it is
 * returned, so a bad combination throws instead of reaching the caller.
 */
using System.Globalization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

/// <summary>
/// Builds the profile for the Core Keeper dedicated server installed through SteamCMD: world name,
/// player limit, one UDP game port with its adjacent Steam query port, and the direct-connect
/// firewall rule. The password is kept as a game setting; it is passed to the server at start.
/// </summary>
public static class CoreKeeperProfileFactory
{
    /// <summary>
    /// ExecutableRelativePath lies inside InstallDirectoryRelativePath. Both are reused by the
    /// distribution metadata, the firewall rule and the launch configuration, so changing one means
    /// keeping the other consistent.
    /// </summary>
    public const uint SteamAppId = 1963720;
    public const string PackageId = "core-keeper";
    public const string PackageVersion = "1.0.0";
    public const string GamePortName = "game";
    public const string InstallDirectoryRelativePath =
        "Runtime/SteamCMD/steamapps/common/Core Keeper Dedicated Server";
    public const string ExecutableRelativePath =
        "Runtime/SteamCMD/steamapps/common/Core Keeper Dedicated Server/CoreKeeperServer.exe";

    public static ServerProfile Create(
        string displayName,
        string worldName,
        int maxPlayers,
        int gamePort,
        string password,
        Guid profileId,
        bool allowPublicFirewallProfile)
    {
        // Whitespace-only names are rejected. Length counts UTF-16 characters, so a 65-character
        // name fails even if it contains no control characters.
        if (string.IsNullOrWhiteSpace(worldName) || worldName.Length > 64 || worldName.Any(char.IsControl))
        {
            throw new ArgumentException("Core Keeper world names must contain 1-64 non-control characters.", nameof(worldName));
        }

        // The limit is inclusive at both ends, so 1 and 100 are accepted and 0 and 101 throw.
        if (maxPlayers is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(maxPlayers));
        }

        // The firewall rule spans the game port and the next one, so 65,534 is the highest base.
        if (gamePort is < 1 or > 65_534)
        {
            throw new ArgumentOutOfRangeException(nameof(gamePort));
        }

        // A null password throws, but an empty one passes the checks below. This lets a profile
        // have no password.
        ArgumentNullException.ThrowIfNull(password);
        if (password.Length > 28 || password.Any(char.IsControl))
        {
            throw new ArgumentException("Core Keeper passwords must contain at most 28 non-control characters.", nameof(password));
        }

        // The data folder is keyed by the profile GUID in "D" format, so distinct profile ids get
        // separate log and world folders.
        var gameDataPath = $"Data/Servers/{profileId:D}/GameData";
        // The launch arguments refer to the port by GamePortName, the same key used in
        // Network.Ports, so the two must stay in step. The password does not appear in the
        // arguments; it stays in GameSettings.
        var profile = new ServerProfile
        {
            Id = profileId,
            DisplayName = displayName,
            Package = new GamePackageMetadata
            {
                PackageId = PackageId,
                DisplayName = "Core Keeper Dedicated Server",
                PackageVersion = PackageVersion,
                ConnectionIdentifierKind = GameAdapterConnectionIdentifierKind.GameId,
                Distribution = new DistributionMetadata
                {
                    Provider = DistributionProvider.SteamCmd,
                    SteamAppId = SteamAppId,
                    InstallDirectoryRelativePath = InstallDirectoryRelativePath,
                    ValidateBeforeLaunch = true
                },
                Compatibility = BuiltInPackageVersioning.Compatibility(),
                Update = BuiltInPackageVersioning.Update(PackageId),
                FirewallRequirements =
                [
                    new FirewallRequirement
                    {
                        // The offsets are relative to the named game port. With gamePort 9000, the
                        // rule covers UDP 9000 through 9001, which is why the base port is capped
                        // one below the maximum.
                        Id = "direct-connect-udp",
                        DisplayName = "Core Keeper direct connect UDP",
                        Protocol = NetworkProtocol.Udp,
                        PortName = GamePortName,
                        StartOffset = 0,
                        EndOffset = 1,
                        ExecutableRelativePath = ExecutableRelativePath
                    }
                ]
            },
            Launch = new ProcessLaunchConfiguration
            {
                ExecutableRelativePath = ExecutableRelativePath,
                WorkingDirectoryRelativePath = InstallDirectoryRelativePath,
                Arguments =
                [
                    LaunchArgument.Literal("-batchmode"),
                    LaunchArgument.Literal("-logfile"),
                    LaunchArgument.RootRelativePath($"{gameDataPath}/CoreKeeperServer.log"),
                    LaunchArgument.Literal("-datapath"),
                    LaunchArgument.RootRelativePath(gameDataPath),
                    LaunchArgument.Literal("-worldname"),
                    LaunchArgument.Literal(worldName),
                    LaunchArgument.Literal("-maxplayers"),
                    LaunchArgument.Literal(maxPlayers.ToString(CultureInfo.InvariantCulture)),
                    LaunchArgument.Literal("-port"),
                    LaunchArgument.ProfilePort(GamePortName)
                ]
            },
            Network = new ServerNetworkConfiguration
            {
                Ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                {
                    [GamePortName] = gamePort
                }
            },
            GameSettings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["password"] = password
            },
            ManageWindowsFirewall = true,
            AllowPublicFirewallProfile = allowPublicFirewallProfile
        };

        // The validator runs on the fully assembled profile, so any rule it enforces applies after
        // all the fields above are set.
        ServerProfileValidator.ValidateAndThrow(profile);
        return profile;
    }
}
