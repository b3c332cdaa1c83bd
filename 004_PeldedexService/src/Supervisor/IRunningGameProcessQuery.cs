/*
 * Queries a game process by its numeric process id, returning a RunningGameProcessQueryResult as a
 * ValueTask.
 */
namespace Peldedex.Service.Supervisor;

using Peldedex.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

/// <summary>Deny-by-default service-owned process identity.</summary>
internal interface IRunningGameProcessQuery
{
    ValueTask<RunningGameProcessQueryResult> QueryAsync(int processId, CancellationToken cancellationToken);
}
