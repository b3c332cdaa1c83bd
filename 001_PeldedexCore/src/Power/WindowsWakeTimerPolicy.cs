/*
 * The Windows wake timer policy, with Unknown as the zero default.
 */
namespace Peldedex.Core.Power;

public enum WindowsWakeTimerPolicy
{
    Unknown = 0,
    Disabled,
    Enabled,
    ImportantOnly
}
