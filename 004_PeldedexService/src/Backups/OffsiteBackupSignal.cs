/*
 * Coalesces offsite backup requests into at most one pending wake-up on a one-slot channel, while
 * a lock-guarded set records whether every target or only named ones were asked for. The consumer
 * waits on Requests, then calls TakeRequestedTargets to learn the scope. The class also keeps a
 * pause token that is cancelled on sleep and replaced on wake.
 */
using System.Threading.Channels;
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Service.Backups;

internal sealed class OffsiteBackupSignal
{
    /// <summary>
    /// Capacity one with DropWrite means extra signals while one is pending are dropped; the flags
    /// set under the lock still record them.
    /// </summary>
    private readonly Channel<bool> _requests = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private readonly object _gate = new();
    private bool _allRequested;
    private volatile bool _passRunning;
    private CancellationTokenSource _pause = new();
    private readonly HashSet<OffsiteTargetKind> _targets = [];

    internal bool PassRunning
    {
        get => _passRunning;
        set => _passRunning = value;
    }

    public void Notify()
    {
        lock (_gate)
        {
            _allRequested = true;
        }
        _requests.Writer.TryWrite(true);
    }

    internal void NotifyTarget(OffsiteTargetKind target)
    {
        lock (_gate)
        {
            _targets.Add(target);
        }
        _requests.Writer.TryWrite(true);
    }

    internal IReadOnlySet<OffsiteTargetKind>? TakeRequestedTargets()
    {
        lock (_gate)
        {
            // Null means run every target: either Notify was called since the last take or no
            // target was named. For example, NotifyTarget twice for B2 gives {B2}, and adding one
            // Notify gives null.
            var result = _allRequested || _targets.Count == 0 ? null : _targets.ToHashSet();
            _allRequested = false;
            _targets.Clear();
            return result;
        }
    }

    internal ChannelReader<bool> Requests => _requests.Reader;

    internal bool IsPaused { get; private set; }

    internal bool ResumedAfterWake { get; private set; }

    internal CancellationToken PauseToken
    {
        get
        {
            lock (_gate)
            {
                return _pause.Token;
            }
        }
    }

    internal void PauseForSleep()
    {
        lock (_gate)
        {
            IsPaused = true;
            // Tokens already handed out, and any read before resume, are cancelled.
            _pause.Cancel();
        }
    }

    internal void ResumeAfterWake()
    {
        lock (_gate)
        {
            if (!IsPaused)
            {
                return;
            }
            IsPaused = false;
            ResumedAfterWake = true;
            // The old source is disposed and replaced, so tokens read after resume start
            // uncancelled while earlier ones stay cancelled.
            _pause.Dispose();
            _pause = new CancellationTokenSource();
        }
        // Runs outside the lock and queues a pass for every target.
        Notify();
    }

    internal bool TakeResumedAfterWake()
    {
        lock (_gate)
        {
            // Read and clear under one lock, so a wake is reported to a single caller.
            var value = ResumedAfterWake;
            ResumedAfterWake = false;
            return value;
        }
    }
}
