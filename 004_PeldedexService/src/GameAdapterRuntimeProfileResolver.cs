/*
 * Turns a stored server profile into a runtime profile. Schema-1 profiles are checked against
 * built-in trusted kinds. Schema-2 profiles load the one retained signed adapter package whose
 * seven-field identity matches, then re-check that identity at three stages: the repository
 * pointer, the verified archive and the compiled plan. Only after that is a profile materialized,
 * and it must equal the stored one. Two further methods return a retained compiled package or its
 * metadata after the same identity check, and the metadata path also rehashes and re-encodes the
 * signed envelope. A static projection maps a package to a store page URL, from its manifest or
 * from a bundled JSON resource parsed once under strict shape, size and URL rules.
 */
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service;
/// <summary>
/// Immutable resolution result. Only the two factory methods can reach the private constructor, and
/// each sets exactly one of BuiltInPackageKind and CompiledPackageV2.
/// </summary>
internal sealed class ResolvedGameAdapterRuntimeProfile
{
    private ResolvedGameAdapterRuntimeProfile(ServerProfile profile,
        TrustedServerPackageKind? builtInPackageKind,
        CompiledGameAdapterPackageV2? compiledPackageV2, string? artworkPngBase64 = null)
    {
        Profile = profile;
        BuiltInPackageKind = builtInPackageKind;
        CompiledPackageV2 = compiledPackageV2;
        ArtworkPngBase64 = artworkPngBase64;
    }
    internal ServerProfile Profile { get; }
    internal TrustedServerPackageKind? BuiltInPackageKind { get; }
    internal CompiledGameAdapterPackageV2? CompiledPackageV2 { get; }
    internal string? ArtworkPngBase64 { get; }
    /// <summary>
    /// True only for schema-1 results, because only BuiltIn supplies a package kind.
    /// </summary>
    internal bool IsBuiltIn => BuiltInPackageKind.HasValue;
    /// <summary>
    /// Built-in profiles look up their color by package id, while v2 profiles look it up from the
    /// manifest's presentation tile color.
    /// </summary>
    internal string AccentColor => CompiledPackageV2 is null
        ? TrustedPackageColors.GetOrNeutral(Profile.Package.PackageId).CssHex
        : TrustedPackageColors.GetProjectedOrNeutral(CompiledPackageV2.Manifest.Presentation.TileColor).CssHex;

    internal static ResolvedGameAdapterRuntimeProfile BuiltIn(ServerProfile profile, TrustedServerPackageKind packageKind) =>
        new(profile, packageKind, null);
    internal static ResolvedGameAdapterRuntimeProfile PackageV2(ServerProfile profile,
        CompiledGameAdapterPackageV2 package, string? artworkPngBase64 = null) =>
        new(profile, null, package, artworkPngBase64);
}

