using Peldedex.Core.Configuration;

namespace Peldedex.Service;

/// <summary>
/// The values one pending challenge carries for a profile's endpoint. The endpoint answers
/// <see cref="ChallengeNonce"/> with <see cref="ExpectedReplyNonce"/> when one is set, else with the
/// nonce itself.
/// </summary>
internal sealed record TemporaryEndpointChallenge(
    Guid ProfileId,
    NetworkProtocol Protocol,
    int Port,
    string ChallengeNonce,
    string? ExpectedReplyNonce = null)
{
    /// <summary>The firewall rule-set generation the challenge is made under; this build's is 3.</summary>
    public int RuleSetVersion { get; init; } = 3;
}
