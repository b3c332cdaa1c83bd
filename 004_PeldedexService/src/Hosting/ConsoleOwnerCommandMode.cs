/*
 * Console owner command modes, with None at 0 as the default.
 */
namespace Peldedex.Service.Hosting;

internal enum ConsoleOwnerCommandMode
{
    None,
    Status,
    StatusCheck,
    Game
}
