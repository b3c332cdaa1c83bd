using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;
using Peldedex.Service;
using Peldedex.Service.HostPower;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// SV15. Windows power management is the host: PowerCfg, the waitable wake timer and the sleep
/// request are replaced by stand-ins that keep the plan's settings the way Windows does.
/// </summary>
public sealed class HostPowerJobTests
{
    /// <summary>PowerCfg as far as the Service asks it: one active plan whose settings it keeps.</summary>
    private sealed class PowerCfgStandIn : IPowerCfgRunner
    {
        internal uint AcStandbySeconds = 1800, DcStandbySeconds = 900, AcWakeTimers, DcWakeTimers;

        public Task<PowerCfgResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
        {
            string Indexes(uint ac, uint dc) =>
                $"    Current AC Power Setting Index: 0x{ac:x8}\n    Current DC Power Setting Index: 0x{dc:x8}\n";
            uint Minutes() => uint.Parse(arguments[2], CultureInfo.InvariantCulture) * 60;
            PowerCfgResult result = string.Join(' ', arguments) switch
            {
                "/getactivescheme" => new(0, "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced)\n"),
                "/query SCHEME_CURRENT SUB_SLEEP STANDBYIDLE" => new(0, Indexes(AcStandbySeconds, DcStandbySeconds)),
                "/query SCHEME_CURRENT SUB_SLEEP RTCWAKE" => new(0, Indexes(AcWakeTimers, DcWakeTimers)),
                "/availablesleepstates" => new(0, "The following sleep states are available on this system:\n    Standby (S3)\n"),
                "/waketimers" => new(0, "There are no active wake timers in the system.\n"),
                "/setactive SCHEME_CURRENT" => new(0, ""),
                "/setacvalueindex SCHEME_CURRENT SUB_SLEEP RTCWAKE 1" => Set(ref AcWakeTimers, 1),
                var line when line.StartsWith("/change standby-timeout-ac ", StringComparison.Ordinal) => Set(ref AcStandbySeconds, Minutes()),
                var line when line.StartsWith("/change standby-timeout-dc ", StringComparison.Ordinal) => Set(ref DcStandbySeconds, Minutes()),
                _ => new(1, "Invalid Parameters -- try \"/?\" for help\n"),
            };
            return Task.FromResult(result);
        }

        private static PowerCfgResult Set(ref uint setting, uint value)
        {
            setting = value;
            return new(0, "");
        }
    }

    private sealed class WakeTimerStandIn : IScheduledWakeTimer
    {
        internal DateTimeOffset? WakeAtUtc;
        public void Configure(DateTimeOffset? wakeAtUtc) => WakeAtUtc = wakeAtUtc;
    }

    private sealed class NoSleep : IHostPowerController
    {
        public Task RequestSleepAsync(CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No sleep was asked for in this test.");
    }

    [Fact]
    public async Task AWakeTimerScheduleArmsTheTimerAndTheSleepTimeoutReachesThePlan()
    {
        var powerCfg = new PowerCfgStandIn();
        var timer = new WakeTimerStandIn();
        using var service = new ServiceUnderTest(services =>
        {
            services.AddSingleton<IPowerCfgRunner>(powerCfg);
            services.AddSingleton<IScheduledWakeTimer>(timer);
            services.AddSingleton<IHostPowerController>(new NoSleep());
        });

        var saved = await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostSchedule,
            new SetHostSchedulePayload(false, HostWakeMode.WindowsWakeTimers, new TimeOnly(7, 0), new TimeOnly(23, 0)));
        var status = await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostWindowsSleepTimeout, new SetWindowsSleepTimeoutPayload(45, null));

        Assert.Equal(HostWakeMode.WindowsWakeTimers, saved.Schedule.WakeMode);
        Assert.False(saved.Schedule.AllDay);
        var wakeAt = Assert.IsType<DateTimeOffset>(timer.WakeAtUtc);
        Assert.Equal(new TimeOnly(7, 0), TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(wakeAt, TimeZoneInfo.Local).DateTime));
        Assert.InRange(wakeAt, DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
        Assert.Equal(WindowsWakeTimerPolicy.Enabled, status.WakeTimers?.AcPolicy);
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
        var timer = new WakeTimerStandIn();
        using var service = new ServiceUnderTest(services =>
        {
            services.AddSingleton<IPowerCfgRunner>(new PowerCfgStandIn());
            services.AddSingleton<IScheduledWakeTimer>(timer);
            services.AddSingleton<IHostPowerController>(new NoSleep());
        });
        await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostSchedule,
            new SetHostSchedulePayload(false, HostWakeMode.WindowsWakeTimers, new TimeOnly(7, 0), new TimeOnly(23, 0)));

        var status = await service.CallAsync<HostPowerStatus>(PipeOperation.SetHostSchedule,
            new SetHostSchedulePayload(true, HostWakeMode.WindowsWakeTimers, new TimeOnly(7, 0), new TimeOnly(23, 0)));

        Assert.True(status.Schedule.AllDay);
        Assert.Null(timer.WakeAtUtc);
    }
}
