using Peldedex.Core;

namespace Peldedex.Service.Supervisor;

/// <summary>One timestamped observation of a managed server.</summary>
internal sealed record ServerHistorySample(
    Guid ProfileId,
    string DisplayName,
    string PackageId,
    DateTimeOffset AtUtc,
    bool Running,
    int? ReliableOnlineCount,
    IReadOnlyCollection<string> ReliableRoster,
    DateTimeOffset? StallSinceUtc);
