/*
 * Actions on one server profile: stop it, back it up with a bool result, warn players with the
 * remaining time, and read its server name.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;

namespace Peldedex.Service.Edition;

public interface IDemoTimeLimitActions
{
    Task StopAsync(Guid profileId, CancellationToken cancellationToken);
    Task<bool> BackupAsync(Guid profileId, CancellationToken cancellationToken);
    Task WarnPlayersAsync(Guid profileId, TimeSpan remaining, CancellationToken cancellationToken);
    Task<string> GetServerNameAsync(Guid profileId, CancellationToken cancellationToken);
}
