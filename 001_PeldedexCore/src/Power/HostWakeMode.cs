/*
 * How the host is woken: external Wake-on-LAN by default, or Windows wake timers.
 */
namespace Peldedex.Core.Power;

public enum HostWakeMode
{
    ExternalWakeOnLan = 0,
    WindowsWakeTimers
}
