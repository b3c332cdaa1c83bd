/*
 * Describes one router package as an immutable record with init-only properties. Required members
 * must be set when it is created, and SchemaVersion defaults to 1 and Scheme to "http" when they
 * are not given. The attributes below leave HttpFallback out of the output when it is false and
 * the alternative tables out when they are null, while Reservations and Guidance have no such
 * attribute.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

public sealed record RouterPackage
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string PackageId { get; init; }
    public string? Family { get; init; }
    public required int Revision { get; init; }
    public required DateTimeOffset PublishedAtUtc { get; init; }
    public required string MinimumPeldedexVersion { get; init; }
    public required string DisplayName { get; init; }
    public required string ShortName { get; init; }
    public string Scheme { get; init; } = "http";
    public int? Port { get; init; }
    /// <summary>
    /// Left out of the JSON when false, so packages without a fallback serialize without this
    /// property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HttpFallback { get; init; }
    public required RouterPackageLevel Level { get; init; }
    public required IReadOnlyList<RouterPackageEvidence> Evidence { get; init; }
    public required RouterPackageSession Session { get; init; }
    public required RouterPackageDetect Detect { get; init; }
    public required IReadOnlyList<RouterPackageForwardTable> Forwards { get; init; }
    /// <summary>
    /// Null for a router whose address reservations Peldedex does not set.
    /// </summary>
    public RouterPackageReservationTable? Reservations { get; init; }
    /// <summary>
    /// Unlike Reservations above, this is left out of the output entirely when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RouterPackageReservationTable? AlternativeReservations { get; init; }
    /// <summary>
    /// Null for a router Peldedex signs in to and changes.
    /// </summary>
    public RouterPackageGuidance? Guidance { get; init; }
    /// <summary>
    /// Written only when present; a null value produces no AfterSave property.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RouterPackageAfterSave? AfterSave { get; init; }
}
