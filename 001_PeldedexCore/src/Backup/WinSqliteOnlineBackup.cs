using System.Runtime.InteropServices;
using Peldedex.Core.IO;

namespace Peldedex.Core.Backup;

/// <summary>
/// SQLite's online backup API through winsqlite3, which ships with Windows. The API
/// copies a consistent database while the server may still be writing it.
/// </summary>
public sealed class WinSqliteOnlineBackup : ISqliteOnlineBackup
{
    // Open modes for sqlite3_open_v2.
    private const int OpenReadOnly = 0x00000001;
    private const int OpenReadWriteCreate = 0x00000004 | 0x00000002;
    /// <summary>
    /// SQLite result codes: 101 means every page has been copied, 5 (busy) and 6 (locked) are
    /// transient and retried, and 0 means a step copied pages and more remain.
    /// </summary>
    private const int Done = 101;
    private const int Busy = 5;
    private const int Locked = 6;

    public void Backup(
        string sourcePath,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        // Handles start at zero so the finally block can tell which ones were obtained and release
        // only those.
        var source = nint.Zero;
        var destination = nint.Zero;
        var backup = nint.Zero;
        try
        {
            if (NativeMethods.sqlite3_open_v2(
                    sourcePath,
                    out source,
                    OpenReadOnly,
                    nint.Zero) != 0)
            {
                throw new InvalidDataException("The world database could not be opened for a rollback point.");
            }
            // Wait briefly for the writer's lock; the poll loop below copes with the
            // rare transient busy that still gets through.
            NativeMethods.sqlite3_busy_timeout(source, 5000);
            if (NativeMethods.sqlite3_open_v2(
                    destinationPath,
                    out destination,
                    OpenReadWriteCreate,
                    nint.Zero) != 0)
            {
                throw new IOException("The rollback point database could not be created.");
            }
            backup = NativeMethods.sqlite3_backup_init(destination, "main", source, "main");
            if (backup == nint.Zero)
            {
                throw new InvalidDataException("SQLite refused the online backup of the world database.");
            }

            // The five-minute limit covers the whole loop, not each step, so a source that stays
            // busy ends in TimeoutException.
            var timeout = DateTime.UtcNow + TimeSpan.FromMinutes(5);
            while (true)
            {
                // Cancellation is checked once per step, so at most one 1024-page step runs after
                // it is requested.
                cancellationToken.ThrowIfCancellationRequested();
                var step = NativeMethods.sqlite3_backup_step(backup, 1024);
                if (step == Done)
                {
                    break;
                }
                if (step != 0 && step != Busy && step != Locked)
                {
                    throw new InvalidDataException("The online backup of the world database failed.");
                }
                if (DateTime.UtcNow > timeout)
                {
                    throw new TimeoutException("The world database stayed busy for the whole rollback copy.");
                }
                if (step != 0)
                {
                    // A plain OK means pages remain and the copy can go on at once.
                    Thread.Sleep(100);
                }
            }

            // The handle is zeroed right after finishing so the finally block does not finish it a
            // second time; a nonzero code reports an error from the backup.
            var finish = NativeMethods.sqlite3_backup_finish(backup);
            backup = nint.Zero;
            if (finish != 0)
            {
                throw new InvalidDataException("The online backup of the world database did not finish.");
            }
            // Prove the copy is a sound database on its own.
            if (QuickCheck(destination) != "ok")
            {
                throw new InvalidDataException("The rollback copy of the world database failed SQLite's integrity check.");
            }
        }
        finally
        {
            if (backup != nint.Zero)
            {
                NativeMethods.sqlite3_backup_finish(backup);
            }
            if (destination != nint.Zero)
            {
                NativeMethods.sqlite3_close(destination);
            }
            if (source != nint.Zero)
            {
                NativeMethods.sqlite3_close(source);
            }
        }
    }

    /// <summary>
    /// Returns the text of the first result row, which SQLite gives as "ok" for a sound database; a
    /// failed prepare, or a step that yields no row (100 is a row), returns null, which the caller
    /// treats as failure.
    /// </summary>
    private static string? QuickCheck(nint db)
    {
        var statement = nint.Zero;
        try
        {
            if (NativeMethods.sqlite3_prepare_v2(db, "PRAGMA quick_check", -1, out statement, nint.Zero) != 0)
            {
                return null;
            }
            return NativeMethods.sqlite3_step(statement) == 100
                ? Marshal.PtrToStringUTF8(NativeMethods.sqlite3_column_text(statement, 0))
                : null;
        }
        finally
        {
            if (statement != nint.Zero)
            {
                NativeMethods.sqlite3_finalize(statement);
            }
        }
    }
}
