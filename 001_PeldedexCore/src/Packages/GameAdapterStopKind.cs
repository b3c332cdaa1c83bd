/*
 * Enumerates the ways a game adapter can stop a server: killing the process tree, closing windows,
 * or sending save-and-exit commands over a console, stdin, TCP or HTTP.
 */
namespace Peldedex.Core.Packages;

public enum GameAdapterStopKind
{
    KillProcessTree,
    CloseMainWindowThenKill,
    ConsoleSaveExit,
    TerrariaStdinSaveExit,
    ValheimBreakSaveExit,
    CoreKeeperCloseSaveExit,
    EnshroudedBreakSaveExit,
    StdinCommandSaveExit,
    ConsoleBreakSaveExit,
    TcpConsoleCommandSaveExit,
    HttpPostSaveExit,
    TerrariaStdinSave,
    CommandThenProcessTree,
    GracefulClosePath,
    BoundedCleanClose,
    CtrlCGracefulThenForceTree,
    ConsoleOwner,
    Unsupported,
    /// <summary>
    /// The last five members are aliases that reuse earlier values, so each compares equal to the
    /// member it names.
    /// </summary>
    ProcessTree = KillProcessTree,
    StdinClose = TerrariaStdinSaveExit,
    ConsoleCommand = ConsoleSaveExit,
    DeclaredCommand = StdinCommandSaveExit,
    ConsoleCancellation = ConsoleBreakSaveExit,
}
