namespace Peldedex.Service;

/// <summary>
/// Reply to revoking a confirmed link. Only "revoked" lets the local credentials be erased.
/// </summary>
internal sealed record FeedbackRevokedResponse
{
    public required string State { get; init; }
}
