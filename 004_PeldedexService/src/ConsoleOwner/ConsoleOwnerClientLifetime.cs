/*
 * Lets one request of a console-owner client run at a time through a one-slot semaphore. Each
 * request receives a lease whose token is linked both to the caller's token and to disposal.
 * Disposal cancels that shared source, so a request in flight sees cancellation. It then waits for
 * the gate, which means waiting for that request's lease to be released, and only then calls the
 * release action. Because the gate is never given back afterwards, no request can enter once
 * disposal has finished.
 */
namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Lets one request of a console-owner client run at a time and runs the client's release once,
/// after disposal has cancelled the request in flight and waited for it to leave.
/// </summary>
internal sealed class ConsoleOwnerClientLifetime : IAsyncDisposable, IDisposable
{
    private readonly Action _release;
    private readonly CancellationTokenSource _disposing = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private int _disposed;

    internal ConsoleOwnerClientLifetime(Action release) => _release = release;

    internal async Task<RequestLease> EnterAsync(CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // A wait that was still pending when disposal began is cancelled through this linked
        // token.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposing.Token);
        try
        {
            await _gate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch
        {
            // No lease will own the linked source when the wait fails, so it is disposed here.
            linked.Dispose();
            throw;
        }
        return new RequestLease(_gate, linked);
    }

    public void Dispose()
    {
        // Only the first Dispose or DisposeAsync gets past this, so the release action runs at
        // most once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _disposing.Cancel();
        // Blocks until the current lease, if any, gives the gate back, so release never runs while
        // a request is still inside.
        _gate.Wait();
        _release();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _disposing.CancelAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        _release();
    }

    internal sealed class RequestLease(SemaphoreSlim gate, CancellationTokenSource source) : IDisposable
    {
        private int _left;

        internal CancellationToken Token { get; } = source.Token;

        public void Dispose()
        {
            // Disposing twice would release the gate a second time and let two requests in, so
            // only the first call counts.
            if (Interlocked.Exchange(ref _left, 1) != 0) return;
            source.Dispose();
            gate.Release();
        }
    }
}
