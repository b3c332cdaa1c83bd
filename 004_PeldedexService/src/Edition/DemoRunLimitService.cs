/*
 * Polls the edition status every fifteen seconds and acts on each server's run timer. When a
 * timer's remaining time first drops under a warning mark, players get a warning; when a timer has
 * run out, the server is stopped, backed up and recorded. A failed check is logged and retried on
 * the next pass, and cancellation ends the loop. The warned set is the only state kept between
 * passes: it makes each warning fire once per run, and it is cleared for a server once that server
 * is stopped.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Edition;

namespace Peldedex.Service.Edition;

/// <summary>
/// Holds a demo to its time per start: players are warned ten minutes and one minute before a
/// server's run timer ends, and at its end the server is stopped, a backup taken and the stop
/// recorded. The full version has no run timers, so nothing happens there.
/// </summary>
public sealed class DemoRunLimitService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan[] WarningMarks = [TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(1)];

    private readonly PeldedexEditionCoordinator _edition;
    private readonly IDemoTimeLimitActions _actions;
    private readonly TimeProvider _time;
    private readonly ILogger<DemoRunLimitService> _logger;
    /// <summary>
    /// Keyed by profile, run start and mark, so a new start of the same server gets fresh warnings
    /// even before a stop clears the old entries.
    /// </summary>
    private readonly HashSet<(Guid ProfileId, DateTimeOffset StartedAtUtc, TimeSpan Mark)> _warned = [];

    public DemoRunLimitService(
        PeldedexEditionCoordinator edition,
        IDemoTimeLimitActions actions,
        TimeProvider time,
        ILogger<DemoRunLimitService> logger)
    {
        _edition = edition;
        _actions = actions;
        _time = time;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await CheckAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception problem) when (problem is not OperationCanceledException)
            {
                _logger.LogWarning(problem, "The demo time limit check failed.");
            }

            try
            {
                // The delay runs on the injected TimeProvider, so a substituted clock controls the
                // pace.
                await Task.Delay(Interval, _time, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    internal async Task CheckAsync(CancellationToken cancellationToken)
    {
        var status = await _edition.GetStatusAsync(cancellationToken).ConfigureAwait(false);
        var now = _time.GetUtcNow();
        foreach (var timer in status.RunTimers)
        {
            var remaining = timer.StopsAtUtc - now;
            if (remaining <= TimeSpan.Zero)
            {
                // When no per-start limit is set, the stop message reports 120 minutes.
                await StopAtLimitAsync(timer, status.MinutesPerStart ?? 120, now, cancellationToken).ConfigureAwait(false);
                continue;
            }

            // Picks the smallest mark the remaining time falls within. With 45 seconds left both
            // marks qualify and the one-minute mark is chosen. With 30 minutes left none
            // qualifies, and the zero default means no warning is sent.
            var mark = WarningMarks.Where(candidate => remaining <= candidate).DefaultIfEmpty(TimeSpan.Zero).Min();
            if (mark > TimeSpan.Zero && _warned.Add((timer.ProfileId, timer.StartedAtUtc, mark)))
            {
                await _actions.WarnPlayersAsync(timer.ProfileId, remaining, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private async Task StopAtLimitAsync(DemoRunTimer timer, int minutesPerStart, DateTimeOffset now, CancellationToken cancellationToken)
    {
        var name = await _actions.GetServerNameAsync(timer.ProfileId, cancellationToken).ConfigureAwait(false);
        // The stop is not caught: if it throws, no backup, record or warning reset happens, and
        // the same timer is met again on the next pass.
        await _actions.StopAsync(timer.ProfileId, cancellationToken).ConfigureAwait(false);
        bool backupKept;
        try
        {
            backupKept = await _actions.BackupAsync(timer.ProfileId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception problem) when (problem is not OperationCanceledException)
        {
            _logger.LogWarning(problem, "No backup was taken of {Server} at the demo time limit.", name);
            backupKept = false;
        }

        var message = $"{name} stopped after {DemoEditionLimits.FormatDuration(minutesPerStart)}, the demo's time per start."
            + (backupKept ? " A backup was kept." : " No backup could be taken.");
        await _edition.RecordTimeLimitStopAsync(
            new DemoTimeLimitStop(timer.ProfileId, name, now, backupKept, message, minutesPerStart),
            cancellationToken).ConfigureAwait(false);
        _warned.RemoveWhere(entry => entry.ProfileId == timer.ProfileId);
        _logger.LogInformation("{Message}", message);
    }
}
