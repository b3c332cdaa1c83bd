using Peldedex.Core.Runtime;

namespace Peldedex.Service.HostPower;

internal interface IEmptySleepFactsSource
{
    /// <summary>
    /// Read-only. It has no method that requests sleep.
    /// </summary>
    Task<EmptySleepFacts> ReadAsync(CancellationToken cancellationToken);
}

/// <summary>One configured server as the sleep evaluation sees it (AD-260).</summary>
internal sealed record EmptySleepServer(Guid Id, string DisplayName, ServerState State, int? KnownPlayers);

/// <summary>The single fact set one evaluation pass uses: every question is answered from one
/// snapshot, never refreshed between conditions (AD-260: close a TOCTOU gap).</summary>
internal sealed record EmptySleepFacts(
    IReadOnlyList<EmptySleepServer> Servers,
    string? RunningOperationTitle,
    bool OffsiteUploadRunning,
    TimeSpan? SinceLastInput);