internal sealed class GameAdapterRuntimeProfileResolver
{
    /// <summary>
    /// Loads the active package record, including its verified package, for an exact selection;
    /// used by ResolveAsync and ResolveRetainedPackageAsync.
    /// </summary>
    private readonly Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>>
        _loadExactVerified;
    /// <summary>
    /// Used only by ResolveRetainedPackageMetadataAsync; with the coordinator constructor it is the
    /// coordinator's metadata load.
    /// </summary>
    private readonly Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>>
        _loadExactMetadata;
    /// <summary>
    /// The null check sits inside the first argument, and arguments are evaluated left to right, so
    /// the second method group is only read from a non-null coordinator.
    /// </summary>
    internal GameAdapterRuntimeProfileResolver(GameAdapterRepositoryV2ActivationCoordinator activationCoordinator)
        : this(
            (activationCoordinator ?? throw new ArgumentNullException(nameof(activationCoordinator))).LoadExactRetainedPackageAsync,
            activationCoordinator.LoadExactRetainedMetadataAsync)
    { }
    private GameAdapterRuntimeProfileResolver(
        Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>>
            loadExactVerified,
        Func<ExactGameAdapterPackageV2Selection, CancellationToken, Task<ActiveGameAdapterPackageV2>>
            loadExactMetadata)
    {
        _loadExactVerified = loadExactVerified;
        _loadExactMetadata = loadExactMetadata;
    }
    /// <summary>
    /// Both delegates are built from the same snapshot loader, so verified and metadata lookups
    /// select from the same kind of reverified snapshot.
    /// </summary>
    internal GameAdapterRuntimeProfileResolver(
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> loadReverifiedActive)
        : this(CreateSnapshotSelector(loadReverifiedActive), CreateSnapshotSelector(loadReverifiedActive)) { }
    private static Func<ExactGameAdapterPackageV2Selection, CancellationToken,
        Task<ActiveGameAdapterPackageV2>> CreateSnapshotSelector(
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> loadReverifiedActive)
    {
        ArgumentNullException.ThrowIfNull(loadReverifiedActive);
        // Each call reloads the snapshot. Take(2) is enough to tell none, one and several matches
        // apart; with three matching packages the array holds 2 and the duplicate message is
        // thrown.
        return async (selection, token) =>
        {
            var matches = (await loadReverifiedActive(token).ConfigureAwait(false)
                ?? throw new InvalidDataException("The reverified adapter repository snapshot is absent."))
                .Packages.Where(package => selection.Matches(package.State)).Take(2).ToArray();
            if (matches.Length != 1)
            {
                throw new InvalidDataException(matches.Length == 0
                    ? "The profile's exact signed adapter archive is not retained in the active repository snapshot."
                    : "The active repository snapshot contains a duplicated signed adapter identity.");
            }
            return matches[0];
        };
    }

    internal async Task<ResolvedGameAdapterRuntimeProfile> ResolveAsync(ServerProfile profile,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Validation runs before any schema branch, so both paths work on a profile that has
        // already passed the general rules.
        ServerProfileValidator.ValidateAndThrow(profile);
        // Schema 1 never touches the repository; its kind comes from TrustedServerProfile.Validate
        // alone.
        if (profile.SchemaVersion == 1)
        {
            var trustedKind = TrustedServerProfile.Validate(profile);
            return ResolvedGameAdapterRuntimeProfile.BuiltIn(profile, trustedKind);
        }
        // Any other schema, or schema 2 without an adapter identity, is rejected; the pattern also
        // binds identity as non-null for the code below.
        if (profile.SchemaVersion != 2 ||
            profile.AdapterPackageV2 is not { } identity)
        {
            throw new InvalidDataException("The server profile does not have a supported runtime adapter identity.");
        }

        // The selection combines package id and version from the profile with the five signed
        // identity fields.
        var active = await _loadExactVerified(
            Selection(profile.Package.PackageId, profile.Package.PackageVersion, identity), cancellationToken)
            .ConfigureAwait(false);
        // Each of the three stage checks compares the same seven fields, so a mismatch is reported
        // with the message of the stage where it first appears.
        if (!MatchesProfileIdentity(active.State, profile, identity))
        {
            throw new InvalidDataException("The selected signed adapter pointer does not match the profile's complete identity.");
        }
        // A pointer can match while carrying no verified package, which is why this null case is
        // checked separately.
        var verified = active.VerifiedPackage ?? throw new InvalidDataException(
            "The active adapter archive has no verified package projection.");
        // The verified overload also requires IsCompatible and IsExactReplay, not only equal
        // identity fields.
        if (!MatchesProfileIdentity(verified, profile, identity))
        {
            throw new InvalidDataException("The reverified adapter archive does not match the server profile's exact signed identity.");
        }
        var compiled = GameAdapterPackageV2Compiler.Compile(verified);
        if (!MatchesProfileIdentity(compiled, profile, identity))
        {
            throw new InvalidDataException("The compiled adapter plan does not match the server profile's exact signed identity.");
        }
        // Rebuilds a profile from the compiled plan plus the stored profile's id, game settings,
        // ports and firewall flags.
        var materialized = GameAdapterProfileV2Materializer.Materialize(compiled, new GameAdapterProfileSetupV2
        {
            ProfileId = profile.Id, Settings = profile.GameSettings, Ports = profile.Network.Ports,
            ManageWindowsFirewall = profile.ManageWindowsFirewall,
            AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile,
        });
        // The stored profile must equal the rebuilt one; the rebuilt instance, not the stored one,
        // is what the result carries.
        TrustedProfileEquality.Ensure(profile, materialized, "signed schema-v2 adapter");
        // Artwork is taken from the active record and passed through unchanged.
        return ResolvedGameAdapterRuntimeProfile.PackageV2(materialized, compiled, active.ArtworkPngBase64);
    }

