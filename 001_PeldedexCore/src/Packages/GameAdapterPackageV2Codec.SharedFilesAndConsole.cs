/*
 * Checks the optional features of a v2 game adapter manifest against the oldest Peldedex host the
 * package declares. Each private check returns at once when its feature is absent. Otherwise it
 * throws InvalidDataException with a player-readable message at the first rule broken, so one call
 * reports only one fault. Path checks strip the install directory prefix and compare what is left
 * case-insensitively, so shared folders, executables, saves and mod paths cannot hold one another.
 * The two public helpers answer runtime questions: whether a value is a declared text choice, and
 * where a .NET runtime ZIP lives.
 */
using System.Text.Json;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Shared files come in two modes. In one, a server folder is built from an HTTPS ZIP download.
    /// In the other, a SteamCMD install is shared by several servers. Both modes then face the same
    /// path rules.
    /// </summary>
    private static void ValidateSharedFiles(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var shared = manifest.Distribution.SharedFiles;
        if (shared is null) return;
        // The host gate comes before every other check, so an old host is told about the version
        // first.
        if (minimum < SharedFilesMinimumHost) throw new InvalidDataException(
            $"Shared game files require Peldedex {SharedFilesMinimumHost} or newer.");
        if (shared.BuiltFromDownload)
        {
            if (minimum < HttpsZipTreeMinimumHost
                || manifest.Distribution.Kind != GameAdapterDistributionKind.HttpsZip
                || manifest.Presentation.MaximumInstances < 1
                || (manifest.Presentation.MaximumInstances > 1
                    && minimum < BuiltFolderMultipleServersMinimumHost)
                || manifest.Distribution.HttpsZip?.RawFiles is not null
                || manifest.Distribution.HttpsZip?.DotNetRuntime is not null)
                throw new InvalidDataException(
                    "A server folder built from the download is for an HTTPS ZIP game "
                    + "without raw files or a .NET runtime (more than one server needs "
                    + "Peldedex 0.9.323).");
            // The trailing '/' keeps an install directory "srv" from matching "srv2/game.exe". For
            // "srv/bin/game.exe" the part compared with shared paths is "bin/game.exe", which is
            // rejected if a shared folder is "bin".
            var builtRoot = manifest.Distribution.InstallDirectoryRelativePath + "/";
            // The executables of a folder that is built rather than shared are real
            // files in that folder, like the settings file.
            foreach (var executable in
                     manifest.Process.ManagedExecutableRelativePaths
                         .Concat(manifest.Process.AuxiliaryExecutableRelativePaths)
                         .Append(manifest.Launch.ExecutableRelativePath))
                if (!executable.StartsWith(builtRoot, StringComparison.Ordinal)
                    || shared.Folders.Concat(shared.PerServerPaths).Any(path =>
                        IsAtOrInsideIgnoreCase(path, executable[builtRoot.Length..])))
                    throw new InvalidDataException(
                        "A built server folder's executables are real files in that folder.");
            // Nor is the settings file one of the named, checked game files of the download.
            var named = manifest.Distribution.HttpsZip!.Files
                .Select(static file => file.DestinationRelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Only settings documents under the built root are compared, and the root is stripped
            // first. "srv/cfg/server.ini" is rejected when the ZIP names "CFG/Server.ini", because
            // the named set ignores case.
            if (manifest.SettingsDocuments.Any(document =>
                document.RelativePath.StartsWith(builtRoot, StringComparison.Ordinal)
                && named.Contains(document.RelativePath[builtRoot.Length..])))
                throw new InvalidDataException(
                    "A built server folder's settings file cannot be a named, checked game file.");
        }
        else if (manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd
                 || manifest.Presentation.MaximumInstances < 2)
        {
            // Without a built folder, sharing needs both SteamCMD and a limit of at least two
            // instances, since one server has nothing to share.
            throw new InvalidDataException(
                "Shared game files are for a SteamCMD game that allows more than one server.");
        }
        // At least one shared folder is needed, but the per-server list may be empty.
        if (shared.Folders is null || shared.PerServerPaths is null
            || shared.Folders.Count is < 1 or > 32
            || shared.PerServerPaths.Count > 64)
            throw new InvalidDataException(
                "Shared game files name 1 to 32 shared folders and at most 64 per-server paths.");
        // Each path goes through IsInstallRelativePath before any overlap test, so the later
        // comparisons only see plain '/'-separated names.
        foreach (var path in shared.Folders.Concat(shared.PerServerPaths))
            if (!IsInstallRelativePath(path))
                throw new InvalidDataException(
                    "A shared game files path is 1 to 8 plain names under the install directory, "
                    + "separated by '/'.");
        // Every pair is tested in both orders because either path may hold the other. With the
        // limits above, at most 96 paths give 4,560 pairs. A folder "data" and a per-server path
        // "Data/world" therefore collide.
        var paths = shared.Folders.Concat(shared.PerServerPaths).ToArray();
        for (var left = 0; left < paths.Length; left++)
            for (var right = left + 1; right < paths.Length; right++)
                if (IsAtOrInsideIgnoreCase(paths[left], paths[right])
                    || IsAtOrInsideIgnoreCase(paths[right], paths[left]))
                    throw new InvalidDataException(
                        "Two shared game files paths overlap.");
        // The match ignores case, so "SteamApps" and "steamapps/common" are refused too.
        if (paths.Any(static path => IsAtOrInsideIgnoreCase("steamapps", path)))
            throw new InvalidDataException(
                "The install's steamapps folder is never shared or listed.");
        // This is one direction of the containment rule: a shared folder may not hold a declared
        // path. The loop below covers the other direction, a declared path holding a shared
        // folder.
        foreach (var declared in GameAdapterInstallCopy.PathsInsideInstallDirectory(manifest))
            if (shared.Folders.Any(folder => IsAtOrInsideIgnoreCase(folder, declared)))
                throw new InvalidDataException(
                    "A shared folder holds a path the package declares (an executable, save root, "
                    + "settings file, log or mod path). Those stay each server's own.");
        // A save root and mod paths stay with the server, so none of them may contain
        // a shared folder.
        foreach (var declared in manifest.SaveData.Roots.Select(static root => root.RelativePath)
                     .Concat(manifest.Mods is { } mods
                         ? new[] { mods.ContentRelativePath, mods.ModListRelativePath }
                             .Concat(mods.ConfigRelativePaths)
                         : []))
        {
            // Declared paths are relative to the package, not the install. Paths outside the
            // install directory, and absent mod paths, cannot meet a shared folder and are
            // skipped.
            var installRoot = manifest.Distribution.InstallDirectoryRelativePath + "/";
            if (declared is not null && declared.StartsWith(installRoot, StringComparison.Ordinal))
            {
                // The trailing '/' is trimmed so that a save root "srv/Saves/" is compared as
                // "Saves" and catches a shared folder "saves/world".
                var relative = declared[installRoot.Length..].TrimEnd('/');
                if (shared.Folders.Any(folder => IsAtOrInsideIgnoreCase(relative, folder)))
                    throw new InvalidDataException(
                        "A save root or mod path contains a shared folder.");
            }
        }
    }

    /// <summary>
    /// Rejects null, empty, over 200 characters, backslashes, and a leading or trailing '/'. It
    /// then allows 1 to 8 segments, each of which must pass IsLinkedFolderName. "maps/custom"
    /// passes, while "/maps" and "maps\\custom" fail.
    /// </summary>
    private static bool IsInstallRelativePath(string? value)
    {
        if (value is null or "" || value.Length > 200 || value.Contains('\\')
            || value.StartsWith('/') || value.EndsWith('/'))
            return false;
        var parts = value.Split('/');
        return parts.Length is >= 1 and <= 8 && parts.All(IsLinkedFolderName);
    }

    private static void ValidateStallRules(
        GameAdapterPackageV2Manifest manifest,
        Version minimum)
    {
        var rules = manifest.StallRules;
        // A null list means the package declares no stall rules. An empty list is rejected below.
        if (rules is null) return;
        if (minimum < StallRulesMinimumPeldedexVersion)
            throw new InvalidDataException("Stall rules require Peldedex 0.9.154 or newer.");
        if (rules.Count is < 1 or > 8)
            throw new InvalidDataException(
                "A package declares 1 to 8 stall rules.");
        // Uniqueness is ordinal, so IDs "lag" and "Lag" count as different.
        if (rules.Select(static rule => rule.Id).Distinct(StringComparer.Ordinal).Count() != rules.Count)
            throw new InvalidDataException("Stall rule IDs must be unique.");
        foreach (var rule in rules)
        {
            if (rule is null || !IsIdentifier(rule.Id, 64))
                throw new InvalidDataException("A stall rule ID is not canonical.");
            // A rule is either a console query rule, checked by ValidateConsoleStallRule, or a log
            // literal rule checked in place. The display name and timing checks below apply to
            // both kinds.
            if (rule.ProbeId is not null)
                ValidateConsoleStallRule(manifest, rule, minimum);
            else
            {
                if (rule.SourceRelativePath is null || rule.Literal is null)
                    throw new InvalidDataException(
                        $"Stall rule '{rule.Id}' needs a log and a literal, or a console query probe.");
                // The literal is matched in the log of a current-run text log probe.
                if (!manifest.Probes.Any(probe =>
                        probe.SourceKind == GameAdapterProbeSourceKind.TextLogFile
                        && probe.CurrentRunOnly
                        && probe.MatchKind is GameAdapterProbeMatchKind.TextContains or
                                              GameAdapterProbeMatchKind.ValheimActiveSession
                        && string.Equals(probe.SourceRelativePath, rule.SourceRelativePath,
                                         StringComparison.Ordinal)))
                    throw new InvalidDataException(
                        $"Stall rule '{rule.Id}' must name the log of a current-run text log probe.");
                // The literal is bounded before its length and spacing are checked.
                RequireBoundedScalar(
                    rule.Literal, 200, "stall rule literal", false);
                // "  Timeout" fails for its outer spaces, and "Stalled" fails because it has only
                // 7 characters.
                if (rule.Literal.Length < 8 || rule.Literal.Trim().Length != rule.Literal.Length)
                    throw new InvalidDataException(
                        $"Stall rule '{rule.Id}' needs a literal of 8 or more characters "
                        + "without outer spaces.");
            }
            // The display name must be 3 to 60 characters with no outer spaces. The 60 comes from
            // the bound here and the 3 from the check below.
            RequireBoundedScalar(
                rule.DisplayName, 60, "stall rule display name",
                false);
            if (rule.DisplayName.Trim().Length != rule.DisplayName.Length || rule.DisplayName.Length < 3)
                throw new InvalidDataException(
                    $"Stall rule '{rule.Id}' needs a display name of 3 to 60 characters.");
            // ClearBelowCount must stay strictly under WarnAtCount. With a warning at 10, the
            // clear count may be 0 to 9, so a warning cannot be both raised and cleared at the
            // same count.
            if (rule.WindowMinutes is < 1 or > 15
                || rule.WarnAtCount is < 1 or > 1_000_000
                || rule.SustainMinutes is < 1 or > 10
                || rule.ClearBelowCount < 0 || rule.ClearBelowCount >= rule.WarnAtCount
                || rule.ClearAfterMinutes is < 1 or > 30)
                throw new InvalidDataException(
                    $"Stall rule '{rule.Id}' needs a 1-15 minute "
                    + "window, a 1-1,000,000 warning count, "
                    + "1-10 sustain minutes, a clear "
                    + "count below the warning count and "
                    + "1-30 clear minutes.");
        }
    }

    private static void ValidateStdinCommandSaveExit(
        GameAdapterPackageV2Manifest manifest,
        Version minimum)
    {
        var process = manifest.Process;
        // Under any other stop kind a stdin stop block is refused outright rather than ignored.
        if (process.StopKind != GameAdapterStopKind.StdinCommandSaveExit)
        {
            if (process.StdinCommandStop is not null)
                throw new InvalidDataException(
                    "Stdin stop commands are allowed only with the StdinCommandSaveExit stop kind.");
            return;
        }
        // A direct launch means the host starts the game itself, with no launcher handoff, output
        // capture or console owner, so the host can write to the game's stdin.
        var direct = minimum >= new Version(0, 9, 185)
            && process.NativeFileOutput is not null
            && process.OutputCapture is null
            && process.ConsoleOwner is null
            && process.LauncherHandoffTimeoutSeconds == 0;
        if (!direct || process.StdinCommandStop is not { } stop)
            throw new InvalidDataException(
                "StdinCommandSaveExit requires host 0.9.185, native file output, a direct "
                + "launch without handoff, capture or console owner, and its stdin stop commands.");
        // Each command is tested by IsStdinStopCommand. An undefined LineEnding value, such as an
        // out-of-range cast number, is rejected by Enum.IsDefined.
        if (stop.Commands is null || stop.Commands.Count is < 1 or > 4
            || stop.Commands.Any(static command => !IsStdinStopCommand(command))
            || !Enum.IsDefined(stop.LineEnding)
            || stop.ExitTimeoutSeconds is < 5 or > 600)
            throw new InvalidDataException(
                "Stdin stop commands must be 1 to 4 printable ASCII lines of up to 64 "
                + "characters, with a defined line ending and an exit timeout of 5 to 600 seconds.");
    }

    private static void ValidateStructFieldMappings(
        GameAdapterSettingsDocumentDefinition document,
        Version minimum)
    {
        // Only mappings that write one field of a struct value are checked here. Null mappings are
        // skipped.
        var fieldMappings = document.Mappings.Where(static mapping => mapping?.StructField is not null).ToArray();
        if (fieldMappings.Length == 0) return;
        if (minimum < new Version(0, 9, 187)
            || document.Kind != GameAdapterSettingsDocumentKind.Ini)
            throw new InvalidDataException(
                "Struct-field mappings require Peldedex 0.9.187 or newer and an INI settings document.");
        var structKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The key and field are uppercased together, so "Server/Port" and "server/PORT" count as
        // one pair. A mapping that reuses an existing object is refused.
        HashSet<(string Key, string Field)> seen = [];
        foreach (var mapping in fieldMappings)
        {
            if (!IsStructFieldName(mapping.StructField)
                || mapping.ExistingObject is not null
                || !seen.Add((IniTargetKey(document, mapping).ToUpperInvariant(), mapping.StructField!.ToUpperInvariant())))
                throw new InvalidDataException(
                    "A struct-field mapping has an invalid or duplicated field.");
            // Keys are recorded so the next check can detect a whole-value mapping on a key that
            // already has field mappings.
            structKeys.Add(IniTargetKey(document, mapping));
        }
        // For example, a field mapping to Port under key "ServerSettings" plus a plain mapping to
        // "serversettings" would write the same INI value twice, so this is rejected.
        if (document.Mappings.Any(mapping => mapping is { StructField: null }
                                             && structKeys.Contains(IniTargetKey(document, mapping))))
            throw new InvalidDataException(
                "An INI key cannot be both a whole-value mapping and a struct-field mapping.");
    }

    private static void ValidateTcpConsoleCommandSaveExit(
        GameAdapterPackageV2Manifest manifest,
        Version minimum)
    {
        var process = manifest.Process;
        // As with stdin, a TCP console block under another stop kind is refused.
        if (process.StopKind != GameAdapterStopKind.TcpConsoleCommandSaveExit)
        {
            if (process.TcpConsoleStop is not null)
                throw new InvalidDataException(
                    "A TCP console stop is allowed only with the TcpConsoleCommandSaveExit "
                    + "stop kind.");
            return;
        }
        // Unlike the stdin stop, this one also needs NativeFileOutput and FirstRun to be absent.
        var direct = minimum >= new Version(0, 9, 208)
            && process.LauncherHandoffTimeoutSeconds == 0
            && process.OutputCapture is null && process.NativeFileOutput is null
            && process.ConsoleOwner is null && process.FirstRun is null;
        if (!direct || process.TcpConsoleStop is not { } stop)
            throw new InvalidDataException(
                "TcpConsoleCommandSaveExit requires host 0.9.208, a direct launch without "
                + "handoff, capture, native output, console owner or first run, and its "
                + "console declaration.");
        // The named port must be declared, and it must have no When condition, so the console port
        // exists in every configuration.
        var port = manifest.Ports.SingleOrDefault(port => port?.Id == stop.PortId);
        if (port is null || port.When is not null)
            throw new InvalidDataException(
                "A TCP console stop must name one unconditional declared port.");
        var passwordId = stop.PasswordSettingId;
        if (passwordId is not null)
        {
            var setting = manifest.Settings.SingleOrDefault(setting =>
                setting?.Id == passwordId);
            // The password must be a required Password setting using the AsciiToken or
            // CommandLineWord policy, with a maximum length of 1 to 64.
            if (setting is not { Kind: GameAdapterSettingKind.Password, Required: true }
                || setting.CharacterPolicy is not (GameAdapterCharacterPolicy.AsciiToken
                    or GameAdapterCharacterPolicy.CommandLineWord)
                || setting.MaximumLength is < 1 or > 64)
                throw new InvalidDataException(
                    "A TCP console password must be one required Password setting of up to "
                    + "64 printable ASCII characters.");
        }
        // Leaving Protocol out means plain lines, so an explicit PlainLines is refused. Source
        // RCON and WebRcon also need a password setting. LinesAfterPrompt and WebRcon are gated on
        // LinesAfterPromptMinimumHost.
        if (stop.Protocol is { } protocol
            && (!Enum.IsDefined(protocol) || protocol == GameAdapterConsoleProtocol.PlainLines
                || (protocol == GameAdapterConsoleProtocol.SourceRcon
                    && (minimum < new Version(0, 9, 210) || stop.PasswordSettingId is null))
                || (protocol == GameAdapterConsoleProtocol.LinesAfterPrompt
                    && minimum < LinesAfterPromptMinimumHost)
                || (protocol == GameAdapterConsoleProtocol.WebRcon
                    && (minimum < LinesAfterPromptMinimumHost || stop.PasswordSettingId is null))))
            throw new InvalidDataException(
                "A Source RCON console stop requires Peldedex 0.9.210 and a password "
                + "setting, and lines after the prompt Peldedex 0.9.323; "
                + "plain lines are declared by leaving Protocol out.");
        // These are the same command, line ending and timeout rules as the stdin stop, reusing
        // IsStdinStopCommand.
        if (stop.Commands is null || stop.Commands.Count is < 1 or > 4
            || stop.Commands.Any(static command => !IsStdinStopCommand(command))
            || !Enum.IsDefined(stop.LineEnding)
            || stop.ExitTimeoutSeconds is < 5 or > 600)
            throw new InvalidDataException(
                "TCP console stop commands must be 1 to 4 printable ASCII lines of up to "
                + "64 characters, with a defined line ending and an exit timeout of 5 to "
                + "600 seconds.");
    }

    private static void ValidateStripTerminalColorCodes(
        GameAdapterPackageV2Manifest manifest,
        Version minimum)
    {
        // The check only applies when stripping is turned on.
        if (manifest.Process.StripTerminalColorCodes && minimum < StripTerminalColorCodesMinimumHost)
            throw new InvalidDataException(
                "Stripping terminal colour codes from log lines requires Peldedex 0.9.282.");
    }

    private static void ValidateTextChoices(
        GameAdapterSettingDefinition value,
        IReadOnlyList<GameAdapterSettingChoice> choices)
    {
        // A choice list needs 2 to 32 entries and a literal default. It cannot be used with the
        // SingleDirectoryAscii policy or with a maximum length outside 1 to
        // MaximumInitialJsonCharacters.
        if (choices.Count is < 2 or > 32
            || value.MaximumLength < 1 || value.MaximumLength > MaximumInitialJsonCharacters
            || value.CharacterPolicy == GameAdapterCharacterPolicy.SingleDirectoryAscii
            || value.DefaultKind != GameAdapterDefaultKind.Value || value.DefaultValue is null)
            throw new InvalidDataException(
                "Text setting choices need 2 to 32 values and a literal default.");
        // Values are compared ordinally but labels ignore case. So "Easy" and "easy" may both be
        // values, but not both labels.
        HashSet<string> values = new(StringComparer.Ordinal);
        HashSet<string> labels = new(StringComparer.OrdinalIgnoreCase);
        foreach (var choice in choices)
        {
            // Each value must be non-empty, already trimmed, valid under the setting's own length
            // and character policy, and not seen before.
            if (choice is null || string.IsNullOrEmpty(choice.Value)
                || choice.Value != choice.Value.Trim()
                || !IsValidSettingText(choice.Value, value.MaximumLength, value.CharacterPolicy)
                || !values.Add(choice.Value))
                throw new InvalidDataException(
                    "A text setting choice value is invalid or duplicated.");
            RequireDisplayText(
                choice.Label, 64, "setting choice label");
            if (!labels.Add(choice.Label))
                throw new InvalidDataException(
                    "A text setting choice label is duplicated.");
        }
        // The default must match a choice ordinally, so a default "hard" fails when the choice is
        // "Hard".
        if (!values.Contains(value.DefaultValue))
            throw new InvalidDataException(
                "A text setting's default must be one of its choices.");
    }

    /// <summary>
    /// Whether a setting's current value is one the package declares as a choice. Settings
    /// that are not text, map lists and text settings without declared choices always pass.
    /// </summary>
    public static bool IsDeclaredTextChoice(GameAdapterSettingDefinition definition, string value)
    {
        if (definition.Kind != GameAdapterSettingKind.Text
            || definition.CharacterPolicy == GameAdapterCharacterPolicy.MapList
            || definition.Choices is not { Count: > 0 } choices)
            return true;
        // The comparison is exact: "Hard" does not match the choice "Hard " or "hard".
        return choices.Any(choice => string.Equals(choice.Value, value, StringComparison.Ordinal));
    }

    private static void ValidateHttpsZipTree(GameAdapterHttpsZipDistributionDefinition zip, Version minimum)
    {
        var tree = zip.Tree;
        // With no tree, the ZIP is described only by its named files.
        if (tree is null) return;
        if (minimum < HttpsZipTreeMinimumHost)
            throw new InvalidDataException(
                "A whole-folder HTTPS ZIP tree requires a newer Peldedex.");
        if (zip.RawFiles is not null)
            throw new InvalidDataException(
                "A whole-folder HTTPS ZIP tree cannot add raw files.");
        // SourceDirectory "" means the ZIP root. "game/" is allowed if "game" is a canonical tree
        // folder, while "game" and "/game/" are refused.
        if (tree.SourceDirectory is not { Length: <= MaximumPlayerMessageLength }
            || (tree.SourceDirectory.Length > 0
                && (!tree.SourceDirectory.EndsWith('/')
                    || !IsCanonicalTreeFolder(tree.SourceDirectory[..^1]))))
            throw new InvalidDataException(
                "The HTTPS ZIP tree folder must be empty or one canonical relative folder ending in '/'.");
        // FileCount can exceed the named files, because the tree also holds unnamed ones. The tree
        // hash must be 64 lowercase hex characters.
        if (tree.FileCount < zip.Files.Count || tree.FileCount is < 1 or > 16_384
            || tree.TotalBytes < 1 || tree.TotalBytes > zip.MaximumExpandedBytes
            || !IsLowerHex(tree.TreeSha256, 64))
            throw new InvalidDataException(
                "The HTTPS ZIP tree count, size or hash is invalid.");
        long namedBytes = 0;
        foreach (var file in zip.Files)
        {
            // With SourceDirectory "game/" and destination "bin/a.dll", the source must be exactly
            // "game/bin/a.dll". Files that GameAdapterHttpsZipInventory treats as scripts cannot
            // be named.
            if (file.SourceRelativePath != tree.SourceDirectory + file.DestinationRelativePath
                || GameAdapterHttpsZipInventory.IsScript(file.DestinationRelativePath))
                throw new InvalidDataException(
                    "A named HTTPS ZIP tree file must keep its path under the tree folder.");
            // Sizes are summed as a long, so thousands of large files cannot overflow an int
            // total.
            namedBytes += file.Length;
        }
        if (namedBytes > tree.TotalBytes)
            throw new InvalidDataException(
                "The named HTTPS ZIP tree files exceed the tree's total size.");
    }

    /// <summary>
    /// For version "8.0.11" this gives DotNetRuntimeReleaseRoot followed by
    /// "8.0.11/dotnet-runtime-8.0.11-win-x64.zip". The version is inserted as given, without
    /// checks.
    /// </summary>
    public static string DotNetRuntimeUrl(string version) =>
        DotNetRuntimeReleaseRoot + version + "/dotnet-runtime-" + version + "-win-x64.zip";

    /// <summary>
    /// Accepts exactly three dot-separated parts of 1 to 3 ASCII digits, with no leading zero
    /// unless the part is "0". "8.0.11" passes, while "8.0", "08.0.1" and "8.0.1-rc" fail.
    /// </summary>
    private static bool IsDotNetRuntimeVersion(string? version)
    {
        if (version is null) return false;
        var parts = version.Split('.');
        return parts.Length == 3 && parts.All(static part =>
            part.Length is >= 1 and <= 3
            && part.All(char.IsAsciiDigit)
            && (part.Length == 1 || part[0] != '0'));
    }
}
