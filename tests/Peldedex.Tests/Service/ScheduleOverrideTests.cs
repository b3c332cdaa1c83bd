/*
 * Tests the host sleep scheduler's override using a settable clock and a power controller that
 * only counts sleep requests. Each test sets a nightly schedule and ticks into the evening, then
 * sets an override. It then moves the clock forward and ticks again to see whether sleep was
 * requested. Schedule state is kept in a per-test folder under the temp path, which Dispose
 * deletes.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Power;
using Peldedex.Service.HostPower;

namespace Peldedex.Tests.Service;

public sealed class ScheduleOverrideTests : IDisposable
{
    /// <summary>
    /// Local time equals UTC and the zone is UTC, so the scheduled times in these tests read
    /// directly as UTC instants, with no offset or daylight-saving shift.
    /// </summary>
    private sealed class Clock : ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; }
        public DateTimeOffset LocalNow => UtcNow;
        public TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }

    private sealed class Power : IHostPowerController
    {
        /// <summary>
        /// A public counter that the assertions read to see how many times the scheduler asked the
        /// host to sleep.
        /// </summary>
        public int SleepRequests;
        public Task RequestSleepAsync(CancellationToken cancellationToken)
        {
            SleepRequests++;
            return Task.CompletedTask;
        }
    }

    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-schedule-" + Guid.NewGuid().ToString("N"));
    private readonly Clock _clock = new() { UtcNow = new DateTimeOffset(2026, 3, 10, 0, 30, 0, TimeSpan.Zero) };
    private readonly Power _power = new();
    private readonly HostSleepScheduler _scheduler;

    public ScheduleOverrideTests()
    {
        // EnsureDirectories creates the folders the schedule store writes to before the scheduler
        // uses them.
        PeldedexPaths paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        _scheduler = new HostSleepScheduler(new PortableHostScheduleStore(paths), _clock, _power, NullLogger<HostSleepScheduler>.Instance);
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    // Set up early in the day, before the default 01:00 sleep time, so today is still to be decided.
    private Task NightlyScheduleAsync() => _scheduler.SetConfigurationAsync(
        new SetHostSchedulePayload(false, HostWakeMode.ExternalWakeOnLan, new TimeOnly(7, 0), new TimeOnly(23, 0)));

    private async Task TickAtAsync(int day, int hour, int minute = 0)
    {
        // The seconds are fixed at 30, so each tick falls inside the named minute rather than on
        // its boundary.
        _clock.UtcNow = new DateTimeOffset(2026, 3, day, hour, minute, 30, TimeSpan.Zero);
        await _scheduler.TickAsync();
    }

    [Fact]
    public async Task ATwoHourOverrideDefersTonightsSleepByTwoHours()
    {
        await NightlyScheduleAsync();
        await TickAtAsync(10, 20);

        // The expected deferral, 01:00 the next day, is the 23:00 sleep time plus the two override
        // hours.
        await _scheduler.SetOverrideAsync(true, "LAN party", durationHours: 2);
        ScheduleOverrideState state = await _scheduler.GetOverrideAsync();
        Assert.Equal(new DateTimeOffset(2026, 3, 11, 1, 0, 0, TimeSpan.Zero), state.DeferredSleepAtUtc);

        // At 23:00 the plain schedule would sleep, but the override holds it off, so no request is
        // made.
        await TickAtAsync(10, 23);
        Assert.Equal(0, _power.SleepRequests);
        // A tick at 01:00 the next day reaches the deferred time, and exactly one sleep request
        // follows.
        await TickAtAsync(11, 1);
        Assert.Equal(1, _power.SleepRequests);
    }

    [Fact]
    public async Task AnOverrideReachingTheWakeTimeIsRefusedAndAnAllNightOneSkipsTheSleep()
    {
        await NightlyScheduleAsync();
        await TickAtAsync(10, 20);

        // An eight-hour deferral from 23:00 would end at 07:00, the wake time, so the scheduler
        // refuses it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _scheduler.SetOverrideAsync(true, null, durationHours: 8));

        await _scheduler.SetOverrideAsync(true, null, null, allNight: true);
        // The scheduler ticks every few seconds; it saw the evening up to the sleep time.
        await TickAtAsync(10, 22, 59);
        await TickAtAsync(10, 23);
        Assert.Equal(0, _power.SleepRequests);
        var status = await _scheduler.GetStatusAsync();
        // The decision detail is passed as the assertion message, so a failure shows the
        // scheduler's own reason for the decision it made.
        Assert.True(status.LastDecision == HostSleepDecision.SkippedByOverride, status.LastDecisionDetail);
    }
}
