/*
 * Turns a server profile's pinned signed adapter identity into a runtime profile, and separately
 * returns retained packages or their metadata by the same kind of exact identity. With the
 * internal constructor, both loader delegates select from a freshly loaded reverified repository
 * snapshot on every call. ResolveAsync validates the profile, loads the one matching package, and
 * checks the identity at three stages: the repository pointer, the verified projection and the
 * compiled plan. It then materializes the plan with the profile's saved settings and checks the
 * result against the stored profile. The retained variants skip materialization, and the metadata
 * variant also rechecks the signed envelope bytes.
 */
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Service.Packages;

namespace Peldedex.Service.GameAdapters;

internal sealed partial class GameAdapterRuntimeProfileResolver
{
    /// <summary>
    /// Used by ResolveAsync and ResolveRetainedPackageAsync; it returns exactly one package
    /// matching the selection or throws.
    /// </summary>
    private readonly Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>> _loadExactVerified;
    /// <summary>
    /// Used by ResolveRetainedPackageMetadataAsync; it has the same signature, so tests or other
    /// constructors can supply a different selection strategy.
    /// </summary>
    private readonly Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>> _loadExactMetadata;

    private GameAdapterRuntimeProfileResolver(
        Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>> loadExactVerified,
        Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>> loadExactMetadata)
    {
        _loadExactVerified = loadExactVerified;
        _loadExactMetadata = loadExactMetadata;
    }

    /// <summary>
    /// Both delegates come from the same snapshot loader, so each resolution reloads the snapshot
    /// and nothing is cached between calls.
    /// </summary>
    internal GameAdapterRuntimeProfileResolver(
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> loadReverifiedActive)
        : this(
            CreateSnapshotSelector(loadReverifiedActive),
            CreateSnapshotSelector(loadReverifiedActive))
    {
    }

    private static Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>> CreateSnapshotSelector(
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> loadReverifiedActive)
    {
        // Runs when the object is constructed, so a null loader fails at construction rather than
        // on first resolution.
        ArgumentNullException.ThrowIfNull(loadReverifiedActive);

        return async (selection, token) =>
        {
            // A null snapshot counts as corrupt data, not as "no packages".
            var snapshot = await loadReverifiedActive(token).ConfigureAwait(false)
                ?? throw new InvalidDataException("The reverified adapter repository snapshot is absent.");
            // Take(2) is enough to tell zero, one and many apart, and it stops scanning after a
            // second match.
            var exact = snapshot.Packages
                .Where(package => selection.Matches(package.State))
                .Take(2)
                .ToArray();
            // Unavailable only wins when nothing retained matches: if a selection appears in both
            // lists, the retained package is returned.
            if (exact.Length == 0 && snapshot.Unavailable.Any(selection.Matches))
            {
                throw PackageArchiveUnavailable.Create();
            }

            // Zero matches and duplicate matches both fail, and the message is chosen by the
            // count.
            if (exact.Length != 1)
            {
                throw new InvalidDataException(exact.Length == 0
                    ? "The profile's exact signed adapter archive is not retained in the active repository snapshot."
                    : "The active repository snapshot contains a duplicated signed adapter identity.");
            }

            return exact[0];
        };
    }

    internal async Task<ResolvedGameAdapterRuntimeProfile> ResolveAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Validation runs before the schema check, so an invalid v2 profile reports the
        // validator's error first.
        ServerProfileValidator.ValidateAndThrow(profile);
        // The pattern both rejects a null AdapterPackageV2 and binds it as identity for the rest
        // of the method.
        if (profile.SchemaVersion != 2 ||
            profile.AdapterPackageV2 is not { } identity)
        {
            throw new InvalidDataException("The server profile does not have a supported runtime adapter identity.");
        }

        // Package id and version come from the profile, and publisher, key, sequence and both
        // hashes come from the identity.
        var exact = await _loadExactVerified(Selection(profile.Package.PackageId, profile.Package.PackageVersion, identity),
                cancellationToken)
            .ConfigureAwait(false);
        // Rechecks the returned pointer with ordinal comparisons, independently of how the
        // selector matched it.
        if (!MatchesProfileIdentity(exact.State, profile, identity))
        {
            throw new InvalidDataException("The selected signed adapter pointer does not match the profile's complete identity.");
        }

        var verified = exact.VerifiedPackage
            ?? throw new InvalidDataException("The active adapter archive has no verified package projection.");
        // Besides the seven identity fields, this overload requires IsCompatible and
        // IsExactReplay.
        if (!MatchesProfileIdentity(verified, profile, identity))
        {
            throw new InvalidDataException("The reverified adapter archive does not match the server profile's exact signed identity.");
        }