    /// <summary>
    /// Needs no server profile: package id, version and identity come straight from the caller.
    /// </summary>
    internal async Task<CompiledGameAdapterPackageV2> ResolveRetainedPackageAsync(
        string packageId, string packageVersion,
        GameAdapterProfileV2Identity identity, CancellationToken token)
    {
        var selection = Selection(packageId, packageVersion, identity);
        var active = await _loadExactVerified(selection, token).ConfigureAwait(false);
        // The returned pointer is checked again against the selection it was loaded with before
        // its package is compiled.
        if (!selection.Matches(active.State))
        {
            throw new InvalidDataException("The exact retained binary-owner pointer differs from its complete signed identity.");
        }
        var compiled = GameAdapterPackageV2Compiler.Compile(active.VerifiedPackage);
        // C# string != compares by value, ordinally, so this condition matches the Ordinal
        // comparisons in MatchesProfileIdentity.
        if (!compiled.IsExactReplay ||
            compiled.Manifest.PackageId != packageId || compiled.Manifest.PackageVersion != packageVersion ||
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
        string packageId, string packageVersion, GameAdapterProfileV2Identity identity, CancellationToken token)
    {
        // Checked here because Selection dereferences identity before any loader runs.
        ArgumentNullException.ThrowIfNull(identity);
        var selection = Selection(packageId, packageVersion, identity);
        var active = await _loadExactMetadata(selection, token).ConfigureAwait(false);
        var verified = active.VerifiedPackage;
        // Short-circuiting puts the null tests of verified and Manifest ahead of every member
        // access on them.
        if (!selection.Matches(active.State) || verified is null || verified.Manifest is null ||
            !verified.IsExactReplay || verified.Manifest.PackageId != packageId ||
            verified.Manifest.PackageVersion != packageVersion || verified.Manifest.PublisherId != identity.PublisherId ||
            verified.SigningKeyId != identity.SigningKeyId || verified.Manifest.Sequence != identity.Sequence ||
            verified.UnsignedEnvelopeSha256 != identity.UnsignedEnvelopeSha256 ||
            verified.ArchiveSha256 != identity.ArchiveSha256)
        {
            throw new InvalidDataException("The retained metadata archive does not match its complete signed identity.");
        }
        // The envelope bytes must be non-empty, hash as lowercase hex to the identity digest, and
        // equal byte for byte a fresh canonical encoding of the current manifest and key id. A
        // manifest object changed after verification fails this. Because the hash is lowercase, an
        // identity digest written in uppercase never matches.
        var unsigned = verified.SignedUnsignedEnvelope;
        if (unsigned is not { Length: > 0 } ||
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(unsigned)) !=
                identity.UnsignedEnvelopeSha256 ||
            !unsigned.AsSpan().SequenceEqual(GameAdapterPackageV2Codec.WriteCanonicalUnsignedEnvelope(
                verified.Manifest, verified.SigningKeyId)))
        {
            throw new InvalidDataException("The retained metadata graph changed after its signed envelope was verified.");
        }
        return verified;
    }

    /// <summary>
    /// Copies the seven identity fields in the order the selection constructor takes them.
    /// </summary>
    private static ExactGameAdapterPackageV2Selection Selection(string packageId, string packageVersion,
        GameAdapterProfileV2Identity identity) => new(packageId, packageVersion, identity.PublisherId,
            identity.SigningKeyId, identity.Sequence, identity.UnsignedEnvelopeSha256, identity.ArchiveSha256);

