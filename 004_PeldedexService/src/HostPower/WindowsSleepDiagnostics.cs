using Peldedex.Core.Power;

namespace Peldedex.Service.HostPower;

/// <summary>What Windows says about sleep support and wake timers on this PC.</summary>
internal sealed record WindowsSleepDiagnostics(
    WindowsSleepCapabilityStatus Capability,
    WindowsWakeTimerStatus WakeTimers);

internal interface IWindowsSleepDiagnosticsReader
{
    Task<WindowsSleepDiagnostics> ReadAsync(CancellationToken cancellationToken = default);
}
