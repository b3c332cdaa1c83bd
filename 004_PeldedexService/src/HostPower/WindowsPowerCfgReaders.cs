using System.Globalization;
using System.Text.RegularExpressions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Power;

namespace Peldedex.Service.HostPower;

/// <summary>Reads the active power plan and its plugged-in and battery sleep timeouts.</summary>
internal sealed class WindowsPowerPlanReader(IPowerCfgRunner powerCfg) : IWindowsPowerPlanReader
{
    public async Task<WindowsPowerPlanStatus> ReadAsync(CancellationToken cancellationToken = default)
    {
        PowerCfgResult scheme = await powerCfg.RunAsync(["/getactivescheme"], cancellationToken)
            .ConfigureAwait(false);
        Match plan = Regex.Match(scheme.StandardOutput,
            @"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s*(?:\((.*)\))?");
        if (scheme.ExitCode != 0 || !plan.Success)
            return WindowsPowerPlanStatus.Unavailable("Windows did not report the active power plan.");

        PowerCfgResult sleep = await powerCfg.RunAsync(
            ["/query", "SCHEME_CURRENT", "SUB_SLEEP", "STANDBYIDLE"], cancellationToken).ConfigureAwait(false);
        (uint? ac, uint? dc) = sleep.ExitCode == 0
            ? PowerCfgIndexes.Read(sleep.StandardOutput)
            : (null, null);
        return new WindowsPowerPlanStatus(
            true,
            Guid.Parse(plan.Groups[1].Value),
            plan.Groups[2].Success ? plan.Groups[2].Value.Trim() : null,
            ac,
            dc,
            true,
            WindowsPowerPlanStatus.PowerAndSleepSettingsUri,
            null);
    }
}

/// <summary>Reads the sleep states Windows offers and the wake-timer setting of the active plan.</summary>
internal sealed class WindowsSleepDiagnosticsReader(IPowerCfgRunner powerCfg) : IWindowsSleepDiagnosticsReader
{
    public async Task<WindowsSleepDiagnostics> ReadAsync(CancellationToken cancellationToken = default)
    {
        PowerCfgResult states = await powerCfg.RunAsync(["/availablesleepstates"], cancellationToken)
            .ConfigureAwait(false);
        // The available states come first; the unavailable ones follow a second heading.
        string available = states.StandardOutput.ReplaceLineEndings("\n").Split("\n\n", 2)[0];
        bool sleepSupported = available.Contains("Standby", StringComparison.OrdinalIgnoreCase);
        var capability = new WindowsSleepCapabilityStatus(
            states.ExitCode == 0,
            states.ExitCode == 0 && sleepSupported,
            states.ExitCode != 0 ? "Windows did not report its sleep states."
                : sleepSupported ? "This PC can sleep." : "Windows reports no sleep state on this PC.");

        PowerCfgResult wake = await powerCfg.RunAsync(
            ["/query", "SCHEME_CURRENT", "SUB_SLEEP", "RTCWAKE"], cancellationToken).ConfigureAwait(false);
        PowerCfgResult timers = await powerCfg.RunAsync(["/waketimers"], cancellationToken)
            .ConfigureAwait(false);
        (uint? ac, uint? dc) = wake.ExitCode == 0 ? PowerCfgIndexes.Read(wake.StandardOutput) : (null, null);
        int? active = timers.ExitCode == 0
            ? Regex.Matches(timers.StandardOutput, @"^Timer set by", RegexOptions.Multiline).Count
            : null;
        var wakeTimers = new WindowsWakeTimerStatus(
            wake.ExitCode == 0,
            Policy(ac),
            Policy(dc),
            active,
            wake.ExitCode == 0 ? "Read from the active power plan." : "Windows did not report the wake-timer setting.");
        return new WindowsSleepDiagnostics(capability, wakeTimers);
    }

    private static WindowsWakeTimerPolicy Policy(uint? index) => index switch
    {
        0 => WindowsWakeTimerPolicy.Disabled,
        1 => WindowsWakeTimerPolicy.Enabled,
        2 => WindowsWakeTimerPolicy.ImportantOnly,
        _ => WindowsWakeTimerPolicy.Unknown,
    };
}

/// <summary>Sets the plugged-in and battery sleep timeouts of the active plan.</summary>
internal sealed class WindowsSleepTimeoutWriter(IPowerCfgRunner powerCfg) : IWindowsSleepTimeoutWriter
{
    public async Task ApplyAsync(SetWindowsSleepTimeoutPayload payload, CancellationToken cancellationToken = default)
    {
        if (payload.AcTimeoutMinutes is { } ac) await ChangeAsync("standby-timeout-ac", ac, cancellationToken).ConfigureAwait(false);
        if (payload.DcTimeoutMinutes is { } dc) await ChangeAsync("standby-timeout-dc", dc, cancellationToken).ConfigureAwait(false);
    }

    private async Task ChangeAsync(string setting, uint minutes, CancellationToken cancellationToken)
    {
        PowerCfgResult result = await powerCfg.RunAsync(
            ["/change", setting, minutes.ToString(CultureInfo.InvariantCulture)], cancellationToken).ConfigureAwait(false);
        if (result.ExitCode != 0)
            throw new InvalidOperationException("Windows did not accept the sleep timeout.");
    }
}

/// <summary>Turns on wake timers for the active plan when plugged in, so a scheduled wake can fire.</summary>
internal sealed class WindowsWakeTimerPrerequisite(IPowerCfgRunner powerCfg) : IWindowsWakeTimerPrerequisite
{
    public async Task EnsureAsync(CancellationToken cancellationToken)
    {
        PowerCfgResult set = await powerCfg.RunAsync(
            ["/setacvalueindex", "SCHEME_CURRENT", "SUB_SLEEP", "RTCWAKE", "1"], cancellationToken).ConfigureAwait(false);
        PowerCfgResult apply = set.ExitCode == 0
            ? await powerCfg.RunAsync(["/setactive", "SCHEME_CURRENT"], cancellationToken).ConfigureAwait(false)
            : set;
        if (apply.ExitCode != 0)
            throw new InvalidOperationException("Windows did not allow wake timers for the active power plan.");
    }
}

/// <summary>Reads whether the PC runs on mains power or on battery.</summary>
internal sealed class WindowsPowerSourceReader : IWindowsPowerSourceReader
{
    public WindowsPowerSource Read()
    {
        if (!NativeMethods.GetSystemPowerStatus(out NativeMethods.SystemPowerStatus status)) return WindowsPowerSource.Unknown;
        return status.AcLineStatus switch
        {
            1 => WindowsPowerSource.Ac,
            0 => WindowsPowerSource.Battery,
            _ => WindowsPowerSource.Unknown,
        };
    }
}

internal static class PowerCfgIndexes
{
    /// <summary>Reads the "Current AC/DC Power Setting Index" pair of one /query setting.</summary>
    internal static (uint? Ac, uint? Dc) Read(string output)
    {
        Match ac = Regex.Match(output, @"Current AC Power Setting Index:\s*0x([0-9a-fA-F]+)");
        Match dc = Regex.Match(output, @"Current DC Power Setting Index:\s*0x([0-9a-fA-F]+)");
        return (ac.Success ? uint.Parse(ac.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : null,
                dc.Success ? uint.Parse(dc.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : null);
    }
}
