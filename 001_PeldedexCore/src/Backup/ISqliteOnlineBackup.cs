using System.Threading;

namespace Peldedex.Core.Backup;

/// <summary>Copies a live SQLite database to another file.</summary>
public interface ISqliteOnlineBackup
{
    /// <summary>
    /// Takes file paths for both ends. The token lets a caller cancel a long copy.
    /// </summary>
    void Backup(string sourcePath, string destinationPath, CancellationToken cancellationToken);
}
