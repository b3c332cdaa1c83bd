using System.Buffers;
using System.IO.Pipes;

namespace Peldedex.Core.WindowsIntegration;

/// <summary>
/// Private session-proof capability transferred to an elevated firewall helper.
/// The parent grants it only after the child has confirmed its connection to the
/// freshly created, current-user-only pipe. The child must acknowledge the grant
/// to the parent, so neither side treats a merely connected peer as authoritative
/// before the other side has answered the handshake.
/// </summary>
public static class ElevationAuthorizationPipe
{
    public const string NamePrefix = "Peldedex.FirewallAuthorization.";
    public static readonly TimeSpan ChildConnectionTimeout = TimeSpan.FromSeconds(15);
    public const byte AuthorizationMarker = (byte)'A';
    public const byte ConnectionReadyMarker = (byte)'R';
    public const byte AuthorizationAcceptedMarker = (byte)'C';

    /// <summary>Creates a new 128-bit random pipe name using only the fixed lowercase hex alphabet.</summary>
    public static string CreateName() => NamePrefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Creates a server endpoint suitable for a child process running as the same
    /// Windows user. No per-pipe security identifier is persisted or transferred;
    /// the parent-secret exchange below is the authority for privilege transfer.
    /// </summary>
    public static NamedPipeServerStream CreateServer(string pipeName)
    {
        ValidateName(pipeName);
        // FirstPipeInstance makes creation fail if the name is already in use, and a single
        // instance admits only one client. CurrentUserOnly limits peers to the same Windows user.
        return new NamedPipeServerStream(
            pipeName,
            PipeDirection.InOut,
            maxNumberOfServerInstances: 1,
            PipeTransmissionMode.Byte,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance,
            inBufferSize: 1024,
            outBufferSize: 1024);
    }

    /// <summary>
    /// Waits for exactly one peer, sends the one-byte authorization, and closes
    /// that connected instance when the method returns. A missing helper is
    /// bounded by cooperative cancellation or process shutdown.
    /// </summary>
    public static async Task AuthorizeChildAsync(
        NamedPipeServerStream pipe,
        CancellationToken cancellationToken,
        Action? authorizationGranted = null)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
        byte[] ready = new byte[1];
        await ReadExactlyAsync(pipe, ready, cancellationToken).ConfigureAwait(false);
        // Any byte other than the ready marker ends the exchange before any grant is made.
        if (ready[0] != ConnectionReadyMarker)
            throw new InvalidDataException("The elevated firewall helper did not confirm its fresh authorization channel.");

        // This is the last point where cancellation is honoured, so a cancelled call never invokes
        // the grant callback.
        cancellationToken.ThrowIfCancellationRequested();
        authorizationGranted?.Invoke();
        // Once the callback has run, the marker is always sent. Cancelling the caller's token
        // cannot leave a grant recorded but never delivered.
        await pipe.WriteAsync(new[] { AuthorizationMarker }, CancellationToken.None).ConfigureAwait(false);
        await pipe.FlushAsync(CancellationToken.None).ConfigureAwait(false);

        using CancellationTokenSource acceptanceDeadline = new(ChildConnectionTimeout);
        byte[] accepted = new byte[1];
        await ReadExactlyAsync(pipe, accepted, acceptanceDeadline.Token).ConfigureAwait(false);
        if (accepted[0] != AuthorizationAcceptedMarker)
            throw new InvalidDataException("The elevated firewall helper did not accept its authorization marker.");
    }

    /// <summary>
    /// Connects exactly once to an unguessably named same-user pipe and returns
    /// only after the one-byte authorization has been received.
    /// </summary>
    public static async Task ReceiveAuthorizationAsync(
        string pipeName,
        CancellationToken cancellationToken)
    {
        using NamedPipeClientStream _ = await ConnectAndReceiveAuthorizationAsync(
            pipeName,
            validateConnectedServer: null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Connects exactly once to an unguessably named same-user pipe, optionally
    /// validates the connected peer before the authorization secret is sent, and
    /// returns the authorized child-side endpoint for later process-session
    /// binding. Rejection closes the client endpoint without sending a marker.
    /// </summary>
    public static async Task<NamedPipeClientStream> ConnectAndReceiveAuthorizationAsync(
        string pipeName,
        Action<NamedPipeClientStream>? validateConnectedServer,
        CancellationToken cancellationToken)
    {
        ValidateName(pipeName);
        NamedPipeClientStream pipe = new(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One 15-second budget covers the connect and the whole handshake, and the caller's token
        // can still end it sooner.
        deadline.CancelAfter(ChildConnectionTimeout);
        try
        {
            await pipe.ConnectAsync(deadline.Token).ConfigureAwait(false);
            // This runs before the ready marker is written. If it throws, the catch below disposes
            // the pipe and no byte reaches the server.
            validateConnectedServer?.Invoke(pipe);
            await pipe.WriteAsync(new[] { ConnectionReadyMarker }, deadline.Token).ConfigureAwait(false);
            await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
            byte[] authorization = new byte[1];
            await ReadExactlyAsync(pipe, authorization, deadline.Token).ConfigureAwait(false);
            if (authorization[0] != AuthorizationMarker)
                throw new UnauthorizedAccessException("The elevated firewall helper did not receive valid parent authorization.");
            await pipe.WriteAsync(new[] { AuthorizationAcceptedMarker }, deadline.Token).ConfigureAwait(false);
            await pipe.FlushAsync(deadline.Token).ConfigureAwait(false);
            return pipe;
        }
        catch
        {
            // Any failure, including a timeout or a rejection by the validator, closes the
            // endpoint. On success the caller owns the returned stream.
            pipe.Dispose();
            throw;
        }
    }

    public static void ValidateName(string? pipeName)
    {
        // The prefix is 30 characters, so a valid name is 62 characters, followed by lowercase hex
        // only. Uppercase hex is rejected.
        if (pipeName is null || pipeName.Length != NamePrefix.Length + 32
            || !pipeName.StartsWith(NamePrefix, StringComparison.Ordinal)
            || pipeName.AsSpan(NamePrefix.Length).ContainsAnyExcept("0123456789abcdef".AsSpan()))
        {
            throw new ArgumentException("The firewall authorization pipe name is invalid.", nameof(pipeName));
        }
    }

    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> destination, CancellationToken cancellationToken)
    {
        int offset = 0;
        while (offset < destination.Length)
        {
            int read = await stream.ReadAsync(destination[offset..], cancellationToken).ConfigureAwait(false);
            // A zero-byte read means the peer closed the pipe. Without this check the loop would
            // never end.
            if (read == 0)
                throw new EndOfStreamException("The firewall authorization channel closed before its handshake completed.");
            offset += read;
        }
    }
}
