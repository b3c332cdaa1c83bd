/*
 * Declares immutable records for a licence-code activation request, its result carrying the
 * updated edition, the licence summary and a transfer offer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Edition;

/// <summary>
/// Callers may pass only Code; DeclineTransferOffer then defaults to null.
/// </summary>
public sealed record ActivateLicenceCodePayload(
    string Code,
    string? DeclineTransferOffer = null);

public sealed record LicenceActivationResult(
    bool Accepted,
    string Message,
    PeldedexEditionStatus Edition);

/// <summary>
/// Transfer defaults to null when no offer is given.
/// </summary>
public sealed record PeldedexLicenceSummary(
    PeldedexLicenceState State,
    DateTimeOffset? ExpiresAtUtc,
    string Message,
    PeldedexLicenceTransferOffer? Transfer = null);

public sealed record PeldedexLicenceTransferOffer(string OfferId);
