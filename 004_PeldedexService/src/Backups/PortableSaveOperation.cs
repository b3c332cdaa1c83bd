/*
 * Bundles one adapter's portable save store, destination, save definition, stop action and
 * compiled package, and gates operations on the definition's flags. Mutate runs a store change
 * and, if it fails, may hold the profile for recovery before rethrowing the original exception.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Backups;

/// <summary>One signed selected portable-save adapter operation.</summary>
internal sealed record PortableSaveOperation(
    PortableDirectorySaveBackupStore Store,
    string Destination,
    GameAdapterSaveDefinition Definition,
    Action EnsureStopped,
    CompiledGameAdapterPackageV2 Package)
{
    /// <summary>
    /// Recomputed on every read, and a null factory result throws instead of returning no
    /// presentation.
    /// </summary>
    internal SaveProviderPresentation Presentation => SaveProviderPresentationFactory.Create(Package)
        ?? throw new InvalidDataException("The installed portable save provider has no host presentation.");

    internal void RequireBackup()
    {
        // Backup needs both flags, so a package that enables backup without restore is refused.
        if (!Definition.SupportsBackup || !Definition.SupportsRestore)
        {
            throw new NotSupportedException("The installed signed package does not enable portable backup/restore.");
        }
    }

    internal void RequireImport()
    {
        if (!Definition.SupportsImport)
        {
            throw new NotSupportedException("The installed signed package does not enable portable ZIP import.");
        }
    }

    internal T Mutate<T>(Guid profileId, SavePublicationRecoveryState? recoveryState, Func<T> operation)
    {
        try
        {
            return operation();
        }
        catch
        {
            if (recoveryState is not null)
            {
                try
                {
                    // The profile is held only when the store still reports incomplete
                    // transactions for it.
                    if (Store.HasIncompleteTransactions(profileId))
                    {
                        recoveryState.Hold(profileId);
                    }
                }
                catch (Exception failure) when (SavePublicationRecoveryState.IsProfileStateFailure(failure))
                {
                    // If the transaction check itself fails with a profile state failure, the
                    // profile is held anyway, because its state cannot be confirmed.
                    recoveryState.Hold(profileId);
                }
            }
            throw;
        }
    }
}
