using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Firewall;

/// <summary>
/// Requests the elevated firewall broker once, when the service starts, so that Peldedex asks Windows
/// for it at a moment the operator expects rather than in the middle of a run.
///
/// A disabled Remote Portal returns before touching the broker. No state file is written from this path.
/// </summary>
internal sealed class ElevatedBrokerWarmupService : BackgroundService
{
    private readonly IElevatedBrokerWarmup _broker;
    private readonly IRemotePortalConfigurationStore _configurationStore;
    private readonly ExternalTestElevationGate _elevationGate;
    private readonly ILogger<ElevatedBrokerWarmupService> _logger;

    public ElevatedBrokerWarmupService(
        IElevatedBrokerWarmup broker,
        IRemotePortalConfigurationStore configurationStore,
        ExternalTestElevationGate elevationGate,
        ILogger<ElevatedBrokerWarmupService> logger)
    {
        _broker = broker;
        _configurationStore = configurationStore;
        _elevationGate = elevationGate;
        _logger = logger;
    }

    /// <summary>
    /// Whether the broker is asked for at start, decided from the persisted Remote Portal
    /// configuration. True exactly when the portal is enabled.
    /// </summary>
    internal static bool ShouldWarmUp(RemotePortalConfiguration configuration)
    {
        return configuration.Enabled;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        RemotePortalConfiguration configuration;
        try
        {
            configuration = await _configurationStore.GetAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown during the read is not an error: leave quietly, without a warning and
            // without touching the broker.
            return;
        }
        catch (Exception exception)
        {
            // A failed read only skips the warm-up; the gate is not suspended, so automatic tests
            // still request elevation later.
            _logger.LogWarning(
                "The Remote Portal configuration could not be read at start ({ExceptionType}); the elevated firewall broker will be requested when first needed",
                exception.GetType().Name);
            return;
        }

        // A disabled portal leaves both the broker and the gate untouched.
        if (!ShouldWarmUp(configuration))
        {
            return;
        }

        _logger.LogInformation(
            "Remote Portal is enabled, so Peldedex asks Windows for its elevated firewall broker now, at start; this one approval per Peldedex session then covers the automatic external port tests and firewall changes");

        try
        {
            // The first broker request carries the Windows approval prompt, so it happens here
            // rather than during a test run.
            await _broker.WarmUpAsync(stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Cancellation at shutdown is not a refusal, so the gate is left open.
            return;
        }
        catch (Exception exception)
        {
            // Deliberately not retried and not failed. The failure suspends the periodic external
            // port test until a manual test resumes it.
            _elevationGate.Suspend(exception.Message);
            // The exception message becomes the gate's SuspendedReason, so Suspend requires it to
            // be non-blank.
            _logger.LogWarning(
                "The elevated firewall broker was not approved at start: {Reason} Automatic external port tests are paused until a manual test from a server tile is approved; nothing else changes",
                exception.Message);
        }
    }
}
