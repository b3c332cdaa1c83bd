/*
 * Update availability result with fixed values; Unavailable is zero and the default.
 */
namespace Peldedex.Core.Updates;

public enum PeldedexUpdateAvailability
{
    Unavailable = 0,
    Current = 1,
    Available = 2
}
