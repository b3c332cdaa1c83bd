/*
 * Declares a query by process id that returns a ValueTask, and a stopper that takes a profile and
 * a Process.
 */
using System.Diagnostics;
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal interface IRunningGameProcessQuery
{
    ValueTask<RunningGameProcessQueryResult> QueryAsync(int processId, CancellationToken cancellationToken);
}

internal interface IGameProcessStopper
{
    Task StopAsync(ServerProfile profile, Process process, CancellationToken cancellationToken);
}
