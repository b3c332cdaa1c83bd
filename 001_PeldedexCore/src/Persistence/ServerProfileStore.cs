/*
 * Keeps server profiles as JSON files, one per GUID-named file in the profiles directory, and
 * sorts each one into usable, retired or set-aside. A profile is retired when its schema version
 * isn't 2 or it has no AdapterPackageV2, and set-aside when SetAsideServerProfiles lists its ID.
 * GetAsync turns both states into RetiredServerProfileException, SaveAsync refuses to overwrite a
 * retired file, ListAsync drops both, and ListRetiredAsync turns them into RetiredServerProfile
 * summaries naming the folders that hold the server's files. Every read goes through ReadRawAsync
 * on the shared AtomicJsonStore, and every listing walks EnumerateProfileIds in file-name order.
 */
using System.Text.Json;
using System.Linq;

using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

/// <summary>
/// Summary of a profile that can no longer run, built by ListRetiredAsync; the package fields stay
/// null when the stored value fails the Label check.
/// </summary>
public sealed record RetiredServerProfile(Guid Id, string DisplayName)
{
    public string? PackageId { get; init; }
    public string? PackageDisplayName { get; init; }
    public IReadOnlyList<string> GameFolders { get; init; } = Array.Empty<string>();
    public string Message { get; init; } = RetiredServerProfileException.OwnerMessage;
}

public sealed class RetiredServerProfileException : InvalidOperationException
{
    public const string OwnerMessage =
        "Peldedex can no longer run this server's older setup. Back up its saves, then add the game again from the gallery and copy the saves into the new server.";

    /// <summary>
    /// The message defaults to OwnerMessage; GetAsync passes a different text when the profile is
    /// set aside rather than retired.
    /// </summary>
    public RetiredServerProfileException(Guid profileId, string message = OwnerMessage)
        : base(message)
    {
        ProfileId = profileId;
    }

    public Guid ProfileId { get; }
}

public sealed class ServerProfileStore
{
    private readonly AtomicJsonStore _jsonStore;
    private readonly PeldedexPaths _paths;

    /// <summary>
    /// When jsonStore is null, a new AtomicJsonStore is created, so stores built without one don't
    /// share it.
    /// </summary>
    public ServerProfileStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    public async Task SaveAsync(ServerProfile profile, CancellationToken cancellationToken = default)
    {
        // Validation runs before the existing file is read, so an invalid profile throws even when
        // nothing is on disk yet.
        ServerProfileValidator.ValidateAndThrow(profile);
        string path = _paths.GetProfilePath(profile.Id);
        ServerProfile? existing = await ReadRawAsync(path, cancellationToken).ConfigureAwait(false);
        // Only a retired file blocks the write; a null read or a set-aside profile still gets
        // overwritten.
        if (existing is not null && IsRetired(existing))
        {
            throw new RetiredServerProfileException(profile.Id);
        }

        await _jsonStore.WriteAsync(path, profile, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerProfile?> GetAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        ServerProfile? profile = await ReadRawAsync(_paths.GetProfilePath(profileId), cancellationToken)
            .ConfigureAwait(false);
        if (profile is null)
        {
            return null;
        }

        // The retired check comes before validation, so an old-schema file that would fail
        // validation is reported as retired, not as invalid.
        if (IsRetired(profile))
        {
            throw new RetiredServerProfileException(profileId);
        }

        // A profile that passes the schema test can still be refused here, with the set-aside
        // message instead of OwnerMessage.
        if (SetAsideServerProfiles.Contains(_paths, profileId))
        {
            throw new RetiredServerProfileException(
                profileId,
                "This server's game package is not on this PC. Peldedex downloads it again from peldedex.example when it can; until then the server cannot run here. Back up saves still works.");
        }

        ServerProfileValidator.ValidateAndThrow(profile);
        // Checked after validation: a file whose stored Id differs from the ID in its file name is
        // treated as corrupt.
        if (profile.Id != profileId)
        {
            throw new InvalidDataException("The profile ID does not match its file name.");
        }

        return profile;
    }

    public async Task<IReadOnlyList<ServerProfile>> ListAsync(CancellationToken cancellationToken = default)
    {
        var profiles = new List<ServerProfile>();
        foreach (Guid id in EnumerateProfileIds())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the retired exception is swallowed; a validation failure, ID mismatch, IO or
            // JSON error from GetAsync propagates and ends the whole listing.
            try
            {
                ServerProfile? profile = await GetAsync(id, cancellationToken).ConfigureAwait(false);
                if (profile is not null)
                {
                    profiles.Add(profile);
                }
            }
            catch (RetiredServerProfileException)
            {
            }
        }

        return profiles;
    }

