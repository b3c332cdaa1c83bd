/*
 * Holds one shared snapshot of a reference type. Callers queue on a semaphore so only one runs the
 * factory at a time, and a caller arriving after a refresh gets the stored value while it is still
 * fresh.
 */
namespace Peldedex.Web;



/// <summary>

/// Coalesces snapshot work and caches the latest snapshot for a bounded lifetime, using a

/// shorter lifetime while the cached snapshot reports a transition.

/// </summary>

/// <remarks>

/// Invalidation advances a generation, so a request that started before the invalidation

/// cannot store or return its older value.

/// </remarks>

internal sealed class WebSnapshotCache<T>

    where T : class

{

    private readonly TimeProvider _clock;

    private readonly TimeSpan _lifetime;

    private readonly Func<T, bool> _isTransitioning;

    private readonly SemaphoreSlim _refresh = new(1, 1);

    private readonly object _sync = new();

    private T? _value;

    private long _storedAt;

    /// <summary>
    /// Incremented by Invalidate. GetAsync records it before calling the factory and refuses to
    /// store if it has changed by the time the factory returns.
    /// </summary>
    private long _generation;



    public WebSnapshotCache(

        TimeProvider clock,

        TimeSpan lifetime,

        Func<T, bool>? isTransitioning = null)

    {

        _clock = clock;

        _lifetime = lifetime;

        _isTransitioning = isTransitioning;

    }



    public void Invalidate()

    {

        lock (_sync)

        {

            // Wrap-around on overflow is allowed, because only equality with the recorded value
            // matters.
            unchecked

            {

                _generation++;

            }



            _value = null;

        }

    }



    public async Task<T> GetAsync(

        Func<CancellationToken, Task<T>> factory,

        CancellationToken token)

    {

        await _refresh.WaitAsync(token).ConfigureAwait(false);

        try

        {

            long generation;

            lock (_sync)

            {

                token.ThrowIfCancellationRequested();

                // _storedAt starts at 0, but _value is null until the first store, so the first
                // call always refreshes.
                TimeSpan age = _clock.GetElapsedTime(_storedAt);

                // A cached value the predicate reports as transitioning stays fresh for only five
                // seconds instead of the configured lifetime.
                TimeSpan freshness = _value is not null && _isTransitioning?.Invoke(_value) == true

                    ? TimeSpan.FromSeconds(5)

                    : _lifetime;

                // Requiring age to be non-negative means an odd timestamp result forces a refresh
                // rather than serving the cached value.
                if (_value is not null && age >= TimeSpan.Zero && age < freshness)

                {

                    return _value;

                }



                generation = _generation;

            }



            // Runs outside the lock but inside the semaphore, so Invalidate can run meanwhile
            // while other readers wait.
            T value = await factory(token).ConfigureAwait(false);

            if (value is null)

            {

                throw new InvalidOperationException("The dashboard snapshot was incomplete.");

            }



            lock (_sync)

            {

                // Cancellation or an invalidation during the factory discards the new value
                // instead of caching it, and the caller gets an exception.
                token.ThrowIfCancellationRequested();

                if (generation != _generation)

                {

                    throw new InvalidOperationException(

                        "The dashboard changed during this request. Retry for current status.");

                }



                _value = value;

                _storedAt = _clock.GetTimestamp();

                return value;

            }

        }

        finally

        {

            _refresh.Release();

        }

    }

}
