/*
 * Wraps another hosted service and starts or stops it to follow the edition. StartAsync subscribes
 * to edition changes and applies the current edition, and each later change is applied in the
 * background. A one-slot semaphore serializes every transition, and _started tracks whether the
 * inner service runs, so repeated changes to the same edition do nothing. Once StopAsync has run,
 * _stopping turns any later change into a no-op, so a change that arrives during shutdown cannot
 * restart the inner service.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Edition;

namespace Peldedex.Service.Edition;

/// <summary>
/// Runs a background service only while the edition does not hold its feature back: not started
/// while held, started when the edition changes to one that allows it, stopped when it changes to
/// one that holds it.
/// </summary>
public sealed class EditionGatedHostedService : IHostedService
{
    private readonly IHostedService _inner;
    private readonly string _featureId;
    private readonly PeldedexEditionCoordinator _edition;
    private readonly ILogger<EditionGatedHostedService> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _started;
    private bool _stopping;

    public EditionGatedHostedService(
        IHostedService inner,
        string featureId,
        PeldedexEditionCoordinator edition,
        ILogger<EditionGatedHostedService> logger)
    {
        _inner = inner;
        _featureId = featureId;
        _edition = edition;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _edition.EditionChanged += OnEditionChanged;
        await FollowAsync(_edition.Current, cancellationToken).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _edition.EditionChanged -= OnEditionChanged;
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _stopping = true;
            if (_started)
            {
                _started = false;
                await _inner.StopAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// An event handler cannot await, so the task is discarded; FollowSafelyAsync logs any failure
    /// so the exception is not left unobserved.
    /// </summary>
    private void OnEditionChanged(PeldedexEditionStatus status)
        => _ = FollowSafelyAsync(status);

    private async Task FollowSafelyAsync(PeldedexEditionStatus status)
    {
        try
        {
            await FollowAsync(status, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception problem)
        {
            _logger.LogWarning(problem, "The {Feature} service did not follow the edition change.", _featureId);
        }
    }

    private async Task FollowAsync(PeldedexEditionStatus status, CancellationToken cancellationToken)
    {
        // A feature is held only in a demo edition that lists its id; any other edition lets the
        // inner service run.
        var held = status.IsDemo && status.HeldBackFeatures.Any(feature => feature.Id == _featureId);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_stopping)
            {
                return;
            }

            if (!held && !_started)
            {
                await _inner.StartAsync(cancellationToken).ConfigureAwait(false);
                _started = true;
            }
            else if (held && _started)
            {
                // The flag is cleared before the stop, so if the inner stop throws, the wrapper
                // still counts the service as stopped.
                _started = false;
                await _inner.StopAsync(cancellationToken).ConfigureAwait(false);
            }
            else if (held)
            {
                _logger.LogInformation("The {Feature} service is held back in this edition.", _featureId);
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
