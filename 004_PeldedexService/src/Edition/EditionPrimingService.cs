using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Edition;

/// <summary>
/// Reads the edition once at start, before the services registered after it, so their edition
/// checks see the real answer rather than the full-version default.
/// </summary>
public sealed class EditionPrimingService : IHostedService
{
    private readonly PeldedexEditionCoordinator _edition;
    private readonly ILogger<EditionPrimingService> _logger;

    public EditionPrimingService(PeldedexEditionCoordinator edition, ILogger<EditionPrimingService> logger)
    {
        _edition = edition;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var status = await _edition.GetStatusAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Edition: {Edition} ({Source}).", status.Edition, status.Source);
        }
        catch (Exception problem) when (problem is not OperationCanceledException)
        {
            _logger.LogWarning(problem, "The edition could not be read at start.");
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
