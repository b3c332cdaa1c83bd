/*
 * Enums for a game adapter's line ending and its method of copying a live save for rollback; Lf
 * and CopyFinishedSave are the defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;
using Peldedex.Core.IO;

namespace Peldedex.Core.Packages;

public enum GameAdapterLineEnding
{
    Lf,
    CrLf,
}

public enum GameAdapterLiveRollbackMethod
{
    CopyFinishedSave,

    SaveCommandThenCopy,

    SqliteOnlineBackup,
}
