using Peldedex.Core.Configuration;

namespace Peldedex.Service;

/// <summary>
/// The values one pending challenge carries for a profile's endpoint.
/// </summary>
internal sealed record TemporaryEndpointChallenge(
    Guid ProfileId,
    NetworkProtocol Protocol,
    int Port,
    string ChallengeNonce);
