/*
 * Advances host sleep handling on a 15-second cadence measured from each run's start. Each run
 * initializes the scheduler until that succeeds and attempts interrupted-sleep recovery once. It
 * then ticks the scheduler, then the empty-sleep monitor and wake relay when they were supplied.
 */
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.HostPower;

/// <summary>
/// Periodically advances the host sleep scheduler, the optional empty-sleep monitor
/// and the optional wake relay.
/// </summary>
internal sealed class HostSleepSchedulerService : PeriodicWorker
{
    /// <summary>
    /// Also reported in the failure log as whole seconds, so 15 here logs "15".
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(15);
    private readonly ILogger<HostSleepSchedulerService> _logger;
    private readonly EmptySleepMonitor? _emptySleep;
    private readonly HostSleepScheduler _scheduler;
    private Peldedex.Service.RemotePortal.WakeRelayCoordinator? _wakeRelay;
    /// <summary>
    /// Set only after InitializeAsync completes, so a throwing initialization is retried on the
    /// next run and nothing later in that run executes.
    /// </summary>
    private bool _initialized;
    private bool _recoveryChecked;

    public HostSleepSchedulerService(
        HostSleepScheduler scheduler,
        TimeProvider timeProvider,
        ILogger<HostSleepSchedulerService> logger,
        EmptySleepMonitor? emptySleep = null,
        Peldedex.Service.RemotePortal.WakeRelayCoordinator? wakeRelay = null)
        : base(timeProvider)
    {
        _scheduler = scheduler;
        _logger = logger;
        _emptySleep = emptySleep;
        _wakeRelay = wakeRelay;
    }

    protected override TimeSpan Interval => PollInterval;

    protected override PeriodicCadence Cadence => PeriodicCadence.FromRunStart;

    protected override async Task RunOnceAsync(CancellationToken stoppingToken)
    {
        if (!_initialized)
        {
            await _scheduler.InitializeAsync(stoppingToken).ConfigureAwait(false);
            _initialized = true;
        }

        if (!_recoveryChecked)
        {
            // Set before the call, so recovery is attempted at most once per instance, even when
            // it throws or is cancelled.
            _recoveryChecked = true;
            try
            {
                await _scheduler.RecoverInterruptedSleepAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Recovery is best-effort; a failure must not keep the schedule from running.
                _logger.LogError(
                    exception,
                    "Recovering an interrupted nightly maintenance cycle failed; the schedule continues");
            }
        }

        // An exception here propagates out of the run, skipping the empty-sleep monitor and wake
        // relay until a later run.
        await _scheduler.TickAsync(stoppingToken).ConfigureAwait(false);

        if (_emptySleep is not null)
        {
            await _emptySleep.TickAsync(stoppingToken).ConfigureAwait(false);
        }

        if (_wakeRelay is not null)
        {
            await _wakeRelay.RecordWakeRequestsAsync(stoppingToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The cast truncates fractional seconds; with the 15-second interval the message reads 15.
    /// </summary>
    protected override void OnRunFailed(Exception exception) =>
        _logger.LogError(
            exception,
            "The Peldedex host sleep scheduler tick failed; it retries in {Seconds} seconds",
            (int)PollInterval.TotalSeconds);
}
