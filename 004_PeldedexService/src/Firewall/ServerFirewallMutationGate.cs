/*
 * Serializes mutations per profile id with one-slot semaphores held through disposable leases,
 * with one process-wide instance of each gate type. The firewall gate can also be poisoned when an
 * exception chain shows a helper whose exit Windows did not confirm. After that, waiting acquires
 * are cancelled, new ones throw and leases stop releasing, so no firewall work proceeds for the
 * rest of the process. The player-activity gate serializes the same way with no poisoning.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading;
using Peldedex.Core;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.WindowsIntegration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed class ServerFirewallMutationGate
{
    internal static ServerFirewallMutationGate ProcessWide { get; } = new();
    /// <summary>
    /// One semaphore per profile, created on first request and kept for the process lifetime, so
    /// every caller for a profile contends on the same instance.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = new();
    private readonly CancellationTokenSource _poisonSignal = new();
    /// <summary>
    /// Set at most once, by the first unconfirmed termination found; reads go through Volatile.Read
    /// so other threads see it without a lock.
    /// </summary>
    private Exception? _poisonFailure;

    public async Task<FirewallMutationLease> AcquireAsync(Guid profileId, CancellationToken cancellationToken)
    {
        if (profileId == Guid.Empty)
            throw new ArgumentException("A firewall mutation requires a profile identity.", nameof(profileId));
        ThrowIfPoisoned();
        var gate = _gates.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            _poisonSignal.Token);
        try
        {
            await gate.WaitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_poisonSignal.IsCancellationRequested)
        {
            // Poisoning stores the failure before cancelling the signal, so this reports the
            // helper failure instead of a bare cancellation.
            ThrowIfPoisoned();
            throw;
        }
        // Poisoning can land after the slot was granted; throwing here keeps the slot taken, as
        // Release would after poisoning.
        ThrowIfPoisoned();
        return new FirewallMutationLease(this, gate);
    }

    public bool IsPoisoned => Volatile.Read(ref _poisonFailure) is not null;

    public void ThrowIfPoisoned()
    {
        var failure = Volatile.Read(ref _poisonFailure);
        if (failure is not null)
        {
            throw new InvalidOperationException(
                "Peldedex cannot safely inspect, apply, remove, or rely on Windows firewall state because "
                + "Windows did not confirm that a previously authorized helper exited. Restart Peldedex after "
                + "verifying the helper is no longer running.",
                failure);
        }
    }

    /// <summary>
    /// Returns true whenever the chain holds an unconfirmed termination, even if the gate was
    /// already poisoned; only the first one is stored and the signal is cancelled once.
    /// </summary>
    public bool PoisonIfHelperTerminationUnconfirmed(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        var unconfirmed = FindUnconfirmedTermination(exception);
        if (unconfirmed is null)
            return false;

        if (Interlocked.CompareExchange(ref _poisonFailure, unconfirmed, null) is null)
            _poisonSignal.Cancel();
        return true;
    }

    internal void Release(SemaphoreSlim gate)
    {
        // After poisoning the slot is never returned, so the profile's gate stays taken for the
        // rest of the process.
        if (!IsPoisoned)
            gate.Release();
    }

    /// <summary>
    /// Depth-first search: the exception itself, then every flattened inner exception of an
    /// AggregateException, then the InnerException chain. For example, an AggregateException
    /// wrapping an IOException whose inner exception is the termination exception is found through
    /// Flatten and then the IOException's InnerException.
    /// </summary>
    private static ElevatedHelperTerminationUnconfirmedException? FindUnconfirmedTermination(
        Exception exception)
    {
        if (exception is ElevatedHelperTerminationUnconfirmedException direct)
            return direct;
        if (exception is AggregateException aggregate)
        {
            foreach (var inner in aggregate.Flatten().InnerExceptions)
            {
                var result = FindUnconfirmedTermination(inner);
                if (result is not null)
                    return result;
            }
        }
        return exception.InnerException is null
            ? null
            : FindUnconfirmedTermination(exception.InnerException);
    }
}

internal sealed class FirewallMutationLease : IAsyncDisposable
{
    private readonly ServerFirewallMutationGate _owner;
    private readonly SemaphoreSlim _gate;
    private int _disposed;

    public FirewallMutationLease(ServerFirewallMutationGate owner, SemaphoreSlim gate)
    {
        _owner = owner;
        _gate = gate;
    }

    public void PoisonIfHelperTerminationUnconfirmed(Exception exception)
        => _owner.PoisonIfHelperTerminationUnconfirmed(exception);

    public ValueTask DisposeAsync()
    {
        // Only the first DisposeAsync releases; a second release would overfill the one-slot
        // semaphore, which throws.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _owner.Release(_gate);
        return ValueTask.CompletedTask;
    }
}

internal sealed class PlayerActivityMutationGate
{
    internal static PlayerActivityMutationGate ProcessWide { get; } = new();
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = new();

    public async Task<IAsyncDisposable> AcquireAsync(Guid profileId, CancellationToken cancellationToken)
    {
        if (profileId == Guid.Empty)
            throw new ArgumentException("A player-activity mutation requires a profile identity.", nameof(profileId));
        var gate = _gates.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new ProfileMutationLease(gate);
    }
}

internal sealed class ProfileMutationLease : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate;
    private int _disposed;

    public ProfileMutationLease(SemaphoreSlim gate) => _gate = gate;
    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _gate.Release();
        return ValueTask.CompletedTask;
    }
}

