namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.Power;
using System.Diagnostics.CodeAnalysis;

/// <summary>Reads host adapter/firmware truth only for the selected interface. It never arms wake or sends packets.</summary>
internal interface INetworkWakeReader
{
    /// <summary>
    /// Selects the adapter by its description string, not by index or LUID.
    /// </summary>
    Task<NetworkWakeState> ReadAsync(string adapterDescription, CancellationToken cancellationToken);
}
