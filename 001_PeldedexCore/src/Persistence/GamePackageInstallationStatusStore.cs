/*
 * Stores one package-installation status per profile as a JSON document and validates it both when
 * saving and when loading. SaveAsync checks the status first and then writes it through the atomic
 * JSON store. The file path comes from the status's ProfileId. GetAsync reads the file for the
 * requested profile, validates anything found, and confirms that the stored ProfileId matches the
 * requested one. The public static Validate method holds all the field rules and throws
 * InvalidDataException for each violation it detects.
 */
using System.IO;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

/// <summary>Persists one bounded SteamCMD package-installation state document per profile.</summary>
public sealed class GamePackageInstallationStatusStore
{
    private readonly AtomicJsonStore _jsonStore;
    private readonly PeldedexPaths _paths;

    /// <summary>Initializes a package-installation status store rooted at the supplied data directory.</summary>
    /// <param name="paths">Peldedex data-directory layout.</param>
    /// <param name="jsonStore">Optional atomic JSON document store.</param>
    public GamePackageInstallationStatusStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        // When no store is supplied, a default AtomicJsonStore is created, so the caller may omit
        // it.
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    /// <summary>Atomically saves one status under its profile-scoped package state path.</summary>
    public Task SaveAsync(
        GamePackageInstallationStatus status,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the write, so a status that fails any rule is never written to
        // disk.
        Validate(status);
        return _jsonStore.WriteAsync(
            _paths.GetGamePackageInstallationStatePath(status.ProfileId),
            status,
            cancellationToken);
    }

    /// <summary>Loads and validates a status, returning null when no durable state exists.</summary>
    public async Task<GamePackageInstallationStatus?> GetAsync(
        Guid profileId,
        CancellationToken cancellationToken = default)
    {
        GamePackageInstallationStatus? status = await _jsonStore
            .ReadAsync<GamePackageInstallationStatus>(
                _paths.GetGamePackageInstallationStatePath(profileId),
                cancellationToken)
            .ConfigureAwait(false);

        // A null read result is returned as-is, without validation.
        if (status is not null)
        {
            Validate(status);
            // The path was chosen by profileId alone, so a stored ID that differs means this file
            // holds another profile's status; saving it would write to a different file.
            if (status.ProfileId != profileId)
            {
                throw new InvalidDataException(
                    "The package installation profile ID does not match its file name.");
            }
        }

        return status;
    }

    /// <summary>Checks the immutable fields, bounded strings, and progress ranges.</summary>
    public static void Validate(GamePackageInstallationStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Only schema version 1 is accepted; any other number is rejected rather than interpreted.
        if (status.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                $"Unsupported game-package installation schema version {status.SchemaVersion}.");
        }

        if (status.ProfileId == Guid.Empty)
        {
            throw new InvalidDataException(
                "The package installation profile ID must not be empty.");
        }

        // Whitespace-only IDs and IDs longer than 64 characters are both rejected.
        if (string.IsNullOrWhiteSpace(status.PackageId) || status.PackageId.Length > 64)
        {
            throw new InvalidDataException("A bounded package ID is required.");
        }

        // The normalized result is discarded; only whether this call completes matters here.
        SafeRelativePath.Normalize(status.InstallationRelativePath);
        // Enum.IsDefined rejects numeric values outside the declared members. Phase may be null,
        // but when it is present it must be defined.
        if (!Enum.IsDefined(status.State) ||
            status.Phase is { } phase &&
            !Enum.IsDefined(phase))
        {
            throw new InvalidDataException("The package installation state is invalid.");
        }

        // UpdatedAtUtc is required and must not be the default. The other two timestamps are
        // optional, but any that is present must have a zero offset.
        if (status.UpdatedAtUtc == default ||
            status.UpdatedAtUtc.Offset != TimeSpan.Zero ||
            status.StartedAtUtc is { } startedAt && startedAt.Offset != TimeSpan.Zero ||
            status.CompletedAtUtc is { } completedAt && completedAt.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException(
                "Package installation timestamps must be UTC values.");
        }

        // Each phase timestamp that is present must be non-default and UTC, and it must fall
        // within whichever of StartedAtUtc and CompletedAtUtc exist. For example, started 10:00
        // with download 09:59 is rejected.
        foreach (DateTimeOffset? phaseTime in new[]
                 {
                     status.PhaseStartedAtUtc,
                     status.SteamCmdStartedAtUtc,
                     status.DownloadStartedAtUtc
                 })
        {
            if (phaseTime is { } value &&
                (value == default ||
                    value.Offset != TimeSpan.Zero ||
                    (status.StartedAtUtc is { } started && value < started) ||
                    (status.CompletedAtUtc is { } completed && value > completed)))
            {
                throw new InvalidDataException(
                    "Package installation phase timestamps must be bounded UTC values.");
            }
        }

        // Because && binds tighter than ||, each paired clause is tested as one unit. The last
        // clause rejects a current receive rate above the peak, so current 50 with peak 40 fails.
        // A missing value in either one skips that comparison.
        if (string.IsNullOrWhiteSpace(status.Message) || status.Message.Length > 2048 ||
            status.SteamBuildId?.Length > 64 ||
            status.InstalledPackageVersion?.Length > 32 ||
            status.EstimatedRequiredDiskBytes is < 0 ||
            status.AvailableDiskBytesAtPreflight is < 0 ||
            status.InstalledSizeBytes is < 0 ||
            status.ProgressPercent is { } progress &&
                (!double.IsFinite(progress) || progress is < 0d or > 100d) ||
            status.EthernetReceiveMegabitsPerSecond is { } receive &&
                (!double.IsFinite(receive) || receive < 0d) ||
            status.PeakEthernetReceiveMegabitsPerSecond is { } peak &&
                (!double.IsFinite(peak) || peak < 0d) ||
            status.EthernetReceiveMegabitsPerSecond is { } currentReceive &&
                status.PeakEthernetReceiveMegabitsPerSecond is { } maximumReceive &&
                currentReceive > maximumReceive)
        {
            throw new InvalidDataException("Package installation status text is invalid.");
        }
    }
}
