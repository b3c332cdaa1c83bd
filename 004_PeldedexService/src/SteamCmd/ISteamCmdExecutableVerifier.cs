namespace Peldedex.Service.SteamCmd;

using Peldedex.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

/// <summary>Verify the completed executable with Steam's public Authenticode certificate.</summary>
internal interface ISteamCmdExecutableVerifier
{
    /// <summary>
    /// Returns a verification value for the given path; call it after the executable is fully
    /// written.
    /// </summary>
    SteamCmdExecutableVerification Verify(string executablePath);
}
