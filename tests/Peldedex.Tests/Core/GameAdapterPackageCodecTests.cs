/*
 * Checks the adapter package codec against one valid SteamCMD manifest built from JSON. Each test
 * takes a fresh copy of that JSON, changes at most one part, reads it strictly into
 * GameAdapterPackageV2Manifest and runs ValidateManifestAndThrow, expecting it to pass or throw
 * InvalidDataException. One test also writes the canonical unsigned envelope twice, from two
 * separate reads, to show that its bytes depend only on the manifest's content.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Tests.Core;

public sealed class GameAdapterPackageCodecTests
{
    /// <summary>A small SteamCMD adapter manifest: two settings, one port, one current-run ready probe.</summary>
    internal static JsonObject Manifest() => JsonNode.Parse("""
        {
          "PackageId": "test-game", "PublisherId": "test-publisher", "PackageVersion": "1.0.0", "Sequence": 1,
          "PublishedAtUtc": "2026-01-01T00:00:00Z", "MinimumPeldedexVersion": "0.9.100",
          "Presentation": { "DisplayName": "Test Game", "Description": "A test game server.", "TileColor": "#336699",
            "ConnectionSummary": "Join by address.", "EstimatedRequiredDiskBytes": 1073741824, "MaximumInstances": 1 },
          "Distribution": { "Kind": "SteamCmd", "SteamAppId": 123456, "InstallDirectoryRelativePath": "Runtime/SteamCMD/steamapps/common/TestGame" },
          "Capabilities": {},
          "Settings": [
            { "Id": "server-name", "DisplayName": "Server name", "HelpText": "Name shown to players.", "Kind": "Text", "Required": true,
              "MaximumLength": 32, "DefaultKind": "Literal", "DefaultValue": "My server", "Constraints": [] },
            { "Id": "pvp", "DisplayName": "PvP", "HelpText": "Allow player combat.", "Kind": "Boolean", "Required": true,
              "DefaultKind": "Literal", "DefaultValue": "false", "Constraints": [] } ],
          "Ports": [ { "Id": "game", "DisplayName": "Game port", "DefaultPort": 27015, "MinimumPort": 1024, "MaximumPort": 65000,
            "RequiredSpan": 1, "DistinctFrom": [] } ],
          "Launch": { "ExecutableRelativePath": "Runtime/SteamCMD/steamapps/common/TestGame/server.exe",
            "WorkingDirectoryRelativePath": "Runtime/SteamCMD/steamapps/common/TestGame", "Arguments": [
              { "Kind": "Setting", "Value": "server-name", "Prefix": "-name=" },
              { "Kind": "Port", "Value": "game", "Prefix": "-port=" },
              { "Kind": "Literal", "Value": "-pvp", "When": { "SettingId": "pvp", "EqualsValue": "true" } } ] },
          "Process": { "ManagedExecutableRelativePaths": ["Runtime/SteamCMD/steamapps/common/TestGame/server.exe"],
            "AuxiliaryExecutableRelativePaths": [], "StartupTimeoutSeconds": 120 },
          "Probes": [ { "Id": "ready", "SourceKind": "LogFile", "MatchKind": "TextPattern",
            "SourceRelativePath": "Runtime/SteamCMD/steamapps/common/TestGame/server.log",
            "Pattern": [ { "Kind": "Literal", "Value": "Server started" } ], "Result": "Ready", "CurrentRunOnly": true } ],
          "Readiness": { "ReadyProbeIds": ["ready"], "FailureProbeIds": [], "UnconfirmedMessage": "Started; readiness is not confirmed.", "ReadyMessage": "Ready." },
          "Players": { "JoinProbeIds": [], "LeaveProbeIds": [] },
          "SettingsDocuments": [], "SaveData": { "Roots": [] }, "Firewall": [], "Prerequisites": [], "Files": []
        }
        """)!.AsObject();

    /// <summary>
    /// The read is strict: a member the manifest type does not know throws JsonException, and an
    /// enum must be written as its name, because integer values are turned off. A misspelled member
    /// in a test's JSON therefore fails at this read rather than being ignored.
    /// </summary>
    private static GameAdapterPackageV2Manifest Read(JsonObject json) =>
        json.Deserialize<GameAdapterPackageV2Manifest>(new JsonSerializerOptions
        {
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            Converters = { new JsonStringEnumConverter(null, false) },
        })!;

    /// <summary>
    /// Both envelopes come from separate parses with the same key id, so equal bytes show that the
    /// canonical writer's output depends only on the manifest's content.
    /// </summary>
    [Fact]
    public void AWellFormedManifestPassesAndSignsToStableBytes()
    {
        var manifest = Read(Manifest());
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
        var keyId = new string('a', 64);
        Assert.Equal(
            GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(manifest, keyId),
            GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(Read(Manifest()), keyId));
    }

    /// <summary>
    /// Each row changes one member to a value the rules refuse and names a fragment the error
    /// message must contain. For example, the first row changes "#336699" to "#33669A", which has
    /// an uppercase digit, and expects "canonical #rrggbb" in the message.
    /// </summary>
    [Theory]
    [InlineData("Presentation", "TileColor", "#33669A", "canonical #rrggbb")]
    [InlineData("Distribution", "SteamAppId", 0, "non-zero SteamCMD")]
    [InlineData("Distribution", "InstallDirectoryRelativePath", "Games/TestGame", "portable SteamCMD common directory")]
    public void ManifestRulesRefuseWhatTheyDoNotAllow(string section, string member, object value, string expected)
    {
        var json = Manifest();
        json[section]![member] = JsonValue.Create(value);
        // Read runs inside the lambda. Assert.Throws requires exactly InvalidDataException, so a
        // JsonException from reading would fail the row instead of passing it.
        var error = Assert.Throws<InvalidDataException>(() => GameAdapterPackageV2Codec.ValidateManifestAndThrow(Read(json)));
        Assert.Contains(expected, error.Message);
    }

    [Theory]
    [InlineData("Tcp", "TcpConnect", true)]
    [InlineData("Tcp", "Http", true)]
    [InlineData("Udp", "TcpConnect", false)]
    public void AFirewallEndpointsProbeMustFitItsProtocol(string protocol, string probe, bool valid)
    {
        // The capability flag is set together with the firewall entry, so the rows differ only in
        // protocol and probe.
        var json = Manifest();
        json["Capabilities"]!["SupportsWindowsFirewall"] = true;
        json["Firewall"] = JsonNode.Parse($$"""
            [ { "Id": "game", "DisplayName": "Game", "Protocol": "{{protocol}}", "Direction": "Inbound", "PortId": "game",
              "ExecutableRelativePath": "Runtime/SteamCMD/steamapps/common/TestGame/server.exe", "NetworkProfiles": ["Private"], "ExternalProbe": "{{probe}}" } ]
            """);
        // Valid here means that neither the read nor validation throws anything. Tcp with
        // TcpConnect or Http passes, and Udp with TcpConnect must throw.
        var error = Record.Exception(() => GameAdapterPackageV2Codec.ValidateManifestAndThrow(Read(json)));
        Assert.Equal(valid, error is null);
    }

    [Fact]
    public void ReadinessMustComeFromCurrentRunEvidence()
    {
        var json = Manifest();
        // The manifest has only one probe, and ReadyProbeIds names it, so turning CurrentRunOnly
        // off leaves readiness resting on evidence from earlier runs, which validation must
        // refuse.
        json["Probes"]![0]!["CurrentRunOnly"] = false;
        Assert.Throws<InvalidDataException>(() => GameAdapterPackageV2Codec.ValidateManifestAndThrow(Read(json)));
    }
}
