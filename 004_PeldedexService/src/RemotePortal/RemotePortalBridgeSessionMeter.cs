/*
 * Accumulates bridge traffic counters for the process: Record validates one exchange's type and
 * sizes and adds them under a lock, Reset zeroes everything and restarts the start time, and
 * Snapshot copies every value under the same lock so readers never see a half-applied update.
 * Totals saturate instead of overflowing.
 */
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// One process-lifetime byte accumulator for background bridge traffic.
/// Only request and response lengths are supplied; the meter has no access to
/// authorization headers, payloads, response bodies, or request identifiers.
/// </summary>
internal sealed class RemotePortalBridgeSessionMeter
{
    /// <summary>
    /// Ceiling for every running total; equals 2^53 − 1.
    /// </summary>
    internal const long MaximumProjectedValue = 9_007_199_254_740_991L;

    private readonly TimeProvider _timeProvider;
    private readonly object _sync = new();
    /// <summary>
    /// Moved forward by Reset, so telemetry covers the span since the last reset rather than
    /// process start.
    /// </summary>
    private DateTimeOffset _startedAtUtc;
    private long _requestBytes;
    private long _responseBytes;
    private long _lastRequestBytes;
    private long _lastResponseBytes;
    private long _presenceProbeCount;
    private long _fullSyncCount;

    public RemotePortalBridgeSessionMeter(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        _startedAtUtc = _timeProvider.GetUtcNow().ToUniversalTime();
    }

    /// <summary>
    /// Only the literals "probe" and "sync" are accepted; all validation happens before the lock,
    /// so a rejected call changes nothing.
    /// </summary>
    public void Record(string requestType, int requestBytes, int responseBytes)
    {
        if (requestType is not "probe" and not "sync")
        {
            throw new ArgumentException(
                "A background bridge measurement must be a probe or sync.",
                nameof(requestType));
        }

        // Inclusive bounds: 0 to 262144 request bytes and 0 to 4194304 response bytes.
        if (requestBytes is < 0 or > 262144)
        {
            throw new ArgumentOutOfRangeException(nameof(requestBytes));
        }

        if (responseBytes is < 0 or > 4194304)
        {
            throw new ArgumentOutOfRangeException(nameof(responseBytes));
        }

        lock (_sync)
        {
            // The last-exchange fields are overwritten, not summed, so they describe only the most
            // recent call.
            _lastRequestBytes = requestBytes;
            _lastResponseBytes = responseBytes;
            _requestBytes = SaturatingAdd(_requestBytes, requestBytes);
            _responseBytes = SaturatingAdd(_responseBytes, responseBytes);
            if (requestType == "sync")
            {
                _fullSyncCount = SaturatingAdd(_fullSyncCount, 1);
            }
            else
            {
                _presenceProbeCount = SaturatingAdd(_presenceProbeCount, 1);
            }
        }
    }

    public void Reset()
    {
        lock (_sync)
        {
            _startedAtUtc = _timeProvider.GetUtcNow().ToUniversalTime();
            _requestBytes = 0;
            _responseBytes = 0;
            _lastRequestBytes = 0;
            _lastResponseBytes = 0;
            _presenceProbeCount = 0;
            _fullSyncCount = 0;
        }
    }

    public RemotePortalBridgeSessionTelemetry Snapshot()
    {
        lock (_sync)
        {
            return new RemotePortalBridgeSessionTelemetry
            {
                StartedAtUtc = _startedAtUtc,
                RequestBytes = _requestBytes,
                ResponseBytes = _responseBytes,
                LastRequestBytes = _lastRequestBytes,
                LastResponseBytes = _lastResponseBytes,
                PresenceProbeCount = _presenceProbeCount,
                FullSyncCount = _fullSyncCount
            };
        }
    }

    /// <summary>
    /// Adds unless the sum would pass the ceiling: with current at MaximumProjectedValue − 10,
    /// adding 20 yields MaximumProjectedValue, and later adds keep it there. Comparing against
    /// MaximumProjectedValue − current keeps the check itself from overflowing.
    /// </summary>
    private static long SaturatingAdd(long current, long increment)
    {
        return increment <= MaximumProjectedValue - current
            ? current + increment
            : MaximumProjectedValue;
    }
}
