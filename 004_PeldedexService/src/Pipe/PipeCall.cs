namespace Peldedex.Service.Pipe;

using System.Threading.Tasks;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;

/// <summary>A decoded envelope, the client that sent it, and the call's stop signal.</summary>
/// <param name="Request">The decoded request envelope.</param>
/// <param name="ClientKind">Which connection kind the envelope arrived on.</param>
/// <param name="CancellationToken">Fires when the connection ends or Peldedex.Service stops.</param>
/// <param name="ResponseFlushed">Receives completion or cancellation from the connection writer.</param>
internal readonly record struct PipeCall(
    PipeRequest Request,
    PipeClientKind ClientKind,
    CancellationToken CancellationToken,
    Task ResponseFlushed = null)
{
    internal Guid RequestId => Request.RequestId;

    /// <summary>
    /// Reads the payload from the envelope on every call without caching it. A missing or
    /// mismatched payload is handled by GetRequiredPayload.
    /// </summary>
    internal T Payload<T>()
    {
        return Request.GetRequiredPayload<T>();
    }
}
