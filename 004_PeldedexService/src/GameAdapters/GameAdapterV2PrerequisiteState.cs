/*
 * Four prerequisite states with implicit values; Available is first and so the default.
 */
namespace Peldedex.Service.GameAdapters;

internal enum GameAdapterV2PrerequisiteState
{
    Available,
    Unavailable,
    Untrusted,
    InvalidDefinition
}
