/*
 * Reads whether the PC runs on AC, battery or an unknown source; Unknown is the default.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Service.HostPower;

internal enum WindowsPowerSource
{
    Unknown,
    Ac,
    Battery
}

internal interface IWindowsPowerSourceReader
{
    WindowsPowerSource Read();
}
