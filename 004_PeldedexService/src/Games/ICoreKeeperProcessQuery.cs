/*
 * Answers synchronously whether any Core Keeper server is running.
 */
using System.Runtime.Versioning;
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Games;

internal interface ICoreKeeperProcessQuery
{
    bool IsAnyServerRunning();
}
