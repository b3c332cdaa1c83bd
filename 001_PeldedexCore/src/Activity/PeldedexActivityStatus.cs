/*
 * Lifecycle status of an activity, with numbers fixed from 0 to 3.
 */
namespace Peldedex.Core.Activity;

public enum PeldedexActivityStatus
{
    Running = 0,
    Completed = 1,
    Failed = 2,
    Unavailable = 3
}
