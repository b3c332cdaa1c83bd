/*
 * How shutdown treats games: no reservation, stop them, or leave them running for an update.
 */
namespace Peldedex.Service.Supervisor;

internal enum ShutdownReservationMode { None, StopGames, LeaveGamesRunningForUpdate }
