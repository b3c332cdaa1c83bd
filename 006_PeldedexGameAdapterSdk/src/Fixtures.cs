/*
 * Replays synthetic setup fixtures against an adapter package manifest and reports whether each
 * case was accepted or refused as expected and produced the expected outputs. Run gets the
 * manifest in one of two ways. A signed archive is verified and compiled. An unsigned authoring
 * manifest is strictly parsed and validated. Run then checks that the host version falls within
 * the manifest's range. The fixtures are bound to the package by the lowercase hex SHA-256 of the
 * input bytes and must pass bounds and identifier checks before any case runs. Cases are checked
 * independently, and the report says Passed only when every result is PASS.
 */
namespace Peldedex.GameAdapterSdk;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

using Peldedex.Core.Packages;

internal static class SdkFixtureRunner
{
    /// <summary>
    /// Byte limit passed to the strict parser for the fixtures document; the unsigned manifest uses
    /// its own 256 KiB limit.
    /// </summary>
    internal const int MaximumFixtureBytes = 64 * 1024;
    /// <summary>
    /// Caps both the number of cases and the number of settings in a single case's setup.
    /// </summary>
    internal const int MaximumCases = 32;

    /// <summary>
    /// Manifest and host checks come before the fixtures are parsed, so an incompatible package
    /// fails with HostCompatibility even when the fixtures are also malformed.
    /// </summary>
    internal static SdkFixtureReport Run(
        byte[] input,
        bool signed,
        Version host,
        byte[] fixtures)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(fixtures);

        GameAdapterPackageV2Manifest manifest;
        if (signed)
        {
            var verified = GameAdapterPackageV2Codec.VerifyArchive(
                input,
                new OfficialPublicTrust(),
                host);

            manifest = GameAdapterPackageV2Compiler.Compile(verified).Manifest;
        }
        else
        {
            manifest = SdkCommand.ParseStrict<GameAdapterPackageV2Manifest>(
                input,
                256 * 1024);

            GameAdapterPackageV2Compiler.ValidateAuthoringManifestAndThrow(manifest);
        }

        // A null maximum means no upper bound; for example, a minimum of 2.0 rejects host 1.9.
        if (host < Version.Parse(manifest.MinimumPeldedexVersion) ||
            (manifest.MaximumPeldedexVersion is { } maximum &&
                host > Version.Parse(maximum)))
        {
            throw new SdkInputException("HostCompatibility");
        }

        // The digest covers the raw input bytes, archive or manifest, so changing any byte, even
        // whitespace, breaks the fixtures' binding.
        var packageDigest = Digest(input);
        var parsedFixtures = SdkCommand.ParseStrict<SdkSetupFixtures>(
            fixtures,
            MaximumFixtureBytes);

        ValidateFixtures(parsedFixtures, packageDigest);
        // Every case runs even after an earlier one fails, so the report lists them all.
        var results = parsedFixtures.Cases.Select(item => Check(manifest, item))
            .ToArray();

