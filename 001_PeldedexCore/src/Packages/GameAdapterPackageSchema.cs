using System.Text.Json;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterPrerequisiteDefinition
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public GameAdapterPrerequisiteKind Kind { get; init; }

    /// <summary>
    /// Logical prerequisite path normalized from the package manifest. It is
    /// never interpreted as executable code by the generic adapter runtime.
    /// </summary>
    public required string PathOrFileName { get; init; }

    public string? RequiredAuthenticodePublisher { get; init; }

    /// <summary>
    /// User-facing setup guidance. Automatic execution is deliberately not
    /// supported; the user must install and make this requirement true before
    /// mod changes are applied.
    /// </summary>
    public required string FailureMessage { get; init; }
}

public sealed record GameAdapterPackageFile
{
    public required string Path { get; init; }

    public required string MediaType { get; init; }

    /// <summary>
    /// Not required, so an omitted length deserializes as 0.
    /// </summary>
    public long Length { get; init; }

    public required string Sha256 { get; init; }
}

/// <summary>
/// One accepted signed version of a package, bound to its exact unsigned envelope hash.
/// </summary>
public sealed record GameAdapterPackageV2Acceptance
{
    public required string PackageId { get; init; }

    public required string PublisherId { get; init; }

    public required string SigningKeyId { get; init; }

    public required string PackageVersion { get; init; }

    /// <summary>
    /// Not required, so a missing value deserializes as 0.
    /// </summary>
    public long Sequence { get; init; }

    /// <summary>SHA-256 of the canonical protected envelope without signatures.</summary>
    public required string UnsignedEnvelopeSha256 { get; init; }
}

/// <summary>
/// Holds the outcome of install-time verification; SignedUnsignedEnvelope defaults to an empty
/// array, never null, when not set.
/// </summary>
public sealed record VerifiedGameAdapterPackageV2
{
    public required GameAdapterPackageV2Manifest Manifest { get; init; }

    public required string SigningKeyId { get; init; }

    public required string UnsignedEnvelopeSha256 { get; init; }

    /// <summary>
    /// Protected package state actually chosen by final install-time signature
    /// verification. Durable code must store this exact PAE, not a signer's
    /// parsed fields or a normalized representation.
    /// </summary>
    public byte[] SignedUnsignedEnvelope { get; init; } = [];

    public required string ArchiveSha256 { get; init; }

    public bool IsCompatible { get; init; }

    public bool IsExactReplay { get; init; }
}

public sealed record GameAdapterStallRuleDefinition
{
    public required string Id { get; init; }

    /// <summary>
    /// When null, this key is left out of written JSON instead of being written as null; the same
    /// applies to Literal and ProbeId.
    /// </summary>
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? SourceRelativePath { get; init; }

    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? Literal { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>
    /// These thresholds are not required, so any omitted from the JSON read as 0; no range check is
    /// made in this record.
    /// </summary>
    public int WindowMinutes { get; init; }

    public int WarnAtCount { get; init; }

    public int SustainMinutes { get; init; }

    public int ClearBelowCount { get; init; }

    public int ClearAfterMinutes { get; init; }

    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public string? ProbeId { get; init; }
}
