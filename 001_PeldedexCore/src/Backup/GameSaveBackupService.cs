/*
 * Decides whether a game adapter package's declared save root can be handled as a native portable
 * save directory inside the install tree, and keeps the validated install, root and parent paths.
 * FromCompiled skips per-profile server roots, requires an exact-replay package whose validated
 * manifest contains the root, then hands off to ValidateDeclaration. ValidateDeclaration enforces
 * host version floors, distribution kind, single-root stopped-server rules and literal placement
 * under the install directory. It also rejects roots that overlap executables, settings, logs,
 * outputs or the working directory. The records around it carry save fingerprints,
 * import-selection callbacks and state, and a schema-versioned transaction journal.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Backup;

public sealed record PortableSaveFileFingerprint(string RelativePath, long Length, string Sha256);

public sealed record PortableImportSelectionParticipant(Func<string> ReadCurrentValue, Action<string, string> Publish, Action<string, string> Restore);

internal sealed record PortableImportSelectionState(string SettingId, string OriginalValue, string ImportedValue, string UnsignedEnvelopeSha256, string ArchiveSha256);

internal sealed class PortableInstallSaveRootAuthority
{
    private PortableInstallSaveRootAuthority(string install, string root)
    {
        InstallRelativePath = install;
        RootRelativePath = root;
        // Drops the last path segment, so "Game/Saves/World" gives "Game/Saves".
        // ValidateDeclaration, the only caller of this private constructor, has already checked
        // that the root starts with the install path plus "/", so a slash is always present.
        ParentRelativePath = root[..root.LastIndexOf('/')];
    }

    internal string InstallRelativePath { get; }
    internal string RootRelativePath { get; }
    internal string ParentRelativePath { get; }

    internal static PortableInstallSaveRootAuthority? FromCompiled(CompiledGameAdapterPackageV2 package, GameAdapterSaveRootDefinition root)
    {
        ArgumentNullException.ThrowIfNull(package);
        // Roots under the per-profile server data prefix get no install authority, so null is
        // returned before any package checks run.
        if (root.RelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal))
            return null;
        // The manifest is used only from an exact-replay package, and only after the codec
        // validates it and the root is found among its declared roots.
        if (!package.IsExactReplay)
            throw new InvalidDataException("Native portable save roots require the exact accepted compiled package.");
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        if (!package.Manifest.SaveData.Roots.Any(candidate => candidate == root))
            throw new InvalidDataException("The native portable root is not in the compiled package.");
        return ValidateDeclaration(package.Manifest, root);
    }

    internal static PortableInstallSaveRootAuthority ValidateDeclaration(GameAdapterPackageV2Manifest manifest, GameAdapterSaveRootDefinition root)
    {
        string install = manifest.Distribution.InstallDirectoryRelativePath;
        GameAdapterSaveDefinition saves = manifest.SaveData;
        PortableDirectorySaveBackupStore.ValidateCanonicalRelativePath(install);
        PortableDirectorySaveBackupStore.ValidateCanonicalRelativePath(root.RelativePath);
        // One combined gate with a single error. The host minimum must parse and be at least
        // 0.9.119, or 0.9.120 when import is supported. There must be exactly one AppDirectory
        // root, backup and restore must match, a stopped server is required, and the root must sit
        // strictly below the install path with no '{', '}' or '~'.
        if (!Version.TryParse(manifest.MinimumPeldedexVersion, out Version? minimum) || minimum < new Version(0, 9, 119) || (manifest.Distribution.Kind != GameAdapterDistributionKind.SteamApp && !GameAdapterBuiltServerFolder.IsBuilt(manifest)) || saves.Roots.Count != 1 || !saves.RequiresStoppedServer || saves.SupportsBackup != saves.SupportsRestore || (saves.SupportsImport && minimum < new Version(0, 9, 120)) || root.Provider != GameAdapterSaveRootProvider.AppDirectory || root.RelativePath.IndexOfAny(['{', '}', '~']) >= 0 || install.Contains('~') || !root.RelativePath.StartsWith(install + "/", StringComparison.Ordinal))
            throw new InvalidDataException("Native portable saves require host119, one literal stopped Steam install (or built server folder) subtree and paired backup/restore; import additionally requires host120.");
        // At host 0.9.204 or later with stopped-directory restore, a settings file inside the root
        // that the backup selection leaves out is exempt from the overlap check.
        bool savedSettingCovered(string settingsPath) => minimum >= new Version(0, 9, 204) && saves.RestoreKind == GameAdapterSaveRestoreKind.StoppedDirectory && settingsPath.StartsWith(root.RelativePath + "/", StringComparison.Ordinal) && !PortableDirectorySaveBackupStore.IsSelected(root, settingsPath[(root.RelativePath.Length + 1)..]);
        // At host 0.9.312 or later, brace-block settings documents inside the root are also
        // exempt. Their manifest-setting mappings must each name an existing non-password setting.
        bool indexedAppSettings(GameAdapterSettingsDocumentDefinition document) => minimum >= new Version(0, 9, 312) && document.Kind == GameAdapterSettingsDocumentKind.BraceBlocks && saves.RestoreKind == GameAdapterSaveRestoreKind.StoppedDirectory && document.RelativePath.StartsWith(root.RelativePath + "/", StringComparison.Ordinal) && document.Mappings.All(mapping => mapping.SourceKind != GameAdapterSettingsValueSourceKind.ManifestSetting || manifest.Settings.Any(setting => setting.Id == mapping.SourceValue && setting.Kind != GameAdapterSettingKind.Password));
        // Optional paths may be null; they are filtered out before the overlap test.
        string?[] authorityPaths = [
            .. manifest.Process.ManagedExecutableRelativePaths,
            ..manifest.Process.AuxiliaryExecutableRelativePaths,
            manifest.Launch.ExecutableRelativePath,
            .. manifest.SettingsDocuments.Where(document => !indexedAppSettings(document)).Select(document => document.RelativePath).Where(path => !savedSettingCovered(path)),
            .. manifest.Probes.Where(probe => probe.SourceKind == GameAdapterProbeSourceKind.LogFile).Select(probe => probe.SourceRelativePath),
            manifest.Presentation.PrimaryLogRelativePath,
            manifest.Process.OutputCapture?.RelativePath,
            manifest.Process.NativeFileOutput?.OutputRelativePath,
            manifest.Process.NativeFileOutput?.ErrorRelativePath,
        ];
        // Overlap is checked in both directions, but the working directory fails only when it
        // equals the root or lies inside it; an ancestor working directory passes.
        if (authorityPaths.Where(path => path is not null).Any(path => Overlaps(root.RelativePath, path!)) || IsSameOrChild(root.RelativePath, manifest.Launch.WorkingDirectoryRelativePath))
            throw new InvalidDataException("Native portable saves cannot contain or replace executable, settings, output, log or working-directory authority.");
        return new PortableInstallSaveRootAuthority(install, root.RelativePath);
    }

    internal static bool Overlaps(string first, string second) => IsSameOrChild(first, second) || IsSameOrChild(second, first);

    /// <summary>
    /// Case-insensitive. The added "/" keeps "Saves" from matching "Saves2" while still matching
    /// "Saves/x".
    /// </summary>
    private static bool IsSameOrChild(string parent, string child) =>
        parent.Equals(child, StringComparison.OrdinalIgnoreCase) || child.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
}

internal sealed record ReviewedGameSaveTransactionJournal
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// New journals default to CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public Guid TransactionId { get; init; }
    public string PackageId { get; init; } = string.Empty;
    public string ArchiveRoot { get; init; } = string.Empty;
    public string DestinationPortableRelativePath { get; init; } = string.Empty;
    public ReviewedGameSaveTransactionPhase Phase { get; init; }
    public bool HadOriginal { get; init; }
}
