using System.Runtime.Versioning;
using Peldedex.Core.Configuration;
using Peldedex.Core.Games;
using Peldedex.Core.Runtime;
using Peldedex.Service.ExecutionIncidents;

namespace Peldedex.Service.Games;

internal interface ICoreKeeperProcessQuery
{
    /// <summary>
    /// Takes no profile, so the answer covers the whole host.
    /// </summary>
    bool IsAnyServerRunning();
}
