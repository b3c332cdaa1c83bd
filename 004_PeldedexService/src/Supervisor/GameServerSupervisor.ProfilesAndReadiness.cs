/*
 * Saves server profiles and applies adapter package updates under serialized locks, and also holds
 * static parsers that read game-server logs and config files for readiness markers, join codes and
 * game IDs. The locking paths take the maintenance barrier, then a per-profile semaphore from
 * _profileCommands, then _lifecycle, and re-read the stored profile once the locks are held. Each
 * save is refused unless the console-owner mutation check passes for the stored and the new
 * profile. The readiness parsers expect log text cut at a complete line, as
 * ReadHandoffReadinessLogPrefix returns it. They scan that text line by line, and the last
 * relevant line decides the result.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Backups;
using Peldedex.Service.Firewall;
using Peldedex.Service.Games;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Packages;
using Peldedex.Service.RemotePortal;
using Peldedex.Service.SteamCmd;
using Microsoft.Extensions.Logging;


namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// The incoming profile is resolved and checked against the store before any lock. Under the
    /// locks the stored copy is read again, both copies pass the console-owner check, and the save
    /// happens only while the inventory reports the server authoritatively stopped.
    /// </summary>
    public async Task SaveProfileAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        // Profile writes must not cross a managed-folder removal or destination swap.
        using var removalBarrier = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);
        profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        // This first existence check runs before GetOrAdd, so an unknown id is rejected before a
        // semaphore entry is added for it.
        if (await _profiles.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new KeyNotFoundException("The requested server profile was not found.");
        }
        var profileCommand = _profileCommands.GetOrAdd(profile.Id, static _ => new SemaphoreSlim(1, 1));
        if (profileCommand is not null)
            await profileCommand.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Lock order here is per-profile semaphore, then the temporary endpoint gate, then
            // _lifecycle. ApplyCompatibleCatalogPackageUpdateAsync takes the same semaphore before
            // _lifecycle. When _temporaryExternalEndpoints is null, no gate is taken.
            await using var temporaryEndpointGate = _temporaryExternalEndpoints is null
                ? null
                : await _temporaryExternalEndpoints.AcquireForProfileMutationAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            // _lifecycle is taken last, after the per-profile semaphore and the endpoint gate,
            // matching the order described above.
            await _lifecycle.WaitAsync(cancellationToken);
            try
            {
                // The profile is read again under _lifecycle because it can be removed between the
                // first check and lock acquisition.
                var existing = await _profiles.GetAsync(profile.Id, cancellationToken);
                if (existing is null)
                {
                    throw new KeyNotFoundException("The requested server profile was not found.");
                }
                existing = await ResolveRuntimeProfileAsync(existing, cancellationToken).ConfigureAwait(false);
                // Both the stored profile and its replacement are checked, so the change is
                // refused if either side fails the console-owner check.
                await RequireConsoleOwnerExternalMutationAsync(existing, cancellationToken).ConfigureAwait(false);
                await RequireConsoleOwnerExternalMutationAsync(profile, cancellationToken).ConfigureAwait(false);

                // The stopped test uses inventory gathered while _lifecycle is held, so the run
                // state cannot change between the test and the save.
                if (!IsAuthoritativelyStopped(await GetSchemaV2InventoryUnderLifecycleAsync(existing, cancellationToken).ConfigureAwait(false)))
                {
                    throw new InvalidOperationException(
                        "Stop the server before changing its profile.");
                }
                await _profiles.SaveAsync(profile, cancellationToken);
                _logger.LogInformation(
                    "Saved trusted {PackageId} profile {ProfileId}",
                    profile.Package.PackageId,
                    profile.Id);
            }
            finally
            {
                // The locks are released in reverse order of acquisition: _lifecycle here, the
                // endpoint gate when its using scope ends, and the per-profile semaphore in the
                // outer finally.
                _lifecycle.Release();
            }
        }
        finally
        {
            profileCommand?.Release();
        }
    }

    /// <summary>
    /// Unlike SaveProfileAsync, this takes no maintenance barrier, semaphore or _lifecycle and does
    /// not check the run state. It only resolves both profiles, requires the stored one to exist,
    /// runs the console-owner check on both and saves.
    /// </summary>
    internal async Task SaveProfileWhileStoppedAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);

        var existing = await _profiles.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        existing = await ResolveRuntimeProfileAsync(existing, cancellationToken).ConfigureAwait(false);
        await RequireConsoleOwnerExternalMutationAsync(existing, cancellationToken).ConfigureAwait(false);
        await RequireConsoleOwnerExternalMutationAsync(profile, cancellationToken).ConfigureAwait(false);

        await _profiles.SaveAsync(profile, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Saved imported profile settings for {ProfileId}", profile.Id);
    }

    internal async Task<ServerAdapterPackageUpdateResult> ApplyAdapterPackageUpdateAsync(
        Guid profileId,
        CompiledGameAdapterPackageV2 package,
        CancellationToken cancellationToken)
    {
        // The delegate receives the current profile and its status from
        // ExecuteAdapterPackageMutationAsync. It either returns a no-op result, throws with no
        // profile change, or saves the materialized profile as its final step.
        return await ExecuteAdapterPackageMutationAsync<ServerAdapterPackageUpdateResult>(profileId, async (current, status, token) =>
        {
            await RequireConsoleOwnerExternalMutationAsync(current, token).ConfigureAwait(false);
            var previous = current.Package.PackageVersion;
            var currentPackage = current.AdapterPackageV2;
            // A package counts as already applied only when both the manifest sequence and the
            // unsigned envelope SHA-256 match. The result then reports the same version as both
            // old and new.
            if (currentPackage is not null
                && package.Manifest.Sequence == currentPackage.Sequence
                && package.UnsignedEnvelopeSha256 == currentPackage.UnsignedEnvelopeSha256)
            {
                return new(previous, previous, $"No package update — already at {previous}.");
            }
            // Pending save publications are checked before materialization, so an unsettled
            // recovery blocks the update even when the package itself is compatible.
            await RequireSettledSavePublicationsBeforeAdapterUpdateAsync(current, token).ConfigureAwait(false);
            // Preserve runtime identity, settings and ports through one
            // compatible materialization.
            if (!GameAdapterProfileV2Updater.TryMaterializeCompatibleUpdate(
                    current,
                    package,
                    out var updated,
                    true))
            {
                throw new InvalidOperationException(
                    "The available package cannot safely preserve this server's settings and ports. No profile changes were applied.");
            }
            // The materialized profile is resolved and checked again, because the new package can
            // change what the console-owner check sees.
            updated = await ResolveRuntimeProfileAsync(updated, token).ConfigureAwait(false);
            await RequireConsoleOwnerExternalMutationAsync(updated, token).ConfigureAwait(false);

            // Live means Running with no provisioning in progress. A Running status with some
            // provisioning kind falls to the else branch and must pass IsAuthoritativelyStopped.
            var live = status.State == ServerState.Running
                && status.ProvisioningKind == ServerProvisioningKind.None;
            if (live)
            {
                // The live comparison uses the compiled package resolved for the current profile,
                // not the stored package fields alone.
                var currentLive = await _runtimeProfileResolver.ResolveAsync(current, token)
                    .ConfigureAwait(false);
                if (!GameAdapterProfileV2Updater.CanApplyWhileRunning(
                        current,
                        updated,
                        currentLive.CompiledPackageV2,
                        package))
                {
                    throw new InvalidOperationException(
                        "This package changes the live launch, ports, firewall, save or process contract. It is downloaded and verified; stop this server before applying it. No game was stopped or changed.");
                }
                // Even a compatible package is saved while running only if the running process
                // verifies against the updated profile.
                var verification = await _runningProcessVerifier.VerifyAsync(
                    updated,
                    status,
                    token).ConfigureAwait(false);
                if (!verification.IsVerified)
                {
                    throw new InvalidOperationException(
                        $"The running server could not be verified against the new signed package ({verification.Failure}). No profile changes were applied.");
                }
            }
            else if (!IsAuthoritativelyStopped(status))
            {
                throw new InvalidOperationException(
                    "Wait until the server finishes starting, stopping or updating before changing its package.");
            }
            await _profiles.SaveAsync(updated, token).ConfigureAwait(false);
            // The probe boundary entry for this profile is dropped only after the new profile is
            // saved.
            _packageV2ProbeBoundaries.Remove(profileId);
            return new(
                previous,
                updated.Package.PackageVersion,
                $"Signed package updated: {previous} → {updated.Package.PackageVersion}. " +
                (live ? "Server left running without a restart. Native game-configuration changes apply on the next start. " : "") +
                "Settings and ports were preserved. Steam game files were not updated.");
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false rather than throwing in most refusal cases. It still throws when the profile
    /// is missing or fails validation, when the resolver is absent, and when any check outside the
    /// try around the publication check throws. It uses the same semaphore-then-_lifecycle order as
    /// SaveProfileAsync but takes no endpoint gate.
    /// </summary>
    internal async Task<bool> ApplyCompatibleCatalogPackageUpdateAsync(
        Guid profileId,
        CompiledGameAdapterPackageV2 next,
        CancellationToken cancellationToken)
    {
        using var maintenance = BeginMaintenanceOperation();
        var command = _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
        await command.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // A held save-publication recovery for this profile skips the repair instead of
                // failing it.
                if (_savePublicationRecovery?.IsHeld(profileId) == true)
                    return false;
                var existing = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                    ?? throw new KeyNotFoundException("The requested server profile was not found.");
                // The stored profile is validated before its fields are used for the compatibility
                // decision.
                ServerProfileValidator.ValidateAndThrow(existing);
                ServerProfile updated;
                // Only schema-2 profiles that carry an AdapterPackageV2 identity and materialize
                // compatibly with the next package are repaired. Everything else returns false
                // unchanged.
                if (existing.SchemaVersion != 2
                    || existing.AdapterPackageV2 is not { } identity
                    || !GameAdapterProfileV2Updater.TryMaterializeCompatibleUpdate(existing, next, out updated, false))
                    return false;
                var resolver = _runtimeProfileResolver
                    ?? throw new InvalidOperationException("Catalog repair requires the exact installed adapter resolver.");
                // Retained metadata is looked up by the exact installed package id, version and
                // identity, not by the catalog's current target.
                var installedAtIdentity = await resolver.ResolveRetainedPackageMetadataAsync(
                    existing.Package.PackageId,
                    existing.Package.PackageVersion,
                    identity,
                    cancellationToken).ConfigureAwait(false);
                // A stricter verified catalog can revoke an older retained
                // manifest before this startup repair runs. Absence of the
                // ordinary update target is therefore not evidence that the
                // server must be deleted; exact profile+install identity and
                // this app's already-verified signed metadata are.
                if (!GameAdapterProfileV2Updater.CanApplyCatalogMetadataUpdate(
                        existing,
                        updated,
                        installedAtIdentity,
                        next))
                    return false;
                // A missing status returns false. Otherwise the status must be authoritatively
                // stopped, or Running with no provisioning kind, to proceed.
                var status = await _runtimeStates.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
                if (status is null ||
                    (!IsAuthoritativelyStopped(status) && (status.State != ServerState.Running || status.ProvisioningKind != ServerProvisioningKind.None)))
                    return false;
                var selected = await resolver.ResolveAsync(updated, cancellationToken).ConfigureAwait(false);
                // The console-owner check runs on the resolved selection. Unlike the publication
                // check below, its failure is not turned into false.
                new ConsoleOwnerGameProfileHoldGuard(_paths).RequireExternalMutation(selected, cancellationToken);
                try
                {
                    await RequireSettledSavePublicationsBeforeAdapterUpdateAsync(updated, cancellationToken).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    // Only InvalidOperationException from the publication check becomes false.
                    // Other exception types still propagate.
                    return false;
                }
                // Repair applies only to a verified running process or to a truly
                // absent/stopped process. Ambiguous inventory preserves the old
                // profile and all game files.
                if (!IsAuthoritativelyStopped(status))
                {
                    // A running server must verify against the updated profile. When the next
                    // manifest declares native file output, its run record must also be readable,
                    // or the repair is skipped.
                    var verification = await _runningProcessVerifier.VerifyAsync(updated, status, cancellationToken).ConfigureAwait(false);
                    if (!verification.IsVerified)
                        return false;
                    if (next.Manifest.Process.NativeFileOutput is not null
                        && await new NativeFileOutputRunStore(_paths).TryReadAsync(selected, status, cancellationToken).ConfigureAwait(false) is null)
                        return false;
                }
                // The profile saved is the one produced by the resolver for the updated profile,
                // not the materialized profile itself.
                await _profiles.SaveAsync(selected.Profile, cancellationToken).ConfigureAwait(false);
                _packageV2ProbeBoundaries.Remove(profileId);
                return true;
            }
            finally
            {
                _lifecycle.Release();
            }
        }
        finally
        {
            command.Release();
        }
    }

    internal async Task RequireSettledPublicationsForVerifiedCandidateAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken token)
    {
        // Each refusal throws InvalidOperationException with the same recovery message, and no
        // journal or save data is touched. The checks are publication availability, an existing
        // binary publication journal, pending named-provider saves, incomplete portable or
        // StarRupture saves, and incomplete Conan transactions.
        var profile = selected.Profile;
        _savePublicationRecovery?.EnsureAvailable(profile.Id);
        var journal = HttpsZipBinaryPublicationCoordinator.GetJournalPath(_paths, profile.Id);
        // The traversal check on the journal path runs before the existence test, so a failing
        // path throws before Path.Exists is consulted.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, journal);
        if (Path.Exists(journal))
            throw new InvalidOperationException("Complete the existing save/settings/binary recovery in the previous compatible app before changing this adapter. All journals and game data were retained.");
        // The asynchronous pending check runs only when some save root uses a named provider. The
        // flag is then overwritten with that check's result.
        var hasAuthoritativeSave = selected.CompiledPackageV2.Manifest.SaveData.Roots.Any(static root =>
            NamedSaveProviderBinding.IsNamed(root.Provider));
        if (hasAuthoritativeSave)
            hasAuthoritativeSave = await NamedSaveProviderBinding.HasPendingForVerifiedCandidateAsync(
                _paths,
                selected,
                GetWindRoseSettingsTransactionCoordinator(),
                GetWindRoseWorldCoordinator(),
                token).ConfigureAwait(false);
        if (hasAuthoritativeSave
            || new PortableSaveProvider(_paths, _runtimeProfileResolver, _untrackedGameProcessQuery).HasIncompleteForVerifiedCandidate(selected)
            || new StarRuptureSaveProvider(_paths, _runtimeProfileResolver, _untrackedGameProcessQuery).HasIncompleteForVerifiedCandidate(selected))
        {
            throw new InvalidOperationException("Complete the existing save/settings/binary recovery in the previous compatible app before changing this adapter. All journals and game data were retained.");
        }
        var saveData = selected.CompiledPackageV2.Manifest.SaveData;
        // Conan handling uses Single, so a manifest with a Conan root must have exactly one save
        // root. With more than one root, Single throws InvalidOperationException.
        if (saveData.Roots.Any(static root => root.Provider == GameAdapterSaveProviderKind.ConanSqliteWorldSet))
        {
            // {profile-id} is replaced with the GUID in "D" format, meaning 32 hex digits in
            // hyphenated groups with no braces.
            var save = _paths.ResolveRootRelative(saveData.Roots.Single().RelativePath
                .Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
            if (new ConanSaveBackupStore(_paths).HasIncompleteTransactions(save))
                throw new InvalidOperationException("Complete the existing save/settings/binary recovery in the previous compatible app before changing this adapter. All journals and game data were retained.");
        }
    }

    // Never remove this install while an older copy of the same game still
    // belongs to the set of retired setups.
    private async Task<bool> KeepFolderOfRetiredSetupAsync(
        ServerProfile profile,
        List<string> removalPlan,
        CancellationToken cancellationToken)
    {
        // Game folders of every retired profile except this one are gathered. If any of them uses
        // this profile's install path, the install directory, and for a Steam install without
        // InstallCopy its SteamCMD app manifest, are taken out of removalPlan, a warning is logged
        // and true is returned. Otherwise removalPlan is left unchanged and false is returned.
        var installRelative = profile.Package.Distribution.InstallDirectoryRelativePath;
        var retiredInstalls = (await _profiles.ListRetiredAsync(cancellationToken).ConfigureAwait(false))
            .Where(retired => retired.Id != profile.Id)
            .SelectMany(retired => retired.GameFolders)
            .ToArray();
        if (!SameGameServers.IsUsedBy(installRelative, retiredInstalls))
        {
            return false;
        }

        // Plan entries are removed only on a case-insensitive exact string match with the resolved
        // path, so an entry spelled differently stays in the plan.
        removalPlan.RemoveAll(target => string.Equals(
            target,
            _paths.ResolveRootRelative(installRelative),
            StringComparison.OrdinalIgnoreCase));
        // For example, app id 12345 keeps Runtime/SteamCMD/steamapps/appmanifest_12345.acf out of
        // the plan. Profiles with an InstallCopy keep their manifest in the plan.
        if (!profile.InstallCopy.HasValue &&
            profile.Package.Distribution.SteamAppId is { } appId)
        {
            var manifest = _paths.ResolveRootRelative($"Runtime/SteamCMD/steamapps/appmanifest_{appId}.acf");
            removalPlan.RemoveAll(target => string.Equals(
                target,
                manifest,
                StringComparison.OrdinalIgnoreCase));
        }

        _logger.LogWarning(
            "Kept the game folder of profile {ProfileId}: an older setup Peldedex no longer runs still uses it",
            profile.Id);
        return true;
    }

    private void EnsurePortableSteamCmdIsStoppedForRemoval()
    {
        // Despite its name, installDirectory holds the full path of the portable steamcmd.exe
        // itself, which is compared with each process's main module path.
        var installDirectory = Path.GetFullPath(
            _paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe"));
        // Every process named steamcmd is inspected and disposed. Only one whose main module is
        // the portable executable counts as busy, and any other SteamCMD on the machine is
        // ignored.
        foreach (var process in Process.GetProcessesByName("steamcmd"))
        {
            using (process)
            {
                try
                {
                    if (process.HasExited)
                    {
                        continue;
                    }

                    // If a live process's executable path cannot be read, removal is refused,
                    // because the process cannot be ruled out as the portable copy.
                    var executable = process.MainModule?.FileName;
                    if (string.IsNullOrEmpty(executable))
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }

                        // This Win32Exception is caught below and rethrown as
                        // InvalidOperationException with the refusal message.
                        throw new Win32Exception(
                            $"The executable of process {process.Id} could not be read.");
                    }

                    if (string.Equals(
                            Path.GetFullPath(executable),
                            installDirectory,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        throw new PortableSteamCmdBusyException();
                    }
                }
                catch (InvalidOperationException) when (process.HasExited)
                {
                }
                catch (Win32Exception error)
                {
                    // Access or query failures from MainModule surface here as a refusal rather
                    // than as a silent skip.
                    throw new InvalidOperationException(
                        "Peldedex could not verify that its portable SteamCMD process is stopped, so removal was refused.",
                        error);
                }
            }
        }
    }

    internal static string? ReadHandoffReadinessLogPrefix(string logPath, DateTimeOffset processStartedAtUtc)
    {
        // Returns the log's leading text up to its last complete line, or null. Null is returned
        // when the start time is DateTime.MinValue, the file was not written since that start, the
        // file is empty, there is no line break, or reading or strict UTF-8 decoding fails.
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        var startedAtUtc = processStartedAtUtc.UtcDateTime;
        if (startedAtUtc == DateTime.MinValue)
        {
            return null;
        }

        try
        {
            // Sharing Write and Delete lets the game keep writing or rotating the log while it is
            // read.
            using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // A log whose last write is older than the process start belongs to an earlier run and
            // is ignored.
            if (File.GetLastWriteTimeUtc(stream.SafeFileHandle) < startedAtUtc)
            {
                return null;
            }

            // Reading is capped at the first 4 MiB (4,194,304 bytes), so the checked cast to int
            // cannot overflow.
            var length = checked((int)Math.Min(stream.Length, 4L * 1024 * 1024));
            if (length == 0)
            {
                return null;
            }

            var buffer = new byte[length];
            var read = 0;
            // Read can return fewer bytes than asked, so the loop repeats until the buffer is
            // full. It stops early if the file ends sooner, for example after a truncation.
            while (read < buffer.Length)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    break;
                }

                read += count;
            }

            // A trailing partial line is dropped. For example, bytes "A\nB" give end 2, and the
            // result is "A\n".
            var end = FindLastCompleteUtf8LineEnd(buffer.AsSpan(0, read));
            return end == 0 ? null : StrictUtf8.GetString(buffer.AsSpan(0, end));
        }
        catch (Exception error) when (error is IOException
            or UnauthorizedAccessException
            or DecoderFallbackException
            or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static int FindLastCompleteUtf8LineEnd(ReadOnlySpan<byte> bytes)
    {
        // The search runs backwards for the last CR or LF and returns the index after it, or 0 if
        // there is none. In UTF-8 these bytes never occur inside a multibyte sequence, so the cut
        // never splits a character.
        for (var index = bytes.Length - 1; index >= 0; index--)
        {
            if (bytes[index] is (byte)'\n' or (byte)'\r')
            {
                return index + 1;
            }
        }

        return 0;
    }

    internal static string? ParseCoreKeeperReadySessionGameId(string text, int expectedPort)
    {
        ArgumentNullException.ThrowIfNull(text);
        // expectedPort must be a valid TCP/UDP port from 1 to 65535.
        if (expectedPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedPort));
        }

        string? gameId = null;
        var lineStart = 0;
        // Scanning stops at the first line without a break, as reported by FindLineBreak, so an
        // unterminated tail is ignored.
        while (lineStart < text.Length)
        {
            var lineEnd = GameServerLogTail.FindLineBreak(text, lineStart);
            if (lineEnd < 0)
            {
                break;
            }

            var line = text.AsSpan(lineStart, lineEnd - lineStart);
            if (line.StartsWith(CoreKeeperSessionStartedPrefix.AsSpan(), StringComparison.Ordinal))
            {
                // Every marker line overwrites gameId, including with null when it fails to parse,
                // so only the last marker line decides the result.
                gameId = TryParseCoreKeeperReadySessionLine(line, expectedPort, out var parsed) ? parsed : null;
            }

            lineStart = GameServerLogTail.GetNextLineStart(text, lineEnd);
        }

        return gameId;
    }

    private static bool TryParseCoreKeeperReadySessionLine(
        ReadOnlySpan<char> line,
        int expectedPort,
        [NotNullWhen(true)] out string? gameId)
    {
        gameId = null;
        // Overlong lines are rejected before any splitting.
        if (line.Length > MaximumReadinessMarkerCharacters
            || !line.StartsWith(CoreKeeperSessionStartedPrefix.AsSpan(), StringComparison.Ordinal))
        {
            return false;
        }

        // The expected layout after the prefix is address;port;id;tail. Each of the first three
        // fields must be non-empty and end with ';', and the tail may not contain control
        // characters.
        var rest = line[CoreKeeperSessionStartedPrefix.Length..];
        var addressEnd = rest.IndexOf(';');
        if (addressEnd <= 0)
        {
            return false;
        }

        var address = rest[..addressEnd];
        rest = rest[(addressEnd + 1)..];
        var portEnd = rest.IndexOf(';');
        if (portEnd <= 0)
        {
            return false;
        }

        var port = rest[..portEnd];
        rest = rest[(portEnd + 1)..];
        var idEnd = rest.IndexOf(';');
        if (idEnd <= 0)
        {
            return false;
        }

        var id = rest[..idEnd];
        foreach (var character in rest[(idEnd + 1)..])
        {
            if (char.IsControl(character))
            {
                return false;
            }
        }

        var addressText = address.ToString();
        // The address must be IPv4 or IPv6, not IPv4-mapped, and must match its own canonical
        // text. For example, "0:0:0:0:0:0:0:1" parses but renders as "::1", so it is rejected.
        if (!IPAddress.TryParse(addressText, out var parsedAddress)
            || parsedAddress.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            || parsedAddress.IsIPv4MappedToIPv6
            || !string.Equals(parsedAddress.ToString(), addressText, StringComparison.Ordinal))
        {
            return false;
        }

        // The port text must equal expectedPort's invariant decimal form exactly. With 27015,
        // "027015" or " 27015" fails.
        if (!port.SequenceEqual(expectedPort.ToString(CultureInfo.InvariantCulture).AsSpan()))
        {
            return false;
        }

        // The id must be 1 to MaximumCoreKeeperReadinessGameIdCharacters ASCII letters or digits.
        if (id.Length is < 1 or > MaximumCoreKeeperReadinessGameIdCharacters)
        {
            return false;
        }

        foreach (var character in id)
        {
            if (!char.IsAsciiLetterOrDigit(character))
            {
                return false;
            }
        }

        gameId = id.ToString();
        return true;
    }

    internal static bool ParseWindRoseReadySession(string text, bool useDirectConnection, int configuredDirectPort)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The port range is checked only in direct-connection mode, where the port is actually
        // compared.
        if (useDirectConnection && configuredDirectPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(configuredDirectPort));
        }

        // Two flags are tracked across lines. A direct-listener line starts a new readiness cycle,
        // and the result is the state after the last complete line.
        var directListenerReady = false;
        var ready = false;
        var lineStart = 0;
        while (lineStart < text.Length)
        {
            var lineEnd = GameServerLogTail.FindLineBreak(text, lineStart);
            if (lineEnd < 0)
            {
                break;
            }

            var line = text.Substring(lineStart, lineEnd - lineStart);
            var listener = WindRoseDirectListenerRegex().Match(line);
            if (listener.Success)
            {
                if (useDirectConnection)
                {
                    // NumberStyles.None rejects signs and whitespace. A listener on another port
                    // leaves directListenerReady false, and ready is cleared either way.
                    directListenerReady = int.TryParse(
                            listener.Groups["port"].Value,
                            NumberStyles.None,
                            CultureInfo.InvariantCulture,
                            out var port)
                        && port == configuredDirectPort;
                    ready = false;
                }
            }
            else if (useDirectConnection && WindRoseDirectListenerCandidateRegex().IsMatch(line))
            {
                // A line that looks like a listener but fails the full pattern invalidates any
                // earlier listener and readiness.
                directListenerReady = false;
                ready = false;
            }

            if (string.Equals(line, WindRoseHostReadyMarker, StringComparison.Ordinal)
                || WindRoseHostReadyRegex().IsMatch(line))
            {
                // For example, in direct mode on port 7777, a listener line for 7777 followed by a
                // ready marker gives true. Another listener line after that resets the result to
                // false. Without direct mode, any ready marker gives true.
                ready = !useDirectConnection || directListenerReady;
            }

            lineStart = GameServerLogTail.GetNextLineStart(text, lineEnd);
        }

        return ready;
    }

    internal static string? ParseValheimJoinCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The last join code in the text wins, and null is returned when there is none.
        var matches = ValheimJoinCodeRegex().Matches(text);
        return matches.Count == 0
            ? null
            : matches[matches.Count - 1].Groups["code"].Value;
    }

    internal static string? ParseValheimReadySessionJoinCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var matches = ValheimReadySessionRegex().Matches(text);
        // Matches are tried from last to first. The first one with a parseable address and a port
        // from 1 to 65535 supplies the code.
        for (var index = matches.Count - 1; index >= 0; index--)
        {
            var match = matches[index];
            if (IPAddress.TryParse(match.Groups["address"].Value, out _)
                && int.TryParse(
                    match.Groups["port"].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var port)
                && port is >= 1 and <= 65535)
            {
                return match.Groups["code"].Value;
            }
        }

        return null;
    }

    internal static string? ParseGameIdFromServerConfig(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        // Malformed JSON is not caught here, so JsonDocument.Parse's exception reaches the caller.
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Only top-level properties are searched, and the first one named gameId in any letter
        // case ends the search, even if its value then normalizes to null.
        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (!property.Name.Equals("gameId", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Strings are used as-is and numbers by their raw JSON text, so {"GameId": 123} yields
            // "123". Any other value kind yields null.
            var value = property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString(),
                JsonValueKind.Number => property.Value.GetRawText(),
                _ => null,
            };
            return NormalizeGameId(value);
        }

        return null;
    }

    internal static string? ParseGameIdFromGameInfo(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var reader = new StringReader(text);
        // Only the first 128 lines are examined.
        for (var lineNumber = 0; lineNumber < 128; lineNumber++)
        {
            var line = reader.ReadLine();
            if (line is null)
            {
                break;
            }

            // The key is the text before the first ':' or '='. Lines with no separator, or with
            // one at position 0, are skipped.
            var separator = line.IndexOfAny([':', '=']);
            if (separator <= 0)
            {
                continue;
            }

            var key = line[..separator].Trim();
            // The first matching key returns its normalized value, so "Game ID = abc" yields
            // "abc". An empty value yields null without checking later lines.
            if (key.Equals("Steam GameID", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Game ID", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeGameId(line[(separator + 1)..]);
            }
        }

        return null;
    }

    private static string? NormalizeGameId(string? value)
    {
        // The value is trimmed, then accepted only if it is non-blank, at most
        // MaximumTrackedPlayerIdentities characters long, and free of control characters.
        // Otherwise null is returned.
        var trimmed = value?.Trim();
        if (!string.IsNullOrWhiteSpace(trimmed)
            && trimmed.Length <= MaximumTrackedPlayerIdentities
            && !trimmed.Any(char.IsControl))
        {
            return trimmed;
        }

        return null;
    }
}
