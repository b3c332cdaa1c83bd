using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Security;
using Peldedex.Core.Windows;
using Peldedex.Discord.NotificationMessages;

namespace Peldedex.Service;

/// <summary>
/// Each output line is passed to the callback; the result is the exit code.
/// </summary>
internal interface ISteamCmdProcessRunner
{
    Task<int> RunAsync(SteamCmdInstallPlan plan, Func<string, Task> output, CancellationToken cancellationToken);
}

internal interface ISteamAppInfoReader
{
    Task<string> ReadAppInfoAsync(string steamCmdExecutable, string workingDirectory, uint appId, CancellationToken cancellationToken);
}

/// <summary>
/// Called before a profile takes a mutation lease.
/// </summary>
internal interface IPlayerActivitySamplingCheckpoint
{
    Task BeforeMutationLeaseAsync(Guid profileId, CancellationToken cancellationToken);
}

internal interface IPermanentGameRemovalCheckpoint
{
    Task PathStagedAsync(PermanentGameRemovalPath path, CancellationToken cancellationToken);
}

internal interface IAddGamePublicationCheckpoint
{
    Task ProfilePublishedAsync(ServerProfile profile, CancellationToken cancellationToken);
}
