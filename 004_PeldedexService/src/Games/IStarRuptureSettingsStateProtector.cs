/*
 * Protects and unprotects byte arrays, with each call scoped by a profile id.
 */
using Peldedex.Core.Updates;
using Peldedex.Service.Backups;
using System.Runtime.InteropServices;

namespace Peldedex.Service.Games;

internal interface IStarRuptureSettingsStateProtector
{
    byte[] Protect(Guid profileId, byte[] clear);
    byte[] Unprotect(Guid profileId, byte[] protectedBytes);
}