    public async Task<IReadOnlyList<RetiredServerProfile>> ListRetiredAsync(
        CancellationToken cancellationToken = default)
    {
        var retired = new List<RetiredServerProfile>();
        foreach (Guid profileId in EnumerateProfileIds())
        {
            cancellationToken.ThrowIfCancellationRequested();
            ServerProfile? profile;
            // Unlike ListAsync, a file that cannot be read or parsed is skipped here instead of
            // ending the listing.
            try
            {
                profile = await ReadRawAsync(_paths.GetProfilePath(profileId), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception ex) when (
                ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
            {
                continue;
            }

            if (profile is null)
            {
                continue;
            }

            // A profile is kept when it is retired, set aside, or both.
            if (!IsRetired(profile) && !SetAsideServerProfiles.Contains(_paths, profileId))
            {
                continue;
            }

            // Retired is tested first, so a profile that is both retired and set aside gets
            // OwnerMessage; its folders merge the profile's own with those from its retired
            // record, with duplicates dropped case-insensitively.
            retired.Add(new RetiredServerProfile(profileId, DisplayNameOf(profile))
            {
                Message = IsRetired(profile)
                    ? RetiredServerProfileException.OwnerMessage
                    : "This server's game package is not on this PC. Peldedex downloads it again from peldedex.example when it can; until then the server cannot run here. Back up saves still works.",
                PackageId = Label(profile.Package?.PackageId),
                PackageDisplayName = Label(profile.Package?.DisplayName),
                GameFolders = GameFoldersOf(profile)
                    .Concat(RetiredExecutableFolders(profileId, DisplayNameOf(profile)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray()
            });
        }

        return retired;
    }

    // Read a profile without the retired and set-aside checks.
    public Task<ServerProfile?> ReadUncheckedAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        return ReadRawAsync(_paths.GetProfilePath(profileId), cancellationToken);
    }

    // The folders a profile's files live under: the install directory from the package
    // distribution, the working directory the server runs from, and the folder its
    // executable is in.
    public static IReadOnlyList<string> GameFoldersOf(ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Example: install "game\", working directory "game", executable "game\bin\srv.exe" give
        // "game/", "game" and "game/bin", which the steps below reduce to ["game", "game/bin"].
        string?[] candidates =
        {
            profile.Package?.Distribution?.InstallDirectoryRelativePath,
            profile.Launch?.WorkingDirectoryRelativePath,
            profile.Launch?.ExecutableRelativePath is { Length: > 0 } executable
                ? Path.GetDirectoryName(executable.Replace('\\', '/'))?.Replace('\\', '/')
                : null
        };
        // Blank entries are dropped, separators become "/", trailing slashes are trimmed, and
        // duplicates are dropped case-insensitively.
        return candidates
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(folder => folder!.Replace('\\', '/').TrimEnd('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public async Task<bool> IsRetiredAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        ServerProfile? profile = await ReadRawAsync(_paths.GetProfilePath(profileId), cancellationToken).ConfigureAwait(false);
        // Set-aside profiles count as retired here; a null read gives false, and read errors
        // propagate to the caller.
        return profile is not null && (IsRetired(profile) || SetAsideServerProfiles.Contains(_paths, profileId));
    }

    // Lists every profile that is not retired, set-aside ones included, skipping files
    // that cannot be read.
    public async Task<IReadOnlyList<ServerProfile>> ListSignedIncludingSetAsideAsync(
        CancellationToken cancellationToken = default)
    {
        var profiles = new List<ServerProfile>();
        foreach (Guid profileId in EnumerateProfileIds())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                ServerProfile? profile = await ReadRawAsync(_paths.GetProfilePath(profileId), cancellationToken).ConfigureAwait(false);
                // Set-aside profiles stay in, and the stored Id must match the file name, but the
                // validator is not run as in GetAsync.
                if (profile is not null && !IsRetired(profile) && profile.Id == profileId)
                {
                    profiles.Add(profile);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
            {
            }
        }
        return profiles;
    }

    /// <summary>
    /// Example: SchemaVersion 1 is retired even with AdapterPackageV2 set; version 2 is retired
    /// only when AdapterPackageV2 is null.
    /// </summary>
    private static bool IsRetired(ServerProfile profile) =>
        profile.SchemaVersion != 2 || profile.AdapterPackageV2 is null;

    /// <summary>
    /// Falls back to "Server" when the name is blank, longer than 128 characters or contains a
    /// control character.
    /// </summary>
    private static string DisplayNameOf(ServerProfile profile) =>
        !string.IsNullOrWhiteSpace(profile.DisplayName)
        && profile.DisplayName.Length <= 128
        && !profile.DisplayName.Any(char.IsControl)
            ? profile.DisplayName
            : "Server";

    private IEnumerable<string> RetiredExecutableFolders(Guid profileId, string displayName)
    {
        RetiredServerProfileRecord record;
        try
        {
            // A record that cannot be read adds no folders instead of failing the listing.
            record = RetiredServerProfileRecord.Read(_paths, profileId, displayName);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            return Array.Empty<string>();
        }

        // Duplicates are not removed here; ListRetiredAsync does that after merging.
        return record.Executables
            .Select(executable => Path.GetDirectoryName(executable.Replace('\\', '/'))?.Replace('\\', '/'))
            .Where(folder => !string.IsNullOrWhiteSpace(folder))
            .Select(folder => folder!.TrimEnd('/'))
            .ToArray();
    }

    /// <summary>
    /// Same checks as DisplayNameOf, but a rejected value becomes null instead of a fallback.
    /// </summary>
    private static string? Label(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 128 && !value.Any(char.IsControl)
            ? value
            : null;

    private Task<ServerProfile?> ReadRawAsync(string path, CancellationToken cancellationToken)
    {
        return _jsonStore.ReadCachedAsync<ServerProfile>(path, cancellationToken);
    }

    /// <summary>
    /// Lazy: the directory is checked and listed only when enumeration starts, and a missing
    /// directory yields no IDs.
    /// </summary>
    private IEnumerable<Guid> EnumerateProfileIds()
    {
        if (!Directory.Exists(_paths.ProfilesDirectory))
        {
            yield break;
        }

        // Sorting by path, ignoring case, keeps the order of every listing stable.
        foreach (string file in Directory.EnumerateFiles(_paths.ProfilesDirectory, "*.json")
                     .OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            // Only hyphenated 36-character GUID names ("D" format) count; other JSON files in the
            // directory are ignored.
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "D", out Guid id))
            {
                yield return id;
            }
        }
    }
}
