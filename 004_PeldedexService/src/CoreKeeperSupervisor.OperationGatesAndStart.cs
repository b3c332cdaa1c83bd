/*
 * Provides the lock-taking entry points the service uses to run profile work: adding the default
 * Core Keeper profile, operations that need a stopped server, lifecycle and firewall maintenance,
 * activity queries, publication, and start/restart. Most paths enter a maintenance operation, call
 * EnsureInitializedAsync, and then take locks in a fixed order: a per-profile SemaphoreSlim from
 * _profileCommands for schema-v2 profiles (or the shared _commands gate for start/restart of other
 * profiles), then the product-wide _lifecycle lock. The locks are released in reverse order in
 * finally blocks. Profiles are read once before locking to pick the gate and read again under the
 * lock. ResolveRuntimeProfileAsync turns each stored profile into the runtime form by schema
 * version.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Decides from the tail of the Icarus server log whether the server has gone back to its
    /// lobby. Any I/O or access failure, a missing file or an empty file all count as "not in
    /// lobby".
    /// </summary>
    private async Task<bool> IsIcarusLobbyActiveAsync(CancellationToken cancellationToken)
    {
        var logPath = ciu.ResolveRootRelative(
            "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Logs/Icarus.log");
        try
        {
            // The reparse-point check runs before File.Exists, so a link under the root is
            // rejected (as an exception caught below) before the file is touched.
            FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, logPath);
            if (!File.Exists(logPath))
            {
                return false;
            }

            // ReadWrite and Delete sharing let the running server keep writing to, or replacing,
            // the log while it is read here.
            await using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                RunLogBoundaryFingerprintBytes,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            if (stream.Length <= 0)
            {
                return false;
            }

            const int recentBytes = 512 * 1024;
            // Only the last 512 KiB is scanned. A 2 MiB log is read from offset 1,572,864, while a
            // 100 KiB log is read from 0.
            stream.Seek(Math.Max(0, stream.Length - recentBytes), SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var recent = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            // The lobby position is the later of the two lobby markers. Example: if
            // "SetActiveProspectInfo" is last seen at index 1000 and "ResetActiveProspect -
            // ProspectID: NULL" at 4000, then 4000 > 1000 and the result is true. With no lobby
            // marker the index is -1, so the result is false.
            var returnedToLobby = Math.Max(
                recent.LastIndexOf("WorldMapName: DedicatedServerEntry", StringComparison.Ordinal),
                recent.LastIndexOf("ResetActiveProspect - ProspectID: NULL", StringComparison.Ordinal));
            var activated = recent.LastIndexOf("SetActiveProspectInfo - ProspectID:", StringComparison.Ordinal);
            return returnedToLobby >= 0 && returnedToLobby > activated;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Creates and registers a single Core Keeper profile, stored as stopped, and appends it to the
    /// catalog order. All of this happens under the lifecycle lock, so the duplicate check and the
    /// saves cannot interleave with other lifecycle work.
    /// </summary>
    public async Task<ServerProfile> AddDefaultCoreKeeperAsync(
        CancellationToken cancellationToken)
    {
        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);

        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            var profiles = await civ.ListAsync(cancellationToken);
            // Duplicates are detected by package id, not by profile id, so a second Core Keeper
            // profile of any id is refused.
            if (profiles.Any(static item => string.Equals(
                item.Package.PackageId, CoreKeeperProfileFactory.PackageId, StringComparison.Ordinal)))
            {
                throw new InvalidOperationException(
                    "A managed Core Keeper server already exists in this revision.");
            }

            var profile = CoreKeeperProfileFactory.Create();
            await civ.SaveAsync(profile, cancellationToken);
            // A stopped status is saved with the profile, so later stopped-only operations find
            // durable status evidence for it.
            await ciw.SaveAsync(ServerStatus.Stopped(profile.Id), cancellationToken);
            var existingCatalog = await _catalogStore.GetAsync(cancellationToken) ?? new ServerCatalog();
            // The list is read again after the save, so visibleIds includes the new profile.
            var visibleIds = (await civ.ListAsync(cancellationToken))
                .Select(item => item.Id)
                .ToHashSet();
            // Catalog ids no longer listed are dropped, the new id is appended, and Distinct
            // removes repeats. Example: order [A, X, B] where X is gone becomes [A, B, New].
            ServerCatalog catalog = existingCatalog with
            {
                InitialProvisioningCompleted = true,
                ProfileOrder = existingCatalog.ProfileOrder
                    .Where(visibleIds.Contains)
                    .Append(profile.Id)
                    .Distinct()
                    .ToArray()
            };
            await _catalogStore.SaveAsync(catalog, cancellationToken);
            cix.LogInformation("Added default Core Keeper profile {ProfileId}", profile.Id);
            return profile;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Runs an operation that needs the server stopped, and rejects any schema-v2 profile change
    /// the operation leaves behind.
    /// </summary>
    internal async Task<T> ExecuteWhileStoppedAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        return await ExecuteWhileStoppedCoreAsync(
            profileId, operation, allowValidatedProfileUpdate: false, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<T> ExecuteImportWhileStoppedAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // Import produces a new backup generation; unlike normal management
        // it permits the resulting profile revision.
        return await ExecuteWhileStoppedCoreAsync(
            profileId, operation, allowValidatedProfileUpdate: true, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Gate order is maintenance, initialization, per-profile gate (v2 only), then _lifecycle. The
    /// nested try blocks release _lifecycle before the command gate. The first profile read only
    /// chooses the gate. Every decision after that uses the copy re-read under the lock.
    /// </summary>
    private async Task<T> ExecuteWhileStoppedCoreAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        bool allowValidatedProfileUpdate,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Called before any gate is taken, so a refusal costs no lock wait.
        cjk?.EnsureAvailable(profileId);
        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);
        var currentProfile = await civ.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // v2 profiles take their per-profile command gate before the
        // product-wide lifecycle lock.
        var commandGate = currentProfile.SchemaVersion == 2
            ? _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1))
            : null;
        if (commandGate is not null)
        {
            await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }

        try {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // Re-read the profile under the lifecycle lock.
            var profile = await civ.GetAsync(profileId, cancellationToken)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            await RequireConsoleOwnerExternalMutationAsync(profile, cancellationToken).ConfigureAwait(false);
            // A v2 profile relies on its durable stored status rather than
            // live status reconciliation.
            ServerStatus? status = profile.SchemaVersion == 2
                ? await ciw.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("The schema-v2 server profile has no durable stopped-state evidence.")
                : await GetStatusCoreAsync(profile, cancellationToken).ConfigureAwait(false);
            // Both status sources must show an authoritative stop. A running, unknown or missing
            // status stops the operation before any recovery or change.
            if (!IsAuthoritativelyStopped(status))
            {
                throw new InvalidOperationException(
                    "Stop the managed game server before performing this operation.");
            }

            if (profile.SchemaVersion == 2)
            {
                // For v2 profiles, signed WindRose state is recovered first, and the operation
                // then receives the resolved profile rather than the stored one.
                var resolved = await ResolveSchemaV2RuntimeAsync(
                    profile, cancellationToken).ConfigureAwait(false);
                resolved = await RecoverSignedWindRoseStateAsync(
                    resolved, cancellationToken).ConfigureAwait(false);
                profile = resolved.Profile;
            }

            // Schema-v1 WindRose profiles finish any interrupted settings transaction and world
            // rename before the operation runs. The profile is then reloaded and validated,
            // because recovery may have rewritten it.
            if (profile.SchemaVersion == 1 && TrustedServerProfile.IsWindRose(profile))
            {
                var transactions = GetWindRoseSettingsTransactionCoordinator();
                // The running-process check only happens when cjg is set.
                if (cjg is not null)
                {
                    transactions.EnsureNoWindRoseProcessRunning();
                }

                // Recover pending WindRose settings transactions and world
                // renames before the operation runs.
                await transactions.RecoverOrThrowAsync(profile.Id, cancellationToken).ConfigureAwait(false);
                await GetWindRoseWorldCoordinator().RecoverPendingRenameAsync(
                    profile.Id, cancellationToken).ConfigureAwait(false);
                profile = await civ.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException(
                        "WindRose's profile disappeared during stopped-operation recovery.");
                TrustedServerProfile.Validate(profile);
            }

            // The operation runs while both locks are held. For v2 the equality check below
            // happens after it returns, so a mismatch raises an error after the operation's
            // effects have already been applied.
            var result = await operation(profile, cancellationToken).ConfigureAwait(false);
            if (profile.SchemaVersion == 2)
            {
                var returnedProfile = await civ.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException(
                        "The schema-v2 server profile disappeared during the stopped lifecycle operation.");
                var resolvedReturnedProfile = await ResolveRuntimeProfileAsync(
                    returnedProfile, cancellationToken).ConfigureAwait(false);
                if (!allowValidatedProfileUpdate)
                {
                    // Unless the caller is the import path, the v2 profile as resolved after the
                    // operation must equal the one handed to it.
                    TrustedProfileEquality.Ensure(
                        resolvedReturnedProfile,
                        profile,
                        "signed schema-v2 stopped-operation snapshot");
                }
            }

            return result;
        }
        finally
        {
            _lifecycle.Release();
        }
        } finally {
            commandGate?.Release();
        }
    }

    /// <summary>
    /// Schema 1 is validated and returned unchanged, and schema 2 goes through the cjj resolver.
    /// Any other version always throws. ValidateAndThrow runs first so that a malformed profile
    /// reports its own validation error instead of the generic schema error.
    /// </summary>
    private async Task<ServerProfile> ResolveRuntimeProfileAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        if (profile.SchemaVersion == 1)
        {
            TrustedServerProfile.Validate(profile);
            return profile;
        }
        if (profile.SchemaVersion != 2)
        {
            ServerProfileValidator.ValidateAndThrow(profile);
            throw new InvalidDataException("The runtime does not support this server profile schema.");
        }

        var resolver = cjj
            ?? throw new InvalidOperationException(
                "Schema-v2 runtime operations require the signed adapter runtime resolver.");
        return (await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false)).Profile;
    }

    /// <summary>
    /// Runs an operation with the resolved profile and its current status under _lifecycle only,
    /// with no maintenance operation and no per-profile gate. Callers that need those use the
    /// wrappers below.
    /// </summary>
    internal async Task<T> ExecuteProfileLifecycleAsync<T>(
        Guid profileId,
        Func<ServerProfile, ServerStatus, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var stored = await civ.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            var profile = await ResolveRuntimeProfileAsync(stored, cancellationToken).ConfigureAwait(false);
            ServerStatus status;
            // V2 status comes from the inventory read done under the lifecycle lock. Other schemas
            // use GetStatusCoreAsync.
            if (profile.SchemaVersion == 2)
            {
                status = await GetSchemaV2InventoryUnderLifecycleAsync(
                    profile, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                status = await GetStatusCoreAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            return await operation(profile, status, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    internal async Task<T> ExecuteProfileMaintenanceAsync<T>(
        Guid profileId,
        Func<ServerProfile, ServerStatus, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        using var maintenance = BeginMaintenanceOperation();
        return await ExecuteProfileLifecycleAsync(
            profileId, operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lock order here is: per-profile gate (v2 only), then the cjb endpoint fence, then _lifecycle
    /// inside ExecuteProfileLifecycleAsync. The fence is disposed when the try block ends, which is
    /// after the lifecycle lock is released and before the gate is released.
    /// </summary>
    internal async Task<T> ExecuteProfileFirewallMaintenanceAsync<T>(
        Guid profileId,
        Func<ServerProfile, ServerStatus, bool, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // This read only decides whether a gate is needed. The profile the operation receives is
        // read again under the lifecycle lock.
        var subject = await civ.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // Serialize only a v2 profile's command gate, then acquire the
        // external endpoint fence outside of the lifecycle lock. Existing v1
        // profile commands are untouched.
        var commandGate = subject.SchemaVersion == 2
            ? _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1))
            : null;
        if (commandGate is not null)
        {
            await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        try
        {
            await using var endpoints = cjb is not null
                ? await cjb
                    .AcquireForProfileMutationAsync(profileId, cancellationToken)
                    .ConfigureAwait(false)
                : null;
            // The flag passed to the operation is true only when the resolved profile is v2, the
            // gate was taken and an endpoint fence exists. Any missing piece gives false.
            return await ExecuteProfileLifecycleAsync(
                profileId,
                (profile, status, token) => operation(
                    profile,
                    status,
                    profile.SchemaVersion == 2 && commandGate is not null && endpoints is not null,
                    token),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            commandGate?.Release();
        }
    }

    internal async Task<ServerStatus> WithoutLifecycleGateForFirewallAsync(
        ServerProfile expectedProfile,
        Func<Task> operation,
        CancellationToken cancellationToken)
    {
        // The operation's own result is dropped, and the true returned from the wrapper is
        // ignored.
        await WithoutLifecycleGateAsync(async () =>
        {
            await operation().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);

        // The profile may have changed while the operation ran outside the
        // lifecycle lock. Re-read and resolve it, fail on disappearance, and
        // require the resolved profile to equal the expected snapshot.
        var current = await civ.GetAsync(expectedProfile.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException(
                "The server profile disappeared during Windows Firewall authorization.");
        var currentProfile = await ResolveRuntimeProfileAsync(current, cancellationToken)
            .ConfigureAwait(false);
        TrustedProfileEquality.Ensure(
            currentProfile, expectedProfile, "Windows Firewall authorization snapshot");
        // The returned status is read from the profile that was checked against the expected
        // snapshot.
        return await GetSchemaV2InventoryUnderLifecycleAsync(currentProfile, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Profile ids are listed under the lifecycle lock, so the activity filter matches the
    /// installed set at that moment.
    /// </summary>
    internal async Task<PeldedexActivityReportResult> GetInstalledProfileActivityAsync(
        PeldedexActivityStore store,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profiles = await civ.ListAsync(cancellationToken).ConfigureAwait(false);
            return await store.GetRecentForInstalledProfilesAsync(
                profiles.Select(static profile => profile.Id).ToHashSet(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Holds the maintenance operation and _lifecycle while publishing, but, unlike its siblings,
    /// does not call EnsureInitializedAsync.
    /// </summary>
    internal async Task<T> ExecuteProfilePublicationAsync<T>(
        Func<CancellationToken, Task<T>> publication,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(publication);
        using var maintenance = BeginMaintenanceOperation();
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await publication(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// The public overload never allows desktop firewall changes.
    /// </summary>
    public Task<ServerStatus> StartAsync(
        Guid profileId,
        string? transientPassword,
        CancellationToken cancellationToken)
        => StartAsync(profileId, transientPassword, allowDesktopFirewallMutation: false, cancellationToken);

    /// <summary>
    /// Checks that need no lock (availability, retired password, profile resolution, port
    /// conflicts) run before any gate, so a failed start does not wait on other commands.
    /// </summary>
    internal async Task<ServerStatus> StartAsync(
        Guid profileId,
        string? transientPassword,
        bool allowDesktopFirewallMutation,
        CancellationToken cancellationToken)
    {
        cjk?.EnsureAvailable(profileId);
        // Game passwords are retired. Reject a retired caller credential
        // before any operator-lifecycle, registration-lane, or
        // profile-command fence.
        RejectRetiredTransientPassword(transientPassword);
        using var maintenance = BeginMaintenanceOperation();
        using var operatorLifecycle = BeginOperatorLifecycleCommand();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var profile = await civ.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        if (profile.SchemaVersion != 2)
        {
            // Profiles that are not v2 are also checked with TrustedServerProfile.Validate here.
            TrustedServerProfile.Validate(profile);
        }
        await EnsureNoManagedPortConflictAsync(profile, cancellationToken).ConfigureAwait(false);
        // Starting by hand clears the unexpected-exit recovery count and ends the crash-recovery
        // display for this profile.
        _unexpectedExitRecoveryAttempts.TryRemove(profileId, out _);
        EndCrashRecoveryPresentation(profileId);
        // The Icarus registration lease applies only to non-v2 Icarus profiles. It is taken before
        // the command gate, and because it is declared first it is released after the gate.
        await using var registrationLease = profile.SchemaVersion != 2 && TrustedServerProfile.IsIcarus(profile)
            ? await _icarusRegistrationMutationGate
                .AcquireAsync(profileId, cancellationToken)
                .ConfigureAwait(false)
            : null;

        // V2 profiles get their own gate, so they serialize only per profile. All other profiles
        // share _commands, so their start and restart commands run one at a time across profiles.
        var commandGate = profile.SchemaVersion == 2
            ? _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1))
            : _commands;
        await commandGate.WaitAsync(cancellationToken);
        try
        {
            // Icarus registration is rearmed only for non-v2 profiles, and only after the command
            // gate is held.
            if (profile.SchemaVersion != 2)
            {
                await RearmIcarusRegistrationForOperatorActionAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            return await StartOperationAsync(
                profileId, transientPassword, allowDesktopFirewallMutation, cancellationToken);
        }
        finally
        {
            commandGate.Release();
        }
    }

    public Task<ServerStatus> RestartAsync(
        Guid profileId,
        string? transientPassword,
        CancellationToken cancellationToken)
        => RestartAsync(profileId, transientPassword, allowDesktopFirewallMutation: false, cancellationToken);

    /// <summary>
    /// Same gate order as StartAsync. A stop is added for a server not yet stopped, and
    /// console-owner v2 profiles take their own restart path.
    /// </summary>
    internal async Task<ServerStatus> RestartAsync(
        Guid profileId,
        string? transientPassword,
        bool allowDesktopFirewallMutation,
        CancellationToken cancellationToken)
    {
        cjk?.EnsureAvailable(profileId);
        // Passwords are retired; see StartAsync. A non-empty value remains a
        // deterministic compatibility error rather than silently succeeding.
        RejectRetiredTransientPassword(transientPassword);
        using var maintenance = BeginMaintenanceOperation();
        using var operatorLifecycle = BeginOperatorLifecycleCommand();
        await EnsureInitializedAsync(cancellationToken);
        var profile = await civ.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        await EnsureNoManagedPortConflictAsync(profile, cancellationToken).ConfigureAwait(false);
        _unexpectedExitRecoveryAttempts.TryRemove(profileId, out _);
        EndCrashRecoveryPresentation(profileId);
        if (profile.SchemaVersion != 2)
        {
            // Non-v2 profiles are checked against the start password resolved for the profile
            // before any gate is taken.
            ValidateTransientStartSecret(profile, ResolveStartPassword(profile));
        }
        await using var registrationLease = profile.SchemaVersion != 2 && TrustedServerProfile.IsIcarus(profile)
            ? await _icarusRegistrationMutationGate
                .AcquireAsync(profileId, cancellationToken)
                .ConfigureAwait(false)
            : null;

        var commandGate = profile.SchemaVersion == 2
            ? _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1))
            : _commands;
        await commandGate.WaitAsync(cancellationToken);
        try
        {
            if (profile.SchemaVersion == 2)
            {
                var resolved = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
                // When a console-owner declaration is selected, the whole restart is handed to
                // RestartConsoleOwnerAsync, and the stop/start sequence below is skipped.
                if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(resolved))
                {
                    return await RestartConsoleOwnerAsync(
                        profile, resolved, allowDesktopFirewallMutation, cancellationToken).ConfigureAwait(false);
                }
            }
            if (profile.SchemaVersion != 2)
            {
                await RearmIcarusRegistrationForOperatorActionAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            // Status is read after the gate is taken, so an already stopped server goes straight
            // to StartOperationAsync without a stop.
            var current = await GetStatusAsync(profileId, cancellationToken);
            if (!IsAuthoritativelyStopped(current))
            {
                await StopOperationAsync(profileId, cancellationToken);
            }

            return await StartOperationAsync(
                profileId, transientPassword, allowDesktopFirewallMutation, cancellationToken);
        }
        finally
        {
            commandGate.Release();
        }
    }

}
