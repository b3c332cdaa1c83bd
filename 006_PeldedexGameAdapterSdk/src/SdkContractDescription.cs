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
    bool FullJsonSchema,
    bool SignatureVerified,
    bool ReleaseCertified,
    bool AcceptanceVerifiedByTool,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Vocabulary,
    IReadOnlyDictionary<string, long> PackageBounds,
    IReadOnlyDictionary<string, long> SelectedValidatorBounds,
    IReadOnlyList<SdkContractFeature> Features,
    IReadOnlyList<string> Caveats);
