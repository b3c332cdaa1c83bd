/*
 * Classifies a managed port rule; an unset value defaults to Missing, the zero member.
 */
namespace Peldedex.Core.ManagedPorts;

public enum ManagedPortRuleState
{
    Missing,
    Managed,
    ManagedElsewhere,
    LegacyConflict,
    ForeignConflict,
    DuplicateConflict
}