        // The install copy is applied before the identity check, so the check covers the plan that
        // is actually used.
        var compiled = GameAdapterPackageV2Compiler.Compile(verified).ForInstallCopy(profile.InstallCopy);
        if (!MatchesProfileIdentity(compiled, profile, identity))
        {
            throw new InvalidDataException("The compiled adapter plan does not match the server profile's exact signed identity.");
        }

        // The materialized profile is built from the compiled plan plus the profile's own id,
        // names, settings, ports and firewall choices.
        var materialized = GameAdapterProfileV2Materializer.Materialize(compiled, new GameAdapterProfileSetupV2
        {
            AcceptValuesSavedBeforeCurrentRules = true,
            ProfileId = profile.Id,
            ServerName = GameAdapterProfileSetupV2.ServerNameOf(profile),
            RouterNameBasis = profile.RouterNameBasis,
            Settings = profile.GameSettings,
            Ports = profile.Network.Ports,
            ManageWindowsFirewall = profile.ManageWindowsFirewall,
            AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile
        });
        // The rebuilt profile is compared with the stored profile before anything is returned.
        TrustedProfileEquality.Ensure(profile, materialized, "signed schema-v2 adapter");
        // The artwork comes from the repository pointer, not from the compiled plan.
        return ResolvedGameAdapterRuntimeProfile.PackageV2(materialized, compiled, exact.ArtworkPngBase64);
    }

    /// <summary>
    /// Takes the identity parts directly instead of a profile, and applies no install copy,
    /// materialization or compatibility check.
    /// </summary>
    internal async Task<CompiledGameAdapterPackageV2> ResolveRetainedPackageAsync(
        string packageId,
        string packageVersion,
        GameAdapterProfileV2Identity identity,
        CancellationToken token)
    {
        var selection = Selection(packageId, packageVersion, identity);
        var exact = await _loadExactVerified(selection, token).ConfigureAwait(false);
        // The same selection used for loading is used to verify the returned pointer state.
        if (!selection.Matches(exact.State))
        {
            throw new InvalidDataException("The exact retained binary-owner pointer differs from its complete signed identity.");
        }

        var compiled = GameAdapterPackageV2Compiler.Compile(exact.VerifiedPackage);
        // String != is ordinal in C#, so this matches the ordinal comparisons in
        // MatchesProfileIdentity.
        if (!compiled.IsExactReplay ||
            compiled.Manifest.PackageId != packageId ||
            compiled.Manifest.PackageVersion != packageVersion ||
            compiled.Manifest.PublisherId != identity.PublisherId ||
            compiled.SigningKeyId != identity.SigningKeyId ||
            compiled.Manifest.Sequence != identity.Sequence ||
            compiled.UnsignedEnvelopeSha256 != identity.UnsignedEnvelopeSha256 ||
            compiled.ArchiveSha256 != identity.ArchiveSha256)
        {
            throw new InvalidDataException("The retained binary-owner archive does not match its complete signed identity.");
        }

        return compiled;
    }

    internal async Task<VerifiedGameAdapterPackageV2> ResolveRetainedPackageMetadataAsync(
        string packageId,
        string packageVersion,
        GameAdapterProfileV2Identity identity,
        CancellationToken token)
    {
        // Checked here because Selection dereferences identity.
        ArgumentNullException.ThrowIfNull(identity);
        var selection = Selection(packageId, packageVersion, identity);
        var exact = await _loadExactMetadata(selection, token).ConfigureAwait(false);
        var verified = exact.VerifiedPackage;
        // The null checks come first in the chain, so short-circuiting stops before Manifest or
        // its fields are read.
        if (!selection.Matches(exact.State) || verified is null || verified.Manifest is null || !verified.IsExactReplay ||
            verified.Manifest.PackageId != packageId ||
            verified.Manifest.PackageVersion != packageVersion ||
            verified.Manifest.PublisherId != identity.PublisherId ||
            verified.SigningKeyId != identity.SigningKeyId ||
            verified.Manifest.Sequence != identity.Sequence ||
            verified.UnsignedEnvelopeSha256 != identity.UnsignedEnvelopeSha256 ||
            verified.ArchiveSha256 != identity.ArchiveSha256)
        {
            throw new InvalidDataException("The retained metadata archive does not match its complete signed identity.");
        }
        // Hashes the retained envelope bytes and requires the lowercase hex SHA-256 to equal the
        // identity's envelope hash; null or empty bytes fail first.
        var signed = verified.SignedUnsignedEnvelope;
        // The manifest and key id are also re-encoded canonically and must equal the signed bytes
        // byte for byte, which detects a manifest object that differs from the envelope it was
        // verified against.
        if (signed is null || signed.Length == 0 || Convert.ToHexStringLower(SHA256.HashData(signed)) !=
                identity.UnsignedEnvelopeSha256 ||
            !GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(verified.Manifest, verified.SigningKeyId).AsSpan()
                .SequenceEqual(signed))
        {
            throw new InvalidDataException("The retained metadata graph changed after its signed envelope was verified.");
        }

        return verified;
    }

    /// <summary>
    /// Combines caller-supplied package id and version with the five signed fields from identity.
    /// </summary>
    private static ExactGameAdapterPackageV2Selection Selection(
        string packageId,
        string packageVersion,
        GameAdapterProfileV2Identity identity) =>
        new(
            packageId,
            packageVersion,
            identity.PublisherId,
            identity.SigningKeyId,
            identity.Sequence,
            identity.UnsignedEnvelopeSha256,
            identity.ArchiveSha256);

    /// <summary>
    /// Checks the repository pointer: all seven fields must match, with strings compared ordinally.
    /// </summary>
    private static bool MatchesProfileIdentity(
        GameAdapterRepositoryV2ActivePackage active,
        ServerProfile profile,
        GameAdapterProfileV2Identity identity) =>
        string.Equals(active.PackageId, profile.Package.PackageId, StringComparison.Ordinal) &&
        string.Equals(active.PublisherId, identity.PublisherId, StringComparison.Ordinal) &&
        string.Equals(active.SigningKeyId, identity.SigningKeyId, StringComparison.Ordinal) &&
        active.Sequence == identity.Sequence &&
        string.Equals(active.UnsignedEnvelopeSha256, identity.UnsignedEnvelopeSha256, StringComparison.Ordinal) &&
        string.Equals(active.ArchiveSha256, identity.ArchiveSha256, StringComparison.Ordinal) &&
        string.Equals(active.PackageVersion, profile.Package.PackageVersion, StringComparison.Ordinal);

    /// <summary>
    /// Checks the verified projection: the same seven fields, plus IsCompatible and IsExactReplay
    /// must both be true.
    /// </summary>
    private static bool MatchesProfileIdentity(
        VerifiedGameAdapterPackageV2 verified,
        ServerProfile profile,
        GameAdapterProfileV2Identity identity) =>
        verified.IsCompatible &&
        verified.IsExactReplay &&
        string.Equals(verified.Manifest.PackageId, profile.Package.PackageId, StringComparison.Ordinal) &&
        string.Equals(verified.Manifest.PublisherId, identity.PublisherId, StringComparison.Ordinal) &&
        string.Equals(verified.SigningKeyId, identity.SigningKeyId, StringComparison.Ordinal) &&
        verified.Manifest.Sequence == identity.Sequence &&
        string.Equals(verified.UnsignedEnvelopeSha256, identity.UnsignedEnvelopeSha256, StringComparison.Ordinal) &&
        string.Equals(verified.ArchiveSha256, identity.ArchiveSha256, StringComparison.Ordinal) &&
        string.Equals(verified.Manifest.PackageVersion, profile.Package.PackageVersion, StringComparison.Ordinal);

    /// <summary>
    /// Checks the compiled plan: the same seven fields plus IsExactReplay, with no compatibility
    /// flag on this type.
    /// </summary>
    private static bool MatchesProfileIdentity(
        CompiledGameAdapterPackageV2 compiled,
        ServerProfile profile,
        GameAdapterProfileV2Identity identity) =>
        compiled.IsExactReplay &&
        string.Equals(compiled.Manifest.PackageId, profile.Package.PackageId, StringComparison.Ordinal) &&
        string.Equals(compiled.Manifest.PublisherId, identity.PublisherId, StringComparison.Ordinal) &&
        string.Equals(compiled.SigningKeyId, identity.SigningKeyId, StringComparison.Ordinal) &&
        compiled.Manifest.Sequence == identity.Sequence &&
        string.Equals(compiled.UnsignedEnvelopeSha256, identity.UnsignedEnvelopeSha256, StringComparison.Ordinal) &&
        string.Equals(compiled.ArchiveSha256, identity.ArchiveSha256, StringComparison.Ordinal) &&
        string.Equals(compiled.Manifest.PackageVersion, profile.Package.PackageVersion, StringComparison.Ordinal);
}
