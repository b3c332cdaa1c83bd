using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Peldedex.Service.SteamCmd;

/// <summary>
/// The host's receive rate over its wired interfaces that are up, in megabits per second. The
/// first sample only sets the starting point; later samples are smoothed over the last few
/// readings. Counter failures (NetworkInformationException, PlatformNotSupportedException,
/// OverflowException) reach the caller.
/// </summary>
internal sealed class EthernetReceiveRateTracker
{
    private const double Smoothing = 0.5;
    private long? _lastBytes;
    private long _lastTimestamp;
    private double? _smoothed;

    internal double? SampleMegabitsPerSecond()
    {
        long bytes = 0;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus == OperationalStatus.Up
                && adapter.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                    or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx)
            {
                bytes = checked(bytes + adapter.GetIPStatistics().BytesReceived);
            }
        }
        var now = Stopwatch.GetTimestamp();
        var previousBytes = _lastBytes;
        var elapsed = Stopwatch.GetElapsedTime(_lastTimestamp, now).TotalSeconds;
        _lastBytes = bytes;
        _lastTimestamp = now;
        // A counter that went backwards (an adapter left) gives no reading for this interval.
        if (previousBytes is not { } earlier || elapsed <= 0 || bytes < earlier)
        {
            return null;
        }
        var rate = (bytes - earlier) * 8 / 1_000_000d / elapsed;
        _smoothed = _smoothed is { } last ? last + (rate - last) * Smoothing : rate;
        return Math.Round(_smoothed.Value, 1, MidpointRounding.AwayFromZero);
    }
}