    /// <summary>
    /// All three overloads compare strings ordinally, so differences in case or culture always
    /// count as a mismatch.
    /// </summary>
    private static bool MatchesProfileIdentity(GameAdapterRepositoryV2ActivePackage active,
        ServerProfile profile, GameAdapterProfileV2Identity identity) =>
        string.Equals(active.PackageId, profile.Package.PackageId, StringComparison.Ordinal) &&
        string.Equals(active.PublisherId, identity.PublisherId, StringComparison.Ordinal) &&
        string.Equals(active.SigningKeyId, identity.SigningKeyId, StringComparison.Ordinal) &&
        active.Sequence == identity.Sequence &&
        string.Equals(active.UnsignedEnvelopeSha256, identity.UnsignedEnvelopeSha256, StringComparison.Ordinal) &&
        string.Equals(active.ArchiveSha256, identity.ArchiveSha256, StringComparison.Ordinal) &&
        string.Equals(active.PackageVersion, profile.Package.PackageVersion, StringComparison.Ordinal);

    private static bool MatchesProfileIdentity(VerifiedGameAdapterPackageV2 verified, ServerProfile profile,
        GameAdapterProfileV2Identity identity) =>
        verified.IsCompatible && verified.IsExactReplay &&
        string.Equals(verified.Manifest.PackageId, profile.Package.PackageId, StringComparison.Ordinal) &&
        string.Equals(verified.Manifest.PublisherId, identity.PublisherId, StringComparison.Ordinal) &&
        string.Equals(verified.SigningKeyId, identity.SigningKeyId, StringComparison.Ordinal) &&
        verified.Manifest.Sequence == identity.Sequence &&
        string.Equals(verified.UnsignedEnvelopeSha256, identity.UnsignedEnvelopeSha256, StringComparison.Ordinal) &&
        string.Equals(verified.ArchiveSha256, identity.ArchiveSha256, StringComparison.Ordinal) &&
        string.Equals(verified.Manifest.PackageVersion, profile.Package.PackageVersion, StringComparison.Ordinal);

