/*
 * Records where an activity's request came from; explicit values fix each number.
 */
namespace Peldedex.Core.Activity;

public enum PeldedexActivityOrigin
{
    Service = 0,
    Native = 1,
    LocalWeb = 2,
    RemotePortal = 3,
    Discord = 4,
    Scheduler = 5,
    Recovery = 6
}
