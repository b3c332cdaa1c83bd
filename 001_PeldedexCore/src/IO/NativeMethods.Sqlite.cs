/*
 * Plain P/Invokes pass winsqlite3's connection, statement and backup objects around as nint. Each
 * object the caller opens, prepares or starts must be released by the caller with the matching
 * close, finalize or finish call. Strings go to native code as UTF-8.
 */
using System.Runtime.InteropServices;

namespace Peldedex.Core.IO;

/// <summary>
/// winsqlite3 (shipped with Windows) calls for the online backup of a live world database, and
/// the hard link a rollback point shares with its predecessor.
/// </summary>
public static partial class NativeMethods
{
    private const string WinSqlite = "winsqlite3.dll";

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string filename, out nint db, int flags, nint vfs);

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_close(nint db);

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_busy_timeout(nint db, int milliseconds);

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern nint sqlite3_backup_init(nint destination, [MarshalAs(UnmanagedType.LPUTF8Str)] string destinationName, nint source, [MarshalAs(UnmanagedType.LPUTF8Str)] string sourceName);

    /// <summary>
    /// A negative page count copies all remaining pages in one step. The return value is SQLite's
    /// status code, which reports completion separately from busy or locked conditions that can be
    /// retried.
    /// </summary>
    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_backup_step(nint backup, int pages);

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_backup_finish(nint backup);

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_prepare_v2(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int bytes, out nint statement, nint tail);

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_step(nint statement);

    /// <summary>
    /// The returned pointer is UTF-8 text owned by the statement and stays valid only until the
    /// next step or finalize, so it must be copied out first.
    /// </summary>
    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern nint sqlite3_column_text(nint statement, int column);

    [DllImport(WinSqlite, CallingConvention = CallingConvention.StdCall)]
    public static extern int sqlite3_finalize(nint statement);

    /// <summary>
    /// The new link's name comes first and the existing file second. Because SetLastError is set,
    /// the cause of a false result is read from Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CreateHardLinkW(string fileName, string existingFileName, nint securityAttributes);
}