    private static bool MatchesProfileIdentity(CompiledGameAdapterPackageV2 compiled, ServerProfile profile,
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

internal static class GameAdapterStoreUrlProjection
{
    /// <summary>
    /// Every provenance Source must begin with this prefix; the text after it must start with the
    /// numeric app id and a slash.
    /// </summary>
    private const string SteamAssetPrefix = "https://shared.akamai.steamstatic.com/store_item_assets/steam/apps/";

    /// <summary>
    /// Lazy defers reading the resource to the first lookup. Its default thread-safe mode runs
    /// ReadBundled once, and an exception it throws is cached and rethrown on later accesses.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Bundled =
        new(ReadBundled);

    internal static string? FromVerifiedPackage(CompiledGameAdapterPackageV2 package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // A store URL in the package manifest wins. Otherwise only packages with the
        // "peldedex-official" publisher fall back to the bundled mapping; any other publisher gets
        // null.
        return package.Manifest.Presentation.StoreUrl ??
            (package.Manifest.PublisherId == "peldedex-official"
                ? FromTrustedApplicationResource(package.Manifest.PackageId) : null);
    }

    /// <summary>
    /// An invalid package id short-circuits before Bundled.Value, so such ids never cause the
    /// resource to load.
    /// </summary>
    internal static string? FromTrustedApplicationResource(string packageId) =>
        IsPackageId(packageId) && Bundled.Value.TryGetValue(packageId, out var url) ? url : null;

    private static IReadOnlyDictionary<string, string> ReadBundled()
    {
        using var stream = typeof(GameAdapterStoreUrlProjection).Assembly.GetManifestResourceStream(
            "Peldedex.Artwork.Provenance.json")
            ?? throw new InvalidDataException("The trusted artwork provenance resource is absent.");
        // Bounding the length before allocating also keeps the cast to int in range.
        if (stream.Length is < 2 or > 16384) throw new InvalidDataException("The trusted artwork provenance exceeds its bound.");
        var bytes = new byte[(int)stream.Length];
        stream.ReadExactly(bytes);
        return ReadProvenance(bytes);
    }

    /// <summary>
    /// The same size bound is repeated because this method can be called directly with any byte
    /// array.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> ReadProvenance(byte[] bytes)
    {
        if (bytes.Length is < 2 or > 16384)
        {
            throw new InvalidDataException("The artwork provenance exceeds its bound.");
        }
        // A depth of 4 leaves room for the expected array of flat objects with scalar values.
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
        // At most 32 rows are accepted.
        if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() > 32)
        {
            throw new InvalidDataException("The artwork provenance inventory is unsupported.");
        }
        var mapping = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var row in document.RootElement.EnumerateArray())
        {
            // Taken together, the three checks (count equals six, distinct names equal six, every
            // name is allowed) reject missing, extra and repeated properties.
            string[] names = ["Package", "StoreName", "Source", "IconSha256", "Bytes", "Rights"];
            if (row.ValueKind != JsonValueKind.Object ||
                row.EnumerateObject().Count() != names.Length ||
                row.EnumerateObject().Select(property => property.Name).Distinct(StringComparer.Ordinal).Count() !=
                    names.Length || row.EnumerateObject().Any(property => !names.Contains(property.Name, StringComparer.Ordinal)))
            {
                throw new InvalidDataException("The artwork provenance row shape is unsupported.");
            }
            var package = row.GetProperty("Package").GetString();
            var source = row.GetProperty("Source").GetString();
            // StoreName may be up to 128 characters, Rights up to 256 and Source up to 512. Bytes
            // must be 1 to 32768. IconSha256 must be exactly 64 lowercase hex digits. Source must
            // also parse as an absolute URI with no user info and no fragment.
            if (!IsPackageId(package) || !BoundedText(row.GetProperty("StoreName").GetString(), 128) || !BoundedText(
                    row.GetProperty("Rights").GetString(), 256) ||
                source is null || !BoundedText(source, 512) ||
                !source.StartsWith(SteamAssetPrefix, StringComparison.Ordinal) ||
                !Uri.TryCreate(source, UriKind.Absolute, out var assetUri) ||
                assetUri.UserInfo.Length != 0 || assetUri.Fragment.Length != 0 ||
                !row.GetProperty("Bytes").TryGetInt32(out var size) || size is < 1 or > 32768 ||
                row.GetProperty("IconSha256").GetString() is not { Length: 64 } digest ||
                digest.Any(character => !((character is >= '0' and <= '9')
                    || (character is >= 'a' and <= 'f'))))
            {
                throw new InvalidDataException("The trusted artwork provenance row is invalid.");
            }
            // Worked example: a Source of the prefix plus "1234/header.jpg" gives assetPath
            // "1234/header.jpg", slash 4, appId "1234", and maps to the store URL ending
            // "/app/1234/". A Source with no slash after the id gives slash -1 and an empty appId,
            // which is rejected.
            var assetPath = source[SteamAssetPrefix.Length..];
            var slash = assetPath.IndexOf('/');
            var appId = slash > 0 ? assetPath[..slash] : string.Empty;
            // Leading zeros, non-digits, values that do not fit uint, and zero are all rejected.
            // The AbsolutePath check compares the normalized path, so something like
            // "1234/../5678/x" collapses to app 5678 and fails. TryAdd rejects a second row for
            // the same package.
            if (appId.Length == 0 || appId[0] == '0' || appId.Any(character => character is not (>= '0' and <= '9')) ||
                !uint.TryParse(appId, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var numericAppId) ||
                numericAppId == 0 ||
                !assetUri.AbsolutePath.StartsWith("/store_item_assets/steam/apps/" + appId + "/", StringComparison.Ordinal) ||
                !mapping.TryAdd(package!, "https://store.steampowered.com/app/" + appId + "/"))
            {
                throw new InvalidDataException("The artwork provenance client identity is invalid or duplicated.");
            }
        }
        return mapping;
    }
    /// <summary>
    /// A package id is 1 to 64 characters: a lowercase letter first, then lowercase letters, digits
    /// or hyphens.
    /// </summary>
    private static bool IsPackageId(string? value) =>
        !string.IsNullOrEmpty(value) && value.Length <= 64 && value[0] is >= 'a' and <= 'z' &&
        value.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
    /// <summary>
    /// Requires at least one non-whitespace character, at most maximum characters, and no control
    /// characters.
    /// </summary>
    private static bool BoundedText(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);
}
