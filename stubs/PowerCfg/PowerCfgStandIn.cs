// Stand-in for Windows' PowerCfg tool (powercfg.exe in the system folder), which this machine
// lacks. It keeps one active plan's settings (the plugged-in and battery sleep timeouts and the
// wake-timer setting) and answers every command the Service's power readers and writers send, in
// PowerCfg's output shape. The sleep states are the kernel's (/sys/power/state: "mem" is
// Standby); `/devicequery wake_armed` lists this machine's adapter (as stubs/NetworkAdapter
// describes it) when the kernel lets its device wake the system; `/waketimers` lists the wake time
// the wake timer (stubs/WakeTimer) holds. The start used here registers it in place of PowerCfgRunner.
using System.Globalization;
using Peldedex.Service.HostPower;

namespace Peldedex.Stubs;

internal sealed class PowerCfgStandIn(IScheduledWakeTimer wakeTimer) : IPowerCfgRunner
{
    private uint _acStandbySeconds = 1800, _dcStandbySeconds = 900, _acWakeTimers, _dcWakeTimers;

    public Task<PowerCfgResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken = default)
    {
        string Indexes(uint ac, uint dc) =>
            $"    Current AC Power Setting Index: 0x{ac:x8}\n    Current DC Power Setting Index: 0x{dc:x8}\n";
        uint Minutes() => uint.Parse(arguments[2], CultureInfo.InvariantCulture) * 60;
        PowerCfgResult result = string.Join(' ', arguments) switch
        {
            "/getactivescheme" => new(0, "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced)\n"),
            "/query SCHEME_CURRENT SUB_SLEEP STANDBYIDLE" => new(0, Indexes(_acStandbySeconds, _dcStandbySeconds)),
            "/query SCHEME_CURRENT SUB_SLEEP RTCWAKE" => new(0, Indexes(_acWakeTimers, _dcWakeTimers)),
            "/availablesleepstates" => new(0, "The following sleep states are available on this system:\n"
                + (File.Exists("/sys/power/state") && File.ReadAllText("/sys/power/state").Contains("mem", StringComparison.Ordinal) ? "    Standby (S3)\n" : "")),
            "/waketimers" => new(0, wakeTimer is WakeTimerStandIn { WakeAtUtc: { } at }
                ? $"Timer set by [PROCESS] Peldedex.Service expires at {at.ToLocalTime():T} on {at.ToLocalTime():d}.\n"
                : "There are no active wake timers in the system.\n"),
            "/devicequery wake_armed" => new(0, WakeArmed() + "\n"),
            "/setactive SCHEME_CURRENT" => new(0, ""),
            "/setacvalueindex SCHEME_CURRENT SUB_SLEEP RTCWAKE 1" => Set(ref _acWakeTimers, 1),
            var line when line.StartsWith("/change standby-timeout-ac ", StringComparison.Ordinal) => Set(ref _acStandbySeconds, Minutes()),
            var line when line.StartsWith("/change standby-timeout-dc ", StringComparison.Ordinal) => Set(ref _dcStandbySeconds, Minutes()),
            _ => new(1, "Invalid Parameters -- try \"/?\" for help\n"),
        };

        return Task.FromResult(result);
    }

    /// <summary>The adapter's description when its device may wake the system (sysfs), else PowerCfg's NONE.</summary>
    private static string WakeArmed()
    {
        var adapter = HostAdapterStandIn.Describe(null);
        var wakeup = $"/sys/class/net/{adapter?.Name}/device/power/wakeup";
        return adapter is not null && File.Exists(wakeup) && File.ReadAllText(wakeup).Trim() == "enabled" ? adapter.Description : "NONE";
    }

    private static PowerCfgResult Set(ref uint setting, uint value)
    {
        setting = value;
        return new(0, "");
    }
}
