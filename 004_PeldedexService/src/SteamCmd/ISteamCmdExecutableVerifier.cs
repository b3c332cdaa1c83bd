namespace Peldedex.Service.SteamCmd;

using Peldedex.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

/// <summary>Verify the completed executable with Steam's public Authenticode certificate.</summary>
[ExcludeFromCodeCoverage(Justification = "Native Windows Authenticode API wrapper; explicit behavior is covered through the injected verifier and orchestration tests")]
internal interface ISteamCmdExecutableVerifier
{
    /// <summary>
    /// Returns a verification value for the given path; call it after the executable is fully
    /// written.
    /// </summary>
    SteamCmdExecutableVerification Verify(string executablePath);
}
