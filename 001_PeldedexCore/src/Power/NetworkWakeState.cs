/*
 * Whether network wake is permitted; Unknown is the zero default.
 */
namespace Peldedex.Core.Power;

public enum NetworkWakeState
{
    Unknown = 0,
    Allowed,
    NotAllowed
}
