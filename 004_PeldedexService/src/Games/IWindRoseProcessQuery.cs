/*
 * Answers synchronously whether any Wind Rose server is running.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Games;

internal interface IWindRoseProcessQuery
{
    bool IsAnyServerRunning();
}
