namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The answer to whether this PC may manage a router family: allowed, or the refusal with the
/// family the licence already holds and when to ask again.
/// </summary>
internal sealed record RouterEntitlement(
    RouterEntitlementState State,
    string Family,
    string? HeldFamily,
    DateTimeOffset? RetryAfterUtc)
{
    internal bool IsAllowed => State == RouterEntitlementState.Allowed;
}
