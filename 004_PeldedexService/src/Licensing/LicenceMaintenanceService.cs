using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldedex.Service.Edition;

namespace Peldedex.Service.Licensing;

/// <summary>
/// Renews the licence when it is due and reads the edition again, every few hours while the
/// service runs, so an expiry or a renewal takes effect without a restart.
/// </summary>
public sealed class LicenceMaintenanceService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly LicenceMaintenance _maintenance;
    private readonly PeldedexEditionCoordinator _edition;
    private readonly ILogger<LicenceMaintenanceService> _logger;

    public LicenceMaintenanceService(
        LicenceMaintenance maintenance,
        PeldedexEditionCoordinator edition,
        ILogger<LicenceMaintenanceService> logger)
    {
        _maintenance = maintenance;
        _edition = edition;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await _maintenance.RenewIfDueAsync(stoppingToken).ConfigureAwait(false);
                await _edition.GetStatusAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception problem) when (problem is not OperationCanceledException)
            {
                _logger.LogWarning(problem, "Licence maintenance failed; it runs again later.");
            }

            try
            {
                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }
}
