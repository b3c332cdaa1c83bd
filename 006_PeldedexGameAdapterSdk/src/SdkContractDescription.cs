namespace Peldedex.GameAdapterSdk;


using Peldedex.Core.Packages;

/// <summary>
/// Describes the handoff contract: its versions, signing algorithm, verification flags, vocabulary,
/// numeric bounds, features and caveats.
/// </summary>
internal sealed record SdkContractDescription(
    int ContractVersion,
    int PackageSchemaVersion,
    string PackageType,
    string SigningAlgorithm,
    bool SupportsRegistryChanges,
    bool SupportsGameDownloads,
    bool SupportsServiceVerification,
    bool SupportsRuntimeRegistration,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Vocabulary,
    IReadOnlyDictionary<string, long> PackageBounds,
    IReadOnlyDictionary<string, long> SelectedValidatorBounds,
    IReadOnlyList<SdkContractFeature> Features,
    IReadOnlyList<string> Caveats);

/// <summary>
/// One feature row: name, availability class, the lowest host version that accepts it (null where
/// no floor is declared) and the usage text for authors.
/// </summary>
internal sealed record SdkContractFeature(
    string Name,
    string Availability,
    string? MinimumHostVersion,
    string Constraints);
