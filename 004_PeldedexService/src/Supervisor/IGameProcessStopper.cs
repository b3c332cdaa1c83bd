namespace Peldedex.Service.Supervisor;

using Peldedex.Core.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

/// <summary>Attempts a graceful main-window close, then a forced backstop only when no window responds, within a budget.</summary>
[ExcludeFromCodeCoverage(Justification = "Live process-tree signals; graceful/forced/no-window/negative-budget/expired plans and forced-failure fail-closed covered")]
internal interface IGameProcessStopper { Task StopAsync(ServerProfile profile, Process process, CancellationToken cancellationToken); }
