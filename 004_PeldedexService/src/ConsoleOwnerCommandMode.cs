/*
 * Enumerates four command modes, with None as the zero default.
 */
namespace Peldedex.Service;

internal enum ConsoleOwnerCommandMode {
    None = 0,
    Status = 1,
    StatusCheck = 2,
    Game = 3,
}
