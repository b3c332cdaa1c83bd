using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service;

/// <summary>
/// Keeps elevation visible and right-timed (F4 follow-up): when the persisted Remote Portal configuration is
/// enabled at start, request the broker's single UAC approval right at start rather than in the middle of a later
/// repair; when it is disabled, do not, and let the broker be requested on demand. The request never fails the
/// service: denial suspends automatic external port testing; nothing else changes.
/// </summary>
internal sealed class ElevatedBrokerWarmupService : BackgroundService
{
    private readonly IElevatedBrokerWarmup _broker;
    private readonly IRemotePortalConfigurationStore _configurationStore;
    private readonly ExternalTestElevationGate _gate;
    private readonly ILogger<ElevatedBrokerWarmupService> _logger;

    public ElevatedBrokerWarmupService(
        IElevatedBrokerWarmup broker,
        IRemotePortalConfigurationStore configurationStore,
        ExternalTestElevationGate elevationGate,
        ILogger<ElevatedBrokerWarmupService> logger)
    {
        _broker = broker;
        _configurationStore = configurationStore;
        _gate = elevationGate;
        _logger = logger;
    }

    /// <summary>
    /// Kept as a separate static rule so the decision to prompt at start can be checked without
    /// running the service.
    /// </summary>
    internal static bool ShouldWarmUp(RemotePortalConfiguration configuration) => configuration.Enabled;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        RemotePortalConfiguration configuration;
        try
        {
            configuration = await _configurationStore.GetAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                "The Remote Portal configuration could not be read at start ({ExceptionType}); the elevated firewall broker will be requested when first needed",
                ex.GetType().Name);
            return;
        }

        // A disabled portal never triggers a prompt at start.
        if (!ShouldWarmUp(configuration))
        {
            return;
        }

        _logger.LogInformation(
            "Remote Portal is enabled, so Peldedex asks Windows for its elevated firewall broker now, at start; this one approval per Peldedex session then covers the automatic external port tests and firewall changes");
        try
        {
            await _broker.WarmUpAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any failure other than shutdown counts as a denial and pauses automatic tests; the
            // service keeps running.
            _gate.Suspend(ex.Message);
            _logger.LogWarning(
                "The elevated firewall broker was not approved at start: {Reason} Automatic external port tests are paused until a manual test from a server tile is approved; nothing else changes",
                ex.Message);
        }
    }
}
