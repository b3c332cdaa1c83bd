/*
 * Declares per-game process queries, a cancellable watchdog delay, a window poll-and-minimize call
 * keyed by a run identity, and a runtime prerequisite probe.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Core.Windows;
using Peldedex.Service.Infrastructure;

namespace Peldedex.Service;

/// <summary>
/// Each of the four IsAnyServerRunning queries answers only yes or no, with no per-process detail.
/// </summary>
internal interface ICoreKeeperProcessQuery
{
    bool IsAnyServerRunning();
}

internal interface IIcarusProcessQuery
{
    bool IsAnyServerRunning();
}

internal interface IIcarusWatchdogDelay
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}

internal interface IIcarusWindowPoller
{
    IcarusWindowPollResult PollAndMinimize(IcarusProcessRunIdentity identity);
}

internal interface IIcarusRuntimePrerequisiteProbe
{
    IcarusRuntimePrerequisiteState GetState();
}

internal interface IValheimProcessQuery
{
    bool IsAnyServerRunning();
}

internal interface IWindRoseProcessQuery
{
    bool IsAnyServerRunning();
}
