namespace Peldedex.Service.Supervisor;

using Peldedex.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

/// <summary>Deny-by-default service-owned process identity.</summary>
[ExcludeFromCodeCoverage(Justification = "Thin live process snapshot adapter; pure decision table asserts every status, profile, durable-identity, and process result.")]
internal interface IRunningGameProcessQuery
{
    /// <summary>
    /// Takes only a process id; start time and executable are checked against persisted identity.
    /// </summary>
    ValueTask<RunningGameProcessQueryResult> QueryAsync(int processId, CancellationToken cancellationToken);
}
