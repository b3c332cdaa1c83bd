/*
 * Declares a query that returns nullable file attributes for a full path.
 */
using Peldedex.Core.Accounts;
using Peldedex.Core.Backups;
using Peldedex.Core.Configuration;

namespace Peldedex.Service;

internal interface IRunningGameFileSystemQuery
{
    FileAttributes? TryGetAttributes(string fullPath);
}
