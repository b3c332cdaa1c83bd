/*
 * Declares a per-profile pair of protect and unprotect calls over byte arrays.
 */
namespace Peldedex.Service;

internal interface IStarRuptureSettingsStateProtector
{
    byte[] Protect(Guid profileId, byte[] clear);
    byte[] Unprotect(Guid profileId, byte[] protectedBytes);
}
