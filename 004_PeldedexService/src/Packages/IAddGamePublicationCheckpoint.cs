namespace Peldedex.Service.Packages;

using Peldedex.Core.Configuration;
using System.Diagnostics.CodeAnalysis;

/// <summary>Service test seam. The production checkpoint stops after the profile is durable and before ready/running, so a stuck worker sees no completion until release and no staging cleanup runs.</summary>
internal interface IAddGamePublicationCheckpoint
{
    /// <summary>
    /// Called once the profile is durable; an implementation that blocks here holds back
    /// ready/running and staging cleanup.
    /// </summary>
    Task ProfilePublishedAsync(ServerProfile profile, CancellationToken cancellationToken);
}
