/*
 * Runs the game adapter SDK command line through SdkCommand.Run and reads the JSON it prints,
 * checking each subcommand's exit code and result fields. A string writer captures the output.
 * Manifests come from a shared codec test helper and are written into a temporary folder removed
 * on Dispose. This lets fixture digests be computed from the exact bytes the command reads.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.GameAdapterSdk;
using Peldedex.Tests.Core;

namespace Peldedex.Tests.Sdk;

public sealed class SdkCommandTests : IDisposable
{
    /// <summary>
    /// One folder per test instance; Dispose deletes it with its contents.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("peldedex-sdk-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Because this helper is named File, it hides System.IO.File inside the class, so other file
    /// calls are fully qualified.
    /// </summary>
    private string File(string name, string text)
    {
        var path = Path.Combine(_folder, name);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    private static (int Code, JsonNode? Json) Run(params string[] args)
    {
        var output = new StringWriter();
        var code = SdkCommand.Run(args, output);
        // JsonNode.Parse throws on output that is not JSON, so every command run this way,
        // failures included, must print a JSON document.
        return (code, JsonNode.Parse(output.ToString()));
    }

    /// <summary>
    /// Writes the shared test manifest's JSON text and returns its path.
    /// </summary>
    private string ManifestFile() => File("manifest.json", GameAdapterPackageCodecTests.Manifest().ToJsonString());

    [Fact]
    public void DescribeContractListsTheCodecVocabulary()
    {
        var (code, json) = Run("describe-contract");
        Assert.Equal(0, code);
        Assert.Equal(1, (int)json!["ContractVersion"]!);
        Assert.Contains("SteamCmd", json["Vocabulary"]!["GameAdapterDistributionKind"]!.AsArray().Select(item => (string)item!));
    }

    [Fact]
    public void DescribeAuthorSchemaWritesAnObjectSchema()
    {
        var (code, json) = Run("describe-author-schema");
        Assert.Equal(0, code);
        Assert.Equal("object", (string)json!["type"]!);
    }

    [Fact]
    public void AuthorLintValidatesAnUnsignedManifestForTheGivenHost()
    {
        // Host version 0.9.100 is checked for compatibility, but signatures are not checked in
        // this mode.
        var (code, json) = Run("author-lint", "--manifest", ManifestFile(), "--host-version", "0.9.100");
        Assert.Equal(0, code);
        Assert.Equal("Validated", (string)json!["State"]!);
        Assert.Equal("UnsignedAuthorLint", (string)json["Mode"]!);
        Assert.False((bool)json["SignatureVerified"]!);
        Assert.True((bool)json["HostCompatible"]!);
    }

    [Fact]
    public void CanonicalPayloadIsTheManifestTheCodecSigns()
    {
        var output = new StringWriter();
        Assert.Equal(0, SdkCommand.Run(["canonical-payload", "--manifest", ManifestFile()], output));
        // The payload is read back as JSON carrying the manifest's package id.
        Assert.Equal("test-game", (string)JsonNode.Parse(output.ToString())!["PackageId"]!);
    }

    [Fact]
    public void ValidateRefusesAnArchiveTheOfficialKeysDidNotSign()
    {
        var archive = Path.Combine(_folder, "package.peldedex-game");
        // 256 random bytes carry no valid signature, so validation ends in Refused with exit code
        // 1.
        System.IO.File.WriteAllBytes(archive, RandomNumberGenerator.GetBytes(256));
        var (code, json) = Run("validate", "--archive", archive, "--host-version", "0.9.323");
        Assert.Equal(1, code);
        Assert.Equal("Refused", (string)json!["Category"]!);
    }

    [Fact]
    public void FixturesReplaySetupsAgainstTheManifest()
    {
        var manifest = ManifestFile();
        // The fixtures name the manifest by the lowercase hex SHA-256 of its file bytes, so this
        // must hash the written file itself.
        var digest = Convert.ToHexStringLower(SHA256.HashData(System.IO.File.ReadAllBytes(manifest)));
        // Two cases must be accepted and two refused. Defaults leave the game port active with two
        // arguments, turning pvp on adds a third, and an unknown setting or port 80 must be
        // rejected. Passed means each case met its expectation.
        var fixtures = File("fixtures.json", $$"""
            { "schemaVersion": 1, "inputSha256": "{{digest}}", "cases": [
              { "Id": "defaults", "ExpectAccepted": true, "Setup": { "Settings": {}, "Ports": {} },
                "ExpectedActivePortIds": ["game"], "ExpectedArgumentCount": 2 },
              { "Id": "pvp-on", "ExpectAccepted": true, "Setup": { "Settings": { "pvp": "true" }, "Ports": { "game": 28000 } },
                "ExpectedArgumentCount": 3 },
              { "Id": "unknown-setting", "ExpectAccepted": false, "Setup": { "Settings": { "no-such": "1" }, "Ports": {} } },
              { "Id": "port-out-of-range", "ExpectAccepted": false, "Setup": { "Settings": {}, "Ports": { "game": 80 } } } ] }
            """);
        var (code, json) = Run("run-fixtures", "--manifest", manifest, "--fixtures", fixtures, "--host-version", "0.9.323");
        Assert.Equal(0, code);
        Assert.Equal("Passed", (string)json!["State"]!);
    }

    /// <summary>
    /// An unknown command and a missing host version give 2, host version 0.9 gives 5, and a
    /// fixtures file whose digest does not match gives 6.
    /// </summary>
    [Theory]
    [InlineData("bogus", 2)]
    [InlineData("author-lint --manifest {m} --host-version 0.9", 5)]
    [InlineData("author-lint --manifest {m}", 2)]
    [InlineData("run-fixtures --manifest {m} --fixtures {f}", 6)]
    public void AWrongInputGivesItsCategorysExitCode(string line, int expected)
    {
        var manifest = ManifestFile();
        var fixtures = File("fixtures.json", """{ "schemaVersion": 1, "inputSha256": "00", "cases": [] }""");
        // Placeholders are replaced with the real paths before the line is split into arguments.
        var args = line.Replace("{m}", manifest).Replace("{f}", fixtures).Split(' ');
        Assert.Equal(expected, Run(args).Code);
    }
}
