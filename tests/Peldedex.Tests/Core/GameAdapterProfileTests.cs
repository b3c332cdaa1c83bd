/*
 * Compiles the shared test manifest into a package, materializes server profiles from setups, and
 * checks the arguments, ports and validation of the result. Verified wraps a manifest as a
 * verified package whose envelope hash agrees with its stored envelope, so the compiler can run
 * with no real signed archive. The file also covers generated default names and the built-in
 * Valheim profile.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Tests.Core;

public sealed class GameAdapterProfileTests
{
    /// <summary>
    /// This read keeps string enums but does not disallow unmapped members, unlike the codec tests.
    /// It builds a fresh compiled package on each call.
    /// </summary>
    private static CompiledGameAdapterPackageV2 Compile() => GameAdapterPackageV2Compiler.Compile(Verified(
        GameAdapterPackageCodecTests.Manifest().Deserialize<GameAdapterPackageV2Manifest>(
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter(null, false) } })!));

    /// <summary>The manifest as a verified package of a made-up key and archive.</summary>
    internal static VerifiedGameAdapterPackageV2 Verified(GameAdapterPackageV2Manifest manifest)
    {
        // UnsignedEnvelopeSha256 is the lowercase hex SHA-256 of the very envelope bytes stored
        // beside it, so the two fields agree. ArchiveSha256 is a fixed 64-character value.
        var keyId = new string('a', 64);
        var envelope = GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(manifest, keyId);
        return new VerifiedGameAdapterPackageV2
        {
            Manifest = manifest,
            SigningKeyId = keyId,
            UnsignedEnvelopeSha256 = Convert.ToHexStringLower(SHA256.HashData(envelope)),
            SignedUnsignedEnvelope = envelope,
            ArchiveSha256 = new string('b', 64),
            IsCompatible = true
        };
    }

    [Fact]
    public void AMaterializedProfileCarriesTheSwitchedOnArgumentsAndPassesProfileValidation()
    {
        // Setting pvp to "true" switches on the conditional "-pvp" argument. The game port moves
        // from its default 27015 to 27020, which is inside the allowed 1024 to 65000 range.
        var profile = GameAdapterProfileV2Materializer.Materialize(Compile(), new GameAdapterProfileSetupV2
        {
            Settings = new Dictionary<string, string> { ["pvp"] = "true" },
            Ports = new Dictionary<string, int> { ["game"] = 27020 }
        });

        // Each argument is traced as Prefix plus Value. "-name=" plus the default "My server"
        // gives "-name=My server". The port argument keeps the port id, giving "-port=game", while
        // the number 27020 is held in profile.Network. The literal gives "-pvp".
        Assert.Equal(
            ["-name=My server", "-port=game", "-pvp"],
            profile.Launch.Arguments.Select(argument => argument.Prefix + argument.Value));
        Assert.Equal(27020, profile.Network.GetRequiredPort("game"));
        ServerProfileValidator.ValidateAndThrow(profile);
    }

    [Fact]
    public void ASchemaV2ProfileAcceptsAPathArgumentWithAPrefix()
    {
        var profile = GameAdapterProfileV2Materializer.Materialize(Compile(), new GameAdapterProfileSetupV2());
        // Appends a root-relative path argument with the prefix "-log=" to an otherwise unchanged
        // profile through with-expressions. Validate must return no errors for it.
        var withPath = profile with
        {
            Launch = profile.Launch with
            {
                Arguments = [.. profile.Launch.Arguments, LaunchArgument.RootRelativePathWithPrefix("-log=", "Logs/server.log")]
            }
        };

        Assert.Empty(ServerProfileValidator.Validate(withPath));
    }

    [Fact]
    public void AGeneratedNameHasTheGeneratedShape()
    {
        // Names from Create must pass HasGeneratedShape both with the default policy and with the
        // CommandLineWord character policy.
        Assert.True(DefaultGameName.HasGeneratedShape(DefaultGameName.Create()));
        Assert.True(DefaultGameName.HasGeneratedShape(DefaultGameName.Create(GameAdapterCharacterPolicy.CommandLineWord)));
    }

    [Fact]
    public void RematerializingASavedProfileGivesTheSameProfile()
    {
        // Feeds the saved profile's id, settings, ports and firewall choice back in. The default
        // pvp "false" keeps "-pvp" absent. The serialized JSON must match exactly, so
        // materializing from the same inputs has to be deterministic.
        var package = Compile();
        var saved = GameAdapterProfileV2Materializer.Materialize(package, new GameAdapterProfileSetupV2());
        var again = GameAdapterProfileV2Materializer.Materialize(package, new GameAdapterProfileSetupV2
        {
            ProfileId = saved.Id,
            Settings = saved.GameSettings,
            Ports = saved.Network.Ports,
            ManageWindowsFirewall = saved.ManageWindowsFirewall
        });

        Assert.DoesNotContain(again.Launch.Arguments, argument => argument.Value == "-pvp");
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(again));
    }

    [Fact]
    public void SetupsOutsideThePackageAreRefused()
    {
        // Port 80 is below MinimumPort 1024, and "motd" is not a setting of the package; both
        // throw ArgumentException. A known boolean setting given "yes" instead throws
        // InvalidDataException.
        var package = Compile();
        Assert.Throws<ArgumentException>(() => GameAdapterProfileV2Materializer.Materialize(package,
            new GameAdapterProfileSetupV2 { Ports = new Dictionary<string, int> { ["game"] = 80 } }));
        Assert.Throws<ArgumentException>(() => GameAdapterProfileV2Materializer.Materialize(package,
            new GameAdapterProfileSetupV2 { Settings = new Dictionary<string, string> { ["motd"] = "hi" } }));
        Assert.Throws<InvalidDataException>(() => GameAdapterProfileV2Materializer.Materialize(package,
            new GameAdapterProfileSetupV2 { Settings = new Dictionary<string, string> { ["pvp"] = "yes" } }));
    }

    [Fact]
    public void BuiltInProfilesCarryTheLocalUpdateIdentityTheValidatorAccepts()
    {
        // The built-in Valheim profile must carry the local peldedex-local manifest URI.
        // ServerProfileValidator must find no errors in it.
        var profile = ValheimProfileFactory.Create(serverName: "Hall", worldName: "Midgard", password: "secret1");

        Assert.Equal("peldedex-local://packages/valheim/manifest-v1", profile.Package.Update.ManifestUri);
        Assert.Empty(ServerProfileValidator.Validate(profile));
    }
}
