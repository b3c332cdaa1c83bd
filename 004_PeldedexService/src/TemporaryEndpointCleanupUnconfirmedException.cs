namespace Peldedex.Service;

/// <summary>
/// Closing a lease's temporary endpoints was not confirmed; the profiles whose endpoints may still
/// be open are named.
/// </summary>
internal sealed class TemporaryEndpointCleanupUnconfirmedException(
    IReadOnlyList<Guid> profileIds,
    string message,
    Exception innerException) : InvalidOperationException(message, innerException)
{
    public IReadOnlyList<Guid> ProfileIds { get; } = profileIds;
}
