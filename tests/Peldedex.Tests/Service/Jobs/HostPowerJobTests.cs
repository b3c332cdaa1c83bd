using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Service;
using Peldedex.Service.HostPower;
using Peldedex.Stubs;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Windows power management is the host: PowerCfg, the waitable wake timer and the sleep
/// request are replaced by stand-ins that keep the plan's settings the way Windows does (PowerCfg's
/// and the wake timer's are those the start hands in off Windows, in stubs/).
/// </summary>
public sealed class HostPowerJobTests
{
    private sealed class NoSleep : IHostPowerController
    {
        public Task RequestSleepAsync(CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No sleep was asked for in this test.");
    }

    /// <summary>The Service with PowerCfg and the wake timer on their stand-ins, and no sleep allowed.</summary>
    private static ServiceUnderTest WithStandIns(WakeTimerStandIn timer) => new(services =>
    {
        services.AddSingleton<IPowerCfgRunner>(new PowerCfgStandIn(timer));
        services.AddSingleton<IScheduledWakeTimer>(timer);
        services.AddSingleton<IHostPowerController>(new NoSleep());
    });

    [Fact]
    public async Task AWakeTimerScheduleArmsTheTimerAndTheSleepTimeoutReachesThePlan()
    {
        var timer = new WakeTimerStandIn(NullLogger<WakeTimerStandIn>.Instance);
        using var service = WithStandIns(timer);

        var saved = await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostSchedule,
            new SetHostSchedulePayload(false, HostWakeMode.WindowsWakeTimers, new TimeOnly(7, 0), new TimeOnly(23, 0)));
        var status = await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostWindowsSleepTimeout, new SetWindowsSleepTimeoutPayload(45, null));

        Assert.Equal(HostWakeMode.WindowsWakeTimers, saved.Schedule.WakeMode);
        Assert.False(saved.Schedule.AllDay);
        var wakeAt = Assert.IsType<DateTimeOffset>(timer.WakeAtUtc);
        Assert.Equal(new TimeOnly(7, 0), TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(wakeAt, TimeZoneInfo.Local).DateTime));
        Assert.InRange(wakeAt, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        Assert.Equal((WindowsWakeTimerPolicy.Enabled, 1), (status.WakeTimers?.AcPolicy, status.WakeTimers?.ActiveTimerCount));
        Assert.Equal(45u * 60, status.PowerPlan.AcIdleSleepTimeoutSeconds);
        Assert.Equal(900u, status.PowerPlan.DcIdleSleepTimeoutSeconds);
    }

    /// <summary>A failure whose message names a path (PowerCfg, which this machine lacks, with the working
    /// directory) answers with its own error and closes its Activity row as failed.</summary>
    [Fact]
    public async Task AFailureNamingAPathAnswersWithItsOwnErrorAndClosesItsActivityAsFailed()
    {
        using var service = new ServiceUnderTest();

        var response = await service.SendAsync(PipeOperation.SetHostWindowsSleepTimeout, new SetWindowsSleepTimeoutPayload(30, null));

        Assert.Equal("The operation failed. See the local Peldedex service log for details.", response.Error?.Message);
        var row = Assert.Single((await service.CallAsync<PeldedexActivityReportResult>(PipeOperation.GetPeldedexActivity)).Activities);
        Assert.Equal((PeldedexActivityStatus.Failed, row.Title + " failed."), (row.Status, row.Message));
    }

    /// <summary>All Day availability disarms the wake timer again.</summary>
    [Fact]
    public async Task AllDayDisarmsTheWakeTimer()
    {
        var timer = new WakeTimerStandIn(NullLogger<WakeTimerStandIn>.Instance);
        using var service = WithStandIns(timer);
        await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostSchedule,
            new SetHostSchedulePayload(false, HostWakeMode.WindowsWakeTimers, new TimeOnly(7, 0), new TimeOnly(23, 0)));

        var status = await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostSchedule,
            new SetHostSchedulePayload(true, HostWakeMode.WindowsWakeTimers, new TimeOnly(7, 0), new TimeOnly(23, 0)));

        Assert.True(status.Schedule.AllDay);
        Assert.Null(timer.WakeAtUtc);
    }
}
