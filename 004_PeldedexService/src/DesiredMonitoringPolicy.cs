/*
 * Declares a reader that reports the current power source, defaulting to Unknown.
 */
using Peldedex.Core.Power;

namespace Peldedex.Service;

internal interface IWindowsPowerSourceReader
{
    WindowsPowerSource Read();
}

internal enum WindowsPowerSource
{
    Unknown,
    Ac,
    Battery,
}