        // All would be true for an empty list, but ValidateFixtures already requires at least one
        // case.
        return new SdkFixtureReport(
            results.All(item => item.Status == "PASS") ? "Passed" : "Failed",
            "SyntheticContractReplay",
            packageDigest,
            Digest(fixtures),
            host.ToString(),
            signed,
            signed,
            false,
            false,
            Array.AsReadOnly(results));
    }

    private static void ValidateFixtures(
        SdkSetupFixtures fixtures,
        string inputSha256)
    {
        // The digest comparison is ordinal, so the fixture must hold the lowercase hex form that
        // Digest produces.
        if (fixtures.SchemaVersion != 1 ||
            fixtures.InputSha256 != inputSha256 ||
            fixtures.Cases is not { Count: > 0 } cases ||
            cases.Count > MaximumCases)
        {
            throw new SdkInputException("FixtureBindingOrBounds");
        }

        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in cases)
        {
            // A false from identifiers.Add means a repeated case id. A null ExpectAccepted is
            // refused, so every case must state its expectation. Port keys must be identifiers,
            // but port values are not checked here. A null ExpectedArgumentCount passes the range
            // pattern.
            if (item is null ||
                !IsIdentifier(item.Id) ||
                !identifiers.Add(item.Id) ||
                item.ExpectAccepted is null ||
                item.Setup is null ||
                item.Setup.Settings is null ||
                item.Setup.Settings.Count > MaximumCases ||
                item.Setup.Ports is null ||
                item.Setup.Ports.Count > 16 ||
                item.Setup.Settings.Any(pair =>
                    !IsIdentifier(pair.Key) ||
                    pair.Value is null ||
                    pair.Value.Length > 4096) ||
                item.Setup.Ports.Keys.Any(key => !IsIdentifier(key)) ||
                item.ExpectedArgumentCount is < 0 or > 128)
            {
                throw new SdkInputException("FixtureCase");
            }

            ValidateExpectedIds(item.ExpectedActivePortIds);
            ValidateExpectedIds(item.ExpectedActiveFirewallRuleIds);
            // A refusal returns before any output comparison in Check, so expected outputs on a
            // rejected case could never be checked.
            if (item.ExpectAccepted == false &&
                (item.ExpectedActivePortIds is not null ||
                    item.ExpectedActiveFirewallRuleIds is not null ||
                    item.ExpectedArgumentCount is not null))
            {
                throw new SdkInputException("FixtureRejectedCaseOutputs");
            }
        }
    }

    private static void ValidateExpectedIds(IReadOnlyList<string>? values)
    {
        if (values is null)
        {
            return;
        }

        // Duplicates are refused because SameIds compares sets, so a repeated expected id would
        // otherwise collapse without notice.
        if (values.Count > 16 ||
            values.Any(value => !IsIdentifier(value)) ||
            values.Distinct(StringComparer.Ordinal).Count() != values.Count)
        {
            throw new SdkInputException("FixtureExpectedIds");
        }
    }

    private static SdkFixtureCaseResult Check(
        GameAdapterPackageV2Manifest manifest,
        SdkSetupFixtureCase item)
    {
        GameAdapterAuthoringSetupCheck check;
        try
        {
            // Only ArgumentException and InvalidDataException count as a refusal; any other
            // exception propagates out of Run.
            check = GameAdapterProfileV2Materializer.CheckAuthoringSetup(
                manifest,
                item.Setup);
        }
        catch (Exception exception)
            when (exception is ArgumentException or InvalidDataException)
        {
            return new SdkFixtureCaseResult(
                item.Id,
                item.ExpectAccepted == false ? "PASS" : "FAIL",
                item.ExpectAccepted == false
                    ? "ExpectedRefusal"
                    : "UnexpectedRefusal");
        }

        if (item.ExpectAccepted == false)
        {
            return new SdkFixtureCaseResult(item.Id, "FAIL", "UnexpectedAcceptance");
        }

        // Each expectation is optional and skipped when null. The first mismatch, checked in the
        // order ports, firewall rules, argument count, is the reported reason.
        if (item.ExpectedActivePortIds is { } ports &&
            !SameIds(ports, check.ActivePortIds))
        {
            return new SdkFixtureCaseResult(item.Id, "FAIL", "ActivePortsMismatch");
        }

        if (item.ExpectedActiveFirewallRuleIds is { } rules &&
            !SameIds(rules, check.ActiveFirewallRuleIds))
        {
            return new SdkFixtureCaseResult(
                item.Id,
                "FAIL",
                "ActiveFirewallRulesMismatch");
        }

        if (item.ExpectedArgumentCount is { } arguments &&
            arguments != check.ArgumentCount)
        {
            return new SdkFixtureCaseResult(
                item.Id,
                "FAIL",
                "ArgumentCountMismatch");
        }

        return new SdkFixtureCaseResult(item.Id, "PASS", "ExpectedAcceptance");
    }

    /// <summary>
    /// Order and repeats in the actual list are ignored: expected [a, b] matches actual [b, a, a].
    /// </summary>
    private static bool SameIds(
        IReadOnlyList<string> expected,
        IReadOnlyList<string> actual) =>
        new HashSet<string>(expected, StringComparer.Ordinal).SetEquals(actual);

    /// <summary>
    /// Accepts 1 to 64 characters of lowercase letters, digits and single inner hyphens: "game-1"
    /// passes, while "-a", "a-", "a--b" and "A1" fail, and so does null.
    /// </summary>
    private static bool IsIdentifier(string value) =>
        value is { Length: > 0 and <= 64 } &&
        value[0] is (>= 'a' and <= 'z') or (>= '0' and <= '9') &&
        value.All(character =>
            character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-') &&
        value[^1] != '-' &&
        !value.Contains("--", StringComparison.Ordinal);

    /// <summary>
    /// Yields 64 lowercase hex characters.
    /// </summary>
    private static string Digest(byte[] bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));
}

/// <summary>
/// Every property is nullable; ValidateFixtures rejects a null schema version, digest or case list.
/// </summary>
internal sealed record SdkSetupFixtures(
    [property: JsonPropertyName("schemaVersion")]
    int? SchemaVersion,
    [property: JsonPropertyName("inputSha256")] string? InputSha256,
    [property: JsonPropertyName("cases")]
    IReadOnlyList<SdkSetupFixtureCase>? Cases);
