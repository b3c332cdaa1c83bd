namespace Peldedex.Service.Pipe;

using System.Collections.Frozen;
using Peldedex.Core.Ipc;

/// <summary>
/// Every defined pipe operation, each entry here and nowhere else.
/// </summary>
internal static class PipeOperationTable
{
    /// <summary>
    /// These are raw numbers rather than enum members, so the check casts. Registering any of them
    /// makes the table build throw.
    /// </summary>
    internal static readonly FrozenSet<int> ReservedNumbers = FrozenSet.ToFrozenSet([0, 67, 68]);

    /// <summary>
    /// Built in the static initializer. If any check below fails, the failure surfaces on first use
    /// of this class as a TypeInitializationException.
    /// </summary>
    internal static readonly FrozenDictionary<PipeOperation, PipeOperationEntry> Entries = Build();

    /// <summary>
    /// Returns null for any operation not registered, including the reserved numbers.
    /// </summary>
    internal static PipeOperationEntry? Find(PipeOperation operation)
    {
        return Entries.TryGetValue(operation, out var entry) ? entry : null;
    }

    private static FrozenDictionary<PipeOperation, PipeOperationEntry> Build()
    {
        var index = new Dictionary<PipeOperation, PipeOperationEntry>();
        // Checks run per entry in this order. The concatenation order only decides which family's
        // duplicate gets reported.
        foreach (var entry in ServicePipeHandlers.Operations
                 .Concat(ServerPipeHandlers.Operations)
                 .Concat(GamePackagePipeHandlers.Operations)
                 .Concat(BackupPipeHandlers.Operations)
                 .Concat(OffsitePipeHandlers.Operations)
                 .Concat(FirewallPipeHandlers.Operations)
                 .Concat(ManagedPortsPipeHandlers.Operations)
                 .Concat(RemotePortalPipeHandlers.Operations)
                 .Concat(DiscordPipeHandlers.Operations)
                 .Concat(NotificationPipeHandlers.Operations)
                 .Concat(HostPowerPipeHandlers.Operations)
                 .Concat(ModPipeHandlers.Operations)
                 .Concat(UpdatePipeHandlers.Operations)
                 .Concat(DiagnosticsPipeHandlers.Operations)
                 .Concat(FeedbackPipeHandlers.Operations)
                 .Concat(HostSettingsPipeHandlers.Operations)
                 .Concat(UsageStatisticsPipeHandlers.Operations)
                 .Concat(EditionPipeHandlers.Operations)
                 .Concat(PeldedexSettingsPipeHandlers.Operations))
        {
            if (ReservedNumbers.Contains((int)entry.Operation))
            {
                throw new InvalidOperationException(
                    $"Pipe operation {(int)entry.Operation} is reserved and cannot be registered.");
            }

            // An empty set would refuse every client, so the operation could never run.
            if (entry.AllowedClients.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Pipe operation {entry.Operation} has an empty allow-list.");
            }

            // A refusal with no reason to give is a bug - DeniedMessage exists precisely because
            // "desktop only" was being said over pipes where it is false. Only operations some
            // client may not use need a message at all, so one that every client is admitted to
            // can name nobody.
            if (!entry.AllowedClients.SetEquals(PipeClients.All)
                && string.IsNullOrWhiteSpace(entry.DeniedMessage))
            {
                throw new InvalidOperationException(
                    $"Pipe operation {entry.Operation} refuses some clients without saying why.");
            }

            // TryAdd makes a second registration throw instead of silently overwriting the first.
            if (!index.TryAdd(entry.Operation, entry))
            {
                throw new InvalidOperationException(
                    $"Pipe operation {entry.Operation} is registered twice.");
            }
        }

        // Frozen only after every entry passes, so Entries never holds a partly validated set.
        return index.ToFrozenDictionary();
    }
}
