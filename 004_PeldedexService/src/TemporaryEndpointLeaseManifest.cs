namespace Peldedex.Service;

/// <summary>
/// One lease of temporary external endpoints: its id, how long the endpoints may stay open, and
/// the challenge each endpoint answers.
/// </summary>
internal sealed record TemporaryEndpointLeaseManifest(
    Guid LeaseId,
    int LeaseSeconds,
    IReadOnlyList<TemporaryEndpointChallenge> Challenges);
