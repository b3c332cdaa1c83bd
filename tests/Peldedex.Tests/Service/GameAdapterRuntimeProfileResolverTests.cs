/*
 * Checks that GameAdapterRuntimeProfileResolver only accepts a saved profile that matches,
 * exactly, the profile compiled from an active package with the same archive hash. Each resolver
 * reads a fixed active snapshot from a delegate, built from the given active packages and an
 * optional list of unavailable ones. The tests edit the profile or the archive hash, or move the
 * package into Unavailable, and expect InvalidDataException each time.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Tests.Core;
using Xunit;

namespace Peldedex.Tests.Service;

public sealed class GameAdapterRuntimeProfileResolverTests
{
    /// <summary>
    /// The codec-test manifest is deserialized with a string enum converter that does not allow
    /// integer values, then marked IsExactReplay.
    /// </summary>
    private static VerifiedGameAdapterPackageV2 Verified() => GameAdapterProfileTests.Verified(
        GameAdapterPackageCodecTests.Manifest().Deserialize<GameAdapterPackageV2Manifest>(
            new JsonSerializerOptions { Converters = { new JsonStringEnumConverter(null, false) } })!) with { IsExactReplay = true };

    /// <summary>
    /// Copies the verified package's identity, version, sequence and both hashes into an
    /// active-package record marked Current.
    /// </summary>
    private static GameAdapterRepositoryV2ActivePackage State(VerifiedGameAdapterPackageV2 verified) => new()
    {
        PackageId = verified.Manifest.PackageId,
        PublisherId = verified.Manifest.PublisherId,
        SigningKeyId = verified.SigningKeyId,
        PackageVersion = verified.Manifest.PackageVersion,
        Sequence = verified.Manifest.Sequence,
        UnsignedEnvelopeSha256 = verified.UnsignedEnvelopeSha256,
        ArchiveSha256 = verified.ArchiveSha256,
        Current = true
    };

    /// <summary>
    /// The snapshot's state lists the same packages that are passed in, so state and packages
    /// always agree.
    /// </summary>
    private static GameAdapterRuntimeProfileResolver Resolver(
        IReadOnlyList<ActiveGameAdapterPackageV2> packages,
        IReadOnlyList<GameAdapterRepositoryV2ActivePackage>? unavailable = null) =>
        new(_ => Task.FromResult(new GameAdapterRepositoryV2ActiveSnapshot(
            new GameAdapterRepositoryV2ActiveState
            {
                Role = GameAdapterRepositoryV2ActiveState.ExpectedRole,
                CatalogUri = "https://127.0.0.1/catalog",
                CatalogSigningKeyId = new string('c', 64),
                CatalogUnsignedEnvelopeSha256 = new string('d', 64),
                Packages = packages.Select(package => package.State).ToArray()
            },
            packages,
            "active.json")
        {
            // Packages listed here are known to the active state but have no archive, which the
            // last test uses.
            Unavailable = unavailable ?? []
        }));

    [Fact]
    public async Task A_saved_profile_resolves_to_its_exact_compiled_package()
    {
        var verified = Verified();
        var saved = GameAdapterProfileV2Materializer.Materialize(
            GameAdapterPackageV2Compiler.Compile(verified),
            new GameAdapterProfileSetupV2 { ServerName = "Weekend world" });
        var resolver = Resolver([new ActiveGameAdapterPackageV2(State(verified), verified, "cache.zip")]);

        var resolved = await resolver.ResolveAsync(saved, CancellationToken.None);

        // The profile is compared through its JSON so that every field must come back unchanged.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(resolved.Profile));
        Assert.Equal(verified.ArchiveSha256, resolved.CompiledPackageV2.ArchiveSha256);
    }

    [Fact]
    public async Task A_profile_that_differs_from_its_package_or_whose_archive_is_gone_is_refused()
    {
        var verified = Verified();
        var saved = GameAdapterProfileV2Materializer.Materialize(
            GameAdapterPackageV2Compiler.Compile(verified), new GameAdapterProfileSetupV2());
        var resolver = Resolver([new ActiveGameAdapterPackageV2(State(verified), verified, "cache.zip")]);

        // Only the launch arguments change, which is enough to make the profile differ from its
        // package.
        var edited = saved with { Launch = saved.Launch with { Arguments = [LaunchArgument.Literal("-cheats")] } };
        await Assert.ThrowsAsync<InvalidDataException>(() => resolver.ResolveAsync(edited, CancellationToken.None));

        // The active package now carries another archive hash, so the profile saved from the real
        // archive no longer matches it.
        var otherArchive = verified with { ArchiveSha256 = new string('e', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Resolver([new ActiveGameAdapterPackageV2(State(otherArchive), otherArchive, "cache.zip")])
                .ResolveAsync(saved, CancellationToken.None));

        // With the package only in Unavailable, the refusal carries a marker that
        // PackageArchiveUnavailable.Is recognizes.
        var gone = await Assert.ThrowsAsync<InvalidDataException>(() =>
            Resolver([], [State(verified)]).ResolveAsync(saved, CancellationToken.None));
        Assert.True(PackageArchiveUnavailable.Is(gone));
    }
}
