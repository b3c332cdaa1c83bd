using Microsoft.Extensions.Hosting;

namespace Peldedex.Service.Hosting;

/// <summary>
/// A periodic background worker with owned state. <see cref="ExecuteAsync"/> seals the shared
/// run loop: optional setup, an optional first-run delay, then one <see cref="RunOnceAsync"/>
/// per cycle until cancellation, and finally <see cref="StoppedAsync"/> on every exit path.
/// </summary>
/// <remarks>
/// A failed run is reported through <see cref="OnRunFailed"/> and still waits the next scheduled
/// delay before running again, so one failure never becomes a tight loop. The
/// <see cref="TimeProvider"/> drives scheduling, so tests need no real waits.
/// </remarks>
internal abstract class PeriodicWorker : BackgroundService
{
    /// <summary>The normal spacing between runs.</summary>
    protected abstract TimeSpan Interval { get; }

    /// <summary>One generic unit of work; a throw is caught, reported, and does not end the loop.</summary>
    protected abstract Task RunOnceAsync(CancellationToken stoppingToken);

    /// <summary>Reports a failed run; other runs continue unaffected.</summary>
    protected abstract void OnRunFailed(Exception exception);

    /// <summary>Initializes a worker with an explicit clock for deterministic schedulers and tests.</summary>
    protected PeriodicWorker(TimeProvider time)
    {
        // The clock is required because every delay and every run-duration measurement goes
        // through it.
        Time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>The authority for wait delays and measured run durations.</summary>
    protected TimeProvider Time { get; }

    /// <summary>
    /// Waited before the first run instead of after it; zero is an immediate first run.
    /// </summary>
    protected virtual TimeSpan FirstRunDelay => TimeSpan.Zero;

    /// <summary>
    /// What waits are measured from: <see cref="PeriodicCadence.AfterEachRun"/> waits the full
    /// delay after every run's end; <see cref="PeriodicCadence.FromRunStart"/> measures the
    /// wait from each run's start instead.
    /// </summary>
    protected virtual PeriodicCadence Cadence => PeriodicCadence.AfterEachRun;

    /// <summary>
    /// Room for one-shot setup before the first periodic run. A false return ends the worker at
    /// once; <see cref="StoppedAsync"/> still runs, so startup-opened resources are released.
    /// </summary>
    protected virtual Task<bool> StartingAsync(CancellationToken stoppingToken) => Task.FromResult(true);

    /// <summary>
    /// The wait after a completed run, given whether it failed — the default is
    /// <see cref="Interval"/> either way.
    /// </summary>
    protected virtual TimeSpan NextDelay(bool lastRunFailed) => Interval;

    /// <summary>
    /// Runs once, on every exit path of <see cref="ExecuteAsync"/>; a worker with resources
    /// opened in <see cref="StartingAsync"/> owns their release here.
    /// </summary>
    protected virtual Task StoppedAsync(CancellationToken stoppingToken) => Task.CompletedTask;

    /// <summary>
    /// The shared run loop: the first-run delay, one <see cref="RunOnceAsync"/>, and the wait
    /// after each run, ending as soon as the token is cancelled (the delay honors it, so shutdown
    /// never waits out an interval), then <see cref="StoppedAsync"/> runs so the worker releases
    /// what <see cref="StartingAsync"/> opened.
    /// </summary>
    protected sealed override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // A startup that ends early still releases its resources below.
            if (!await StartingAsync(stoppingToken).ConfigureAwait(false))
            {
                return;
            }

            if (FirstRunDelay > TimeSpan.Zero)
            {
                // Cancellation during this wait throws, and the outer catch absorbs it, so no run
                // happens.
                await Task.Delay(FirstRunDelay, Time, stoppingToken).ConfigureAwait(false);
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                // This is taken before the run so that FromRunStart can subtract the run's own
                // duration.
                var started = Time.GetTimestamp();
                var failed = false;
                try
                {
                    await RunOnceAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Cancellation interrupted the run; shutdown owns it, not a failure report.
                    return;
                }
                catch (Exception ex)
                {
                    // The failure flag is passed to NextDelay, so a subclass can choose a
                    // different wait after a failed run.
                    failed = true;
                    OnRunFailed(ex);
                }

                // With FromRunStart, a 60 s delay and a 15 s run give a 45 s wait. A run of 70 s
                // gives a negative delay, and the next run starts at once.
                var delay = NextDelay(failed);
                if (Cadence is PeriodicCadence.FromRunStart)
                {
                    // The wait is what remains of the delay after the run itself.
                    delay -= Time.GetElapsedTime(started);
                }

                // A zero or negative delay skips the wait entirely and loops straight back to the
                // cancellation check.
                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay, Time, stoppingToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Cancellation ends the loop quietly.
        }
        finally
        {
            // On shutdown this token is already cancelled, so cleanup that honours it may be cut
            // short.
            await StoppedAsync(stoppingToken).ConfigureAwait(false);
        }
    }
}
