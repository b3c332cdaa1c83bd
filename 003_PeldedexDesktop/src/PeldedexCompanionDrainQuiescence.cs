/*
 * Counts consecutive drain polls that found neither a verified companion nor a same-path process.
 * It reports closure only when that count reaches the required number, and any busy poll resets
 * the count to zero.
 */
namespace Peldedex.Desktop;

/// <summary>
/// Separates an observed zero from closure after detached Web descendants have drained.
/// </summary>
internal sealed class PeldedexCompanionDrainQuiescence
{
    private readonly int _requiredQuietObservations;
    private int _quietObservations;

    internal PeldedexCompanionDrainQuiescence(int requiredQuietObservations)
    {
        if (requiredQuietObservations <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requiredQuietObservations));
        }

        _requiredQuietObservations = requiredQuietObservations;
    }

    internal bool Observe(bool foundVerifiedCompanion, int samePathProcessCount)
    {
        if (samePathProcessCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(samePathProcessCount));
        }

        if (foundVerifiedCompanion || samePathProcessCount > 0)
        {
            _quietObservations = 0;
            return false;
        }

        // Example with three required: quiet, quiet, busy, quiet, quiet, quiet returns true only
        // on the sixth call. After that the counter keeps rising, so later quiet calls also return
        // true.
        return ++_quietObservations >= _requiredQuietObservations;
    }
}
