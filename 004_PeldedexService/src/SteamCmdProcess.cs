/*
 * Declares an executable verifier and a process-state query for an expected executable, with three
 * explicit process states.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;
using Peldedex.Core.Security;

namespace Peldedex.Service;

internal interface ISteamCmdExecutableVerifier
{
    SteamCmdExecutableVerification Verify(string executablePath);
}

internal interface IPortableSteamCmdProcessQuery
{
    PortableSteamCmdProcessState GetState(string expectedExecutable);
}

internal enum PortableSteamCmdProcessState
{
    /// <summary>
    /// None is zero, so the default state is None.
    /// </summary>
    None = 0,
    Running = 1,
    Unverified = 2,
}
