/*
 * Polls the window of a given Icarus run identity and may minimize it. It reports one of five
 * results, from still waiting to identity mismatch.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Games;

internal enum IcarusWindowPollResult
{
    WaitingForWindow,
    Minimized,
    ProcessUnavailable,
    IdentityMismatch,
    InspectionUnavailable
}

internal interface IIcarusWindowPoller
{
    IcarusWindowPollResult PollAndMinimize(IcarusProcessRunIdentity identity);
}
