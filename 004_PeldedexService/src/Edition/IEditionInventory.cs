/*
 * Edition inputs: list servers as id and name pairs, read one server's nullable status, count its
 * local backups, and read an edition answer that may be null.
 */
using Peldedex.Core.Runtime;
using Peldedex.Core.Configuration;
using Peldedex.Service.Backups;

namespace Peldedex.Service.Edition;

public interface IEditionInventory
{
    Task<IReadOnlyList<(Guid ProfileId, string Name)>> ListServersAsync(CancellationToken cancellationToken);
    Task<ServerStatus?> GetStatusAsync(Guid profileId, CancellationToken cancellationToken);
    Task<int> CountLocalBackupsAsync(Guid profileId, CancellationToken cancellationToken);
}

public interface IEditionSource
{
    Task<EditionSourceAnswer?> ReadAsync(CancellationToken cancellationToken);
}
