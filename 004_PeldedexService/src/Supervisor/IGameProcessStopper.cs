namespace Peldedex.Service.Supervisor;

using Peldedex.Core.Configuration;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

/// <summary>Attempts a graceful main-window close, then a forced backstop only when no window responds, within a budget.</summary>
internal interface IGameProcessStopper { Task StopAsync(ServerProfile profile, Process process, CancellationToken cancellationToken); }
