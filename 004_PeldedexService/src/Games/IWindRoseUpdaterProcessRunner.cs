using System.Diagnostics;
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Games;

/// <summary>
/// Run returns only after the launched process is confirmed exited. Every exception is
/// categorically failed before destination publication; process outcome and termination
/// then determine whether the archived source is safe to clear.
/// </summary>
internal interface IWindRoseUpdaterProcessRunner
{
    /// <summary>
    /// Both time limits and the token come from the caller. None of them is fixed by this contract.
    /// </summary>
    Task<int> RunAsync(
        ProcessStartInfo startInfo,
        TimeSpan maximumRunTime,
        TimeSpan maximumTerminationTime,
        CancellationToken cancellationToken);
}
