/*
 * Describes one game server as immutable records meant for JSON: identity, game package, launch
 * and network settings, per-game settings and firewall choices. Ports are read by name through
 * ServerNetworkConfiguration, which throws when a name is absent.
 */
using System.Net.Sockets;

namespace Peldedex.Core.Configuration;

public sealed record ServerProfile
{

    /// <summary>
    /// New profiles carry the current schema number unless one is given.
    /// </summary>
    public int SchemaVersion { get; init; } = SchemaVersions.ServerProfile;

    /// <summary>
    /// Left out of the written JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterProfileV2Identity? AdapterPackageV2 { get; init; }

    /// <summary>
    /// Each new instance gets a fresh Guid unless init or deserialized data supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string DisplayName { get; init; }
    public string? RouterNameBasis { get; init; }
    public required GamePackageMetadata Package { get; init; }
    public required ProcessLaunchConfiguration Launch { get; init; }
    public ServerNetworkConfiguration Network { get; init; } = new();
    /// <summary>
    /// The default dictionaries match keys ignoring case; a dictionary passed in through init keeps
    /// its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> GameSettings { get; init; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public bool ManageWindowsFirewall { get; init; } = true;
    public bool AllowPublicFirewallProfile { get; init; }
    /// <summary>
    /// The numbered copy of a shared game install this server runs from; null for the package's
    /// own install. Omitted from the JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public int? InstallCopy { get; init; }
}


public sealed record ServerNetworkConfiguration
{

    public IReadOnlyDictionary<string, int> Ports { get; init; } =
        new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A blank name throws ArgumentException and an unknown one throws KeyNotFoundException; with
    /// the default Ports {"Game": 7777}, "game" returns 7777.
    /// </summary>
    public int GetRequiredPort(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        return Ports.TryGetValue(name, out var port)
            ? port
            : throw new KeyNotFoundException($"The profile does not declare a port named '{name}'.");
    }
}
