/*
 * Carries the HTTP status code of a Portal update request that the remote host rejected.
 */
namespace Peldedex.Service;

internal sealed class RemotePortalUpdateHttpFailureException : Exception
{
    public RemotePortalUpdateHttpFailureException(int statusCode)
        : base("The remote host rejected the Portal update without a valid installer response.")
    {
        StatusCode = statusCode;
    }

    internal int StatusCode { get; }
}
