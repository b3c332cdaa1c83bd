/*
 * Builds a ServerProfile for a Valheim dedicated server that SteamCMD installs. Missing names and
 * the password are generated first, and then all of them are checked against Valheim's limits. The
 * profile id places the save and log directories, and the launch arguments are assembled from the
 * inputs. Crossplay controls three things: the trailing -crossplay flag, whether a firewall rule
 * is declared, and whether the Windows firewall is managed. The finished profile passes through
 * ServerProfileValidator, which throws rather than returning an invalid profile.
 */
using System.Globalization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Packages;

public static class ValheimProfileFactory
{
    public const uint SteamAppId = 896660;
    public const string PackageId = "valheim";
    public const string PackageVersion = "1.0.3";
    public const string GamePortName = "game";
    public const int DefaultGamePort = 2456;
    public const int MaximumPlayers = 10;
    public const string InstallDirectoryRelativePath =
        "Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server";
    public const string ExecutableRelativePath =
        "Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server/valheim_server.exe";

    public static ServerProfile Create(
        string? serverName = null,
        string? worldName = null,
        string? password = null,
        int gamePort = DefaultGamePort,
        bool crossplay = false,
        Guid? profileId = null,
        bool allowPublicFirewallProfile = false)
    {
        // Defaults are filled in before validation, so generated values go through the same
        // checks. The server name and world name are generated by separate calls.
        serverName ??= DefaultGameName.Create();
        worldName ??= DefaultGameName.Create();
        password ??= TemporaryGamePassword.Create();
        ValidateName(serverName, nameof(serverName));
        ValidateName(worldName, nameof(worldName));
        // The password needs 5 to 64 characters with no control characters, and it must not appear
        // anywhere in the server name, ignoring case. For example, server name "Viking Hall" with
        // password "viking" is rejected.
        if (password.Length is < 5 or > 64 ||
            password.Any(char.IsControl) ||
            serverName.Contains(password, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(
                "Valheim password must contain 5-64 non-control characters and must not occur inside the server name.",
                nameof(password));
        }

        // The upper bound is 65534 so that gamePort + 1, which the firewall rule reaches through
        // its EndOffset of 1, stays within 65535. The check applies even when crossplay leaves
        // that rule out.
        if (gamePort is < 1 or > 65_534)
        {
            throw new ArgumentOutOfRangeException(nameof(gamePort));
        }

        // The id is written in the hyphenated "D" format into both paths, so each profile gets its
        // own save and log directories under Data and Logs.
        var id = profileId ?? Guid.NewGuid();
        var savePath = $"Data/Servers/{id:D}/Valheim";
        var logPath = $"Logs/Servers/{id:D}/ValheimGame.log";

        // The names and password go to the process as literal arguments, while the save and log
        // paths are root-relative. The port argument is resolved from the profile port named
        // "game". The crossplay flag is spread in last, and only when enabled. GameSettings
        // records the same inputs, with crossplay lowercased to "true" or "false".
        var profile = new ServerProfile
        {
            Id = id,
            DisplayName = "Valheim",
            Package = new GamePackageMetadata
            {
                PackageId = PackageId,
                DisplayName = "Valheim Dedicated Server",
                PackageVersion = PackageVersion,
                ConnectionIdentifierKind = GameAdapterConnectionIdentifierKind.JoinCode,
                Distribution = new DistributionMetadata
                {
                    Provider = DistributionProvider.SteamCmd,
                    SteamAppId = SteamAppId,
                    InstallDirectoryRelativePath = InstallDirectoryRelativePath,
                    ValidateBeforeLaunch = true
                },
                Compatibility = BuiltInPackageVersioning.Compatibility(),
                Update = BuiltInPackageVersioning.Update(PackageId),
                FirewallRequirements = crossplay
                    ? []
                    :
                    [
                        new FirewallRequirement
                        {
                            // This rule exists only without crossplay. It opens UDP on the game
                            // port and the next port, for example 2456 to 2457 at the default.
                            Id = "steam-backend-udp",
                            DisplayName = "Valheim Steam backend UDP",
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
                    LaunchArgument.Literal("-nographics"),
                    LaunchArgument.Literal("-batchmode"),
                    LaunchArgument.Literal("-name"),
                    LaunchArgument.Literal(serverName),
                    LaunchArgument.Literal("-world"),
                    LaunchArgument.Literal(worldName),
                    LaunchArgument.Literal("-password"),
                    LaunchArgument.Literal(password),
                    LaunchArgument.Literal("-savedir"),
                    LaunchArgument.RootRelativePath(savePath),
                    LaunchArgument.Literal("-port"),
                    LaunchArgument.ProfilePort(GamePortName),
                    LaunchArgument.Literal("-public"),
                    LaunchArgument.Literal("1"),
                    LaunchArgument.Literal("-logFile"),
                    LaunchArgument.RootRelativePath(logPath),
                    LaunchArgument.Literal("-saveinterval"),
                    LaunchArgument.Literal("300"),
                    LaunchArgument.Literal("-backups"),
                    LaunchArgument.Literal("4"),
                    LaunchArgument.Literal("-backupshort"),
                    LaunchArgument.Literal("7200"),
                    LaunchArgument.Literal("-backuplong"),
                    LaunchArgument.Literal("43200"),
                    .. (crossplay ? [LaunchArgument.Literal("-crossplay")] : Array.Empty<LaunchArgument>())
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
                ["server-name"] = serverName,
                ["world-name"] = worldName,
                ["password"] = password,
                ["game-port"] = gamePort.ToString(CultureInfo.InvariantCulture),
                ["crossplay"] = crossplay.ToString().ToLowerInvariant()
            },
            ManageWindowsFirewall = !crossplay,
            AllowPublicFirewallProfile = allowPublicFirewallProfile
        };

        // Validation runs on the complete object, so construction errors surface here instead of
        // at launch.
        ServerProfileValidator.ValidateAndThrow(profile);
        return profile;
    }

    private static void ValidateName(string value, string parameter)
    {
        // Both the server name and the world name need 1 to 64 characters. The text cannot be
        // whitespace only and cannot contain control characters.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 64 ||
            value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Valheim names must contain 1-64 non-control characters.",
                parameter);
        }
    }
}
