using Peldedex.Core.Licensing;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.Licensing;

/// <summary>
/// The time licence expiry is judged by: the machine's clock, except that a clock set back by more
/// than <see cref="LicenceService.ClockTolerance"/> behind the latest time already seen reads as
/// that latest time, so turning the clock back does not extend a licence.
/// </summary>
public sealed class LicenceClock
{
    private readonly string _path;
    private readonly TimeProvider _time;
    private readonly AtomicJsonStore _json = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LicenceClock(PeldedexPaths paths, TimeProvider time)
    {
        _path = LicenceFiles.ClockPath(paths);
        _time = time;
    }

    public async Task<DateTimeOffset> NowAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = _time.GetUtcNow();
            LicenceClockState? seen;
            try
            {
                seen = await _json.ReadAsync<LicenceClockState>(_path, cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidDataException)
            {
                seen = null;
            }

            if (seen is not null && now < seen.LatestSeenUtc - LicenceService.ClockTolerance)
            {
                return seen.LatestSeenUtc;
            }

            if (seen is null || now > seen.LatestSeenUtc)
            {
                await _json.WriteAsync(_path, new LicenceClockState(now), cancellationToken).ConfigureAwait(false);
            }

            return now;
        }
        finally
        {
            _gate.Release();
        }
    }

    internal sealed record LicenceClockState(DateTimeOffset LatestSeenUtc);
}
