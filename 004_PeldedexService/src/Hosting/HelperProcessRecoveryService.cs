using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Hosting;

/// <summary>
/// Started right after edition priming: ends the helper processes a previous Service run left
/// behind, then lets <see cref="PeldedexHelperProcesses" /> record this run's helpers.
/// </summary>
internal sealed class HelperProcessRecoveryService(PeldedexPaths paths, ILogger<HelperProcessRecoveryService> logger) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        var directory = Path.Combine(paths.RuntimeDirectory, "helper-processes");
        foreach (var purpose in PeldedexHelperProcesses.EndLeftovers(directory))
        {
            logger.LogWarning("Ended helper process {Purpose} left running by an earlier Peldedex Service", purpose);
        }

        PeldedexHelperProcesses.RecordsDirectory = directory;
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
