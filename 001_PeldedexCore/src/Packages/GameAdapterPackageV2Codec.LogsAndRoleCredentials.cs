/*
 * Validates the log, output-capture, event-log, player-message, label, raw-download,
 * rewritten-log, role-credential and seed-file parts of a version 2 game adapter package manifest,
 * and builds the player-message console command. Each Validate method checks one area against the
 * manifest and the package's declared minimum host version, and throws InvalidDataException on the
 * first broken rule, so a manifest either passes a check whole or is rejected. Many features are
 * gated by comparing that minimum against a fixed host version. The dictionaries of probes and
 * settings are passed in already keyed by id, and the checks here only look them up.
 */
using System.Linq;
using System.Globalization;
using System.Text;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Accepts only a single .log file directly inside the profile's NativeLogs folder, so the path
    /// can neither climb out nor name a subfolder.
    /// </summary>
    static void ValidateNativeOutputPath(string path)
    {
        RequirePathTemplate(path, "native file output");
        const string prefix = "Data/Servers/{profile-id}/NativeLogs/";
        if (!path.StartsWith(prefix, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Native file output must remain in the exact private profile NativeLogs directory.");
        }

        // Everything after the fixed prefix must be a bare filename, and the character filter
        // below rejects '/' so no subfolder can follow.
        var fileName = path[prefix.Length..];
        // Five characters is the shortest legal name, for example "a.log". The first character
        // must be a letter or digit, so names such as ".log" or "-x.log" fail.
        if (fileName.Length is < 5 or > 64
            || !fileName.EndsWith(".log", StringComparison.Ordinal)
            || !char.IsAsciiLetterOrDigit(fileName[0])
            || fileName.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_'))
        {
            throw new InvalidDataException("Native file output requires one bounded ASCII .log filename.");
        }

        // The name ends in ".log", so IndexOf always finds a dot and the stem is the text before
        // the first one. For "CON.x.log" the stem is "CON", which is rejected below.
        var stem = fileName[..fileName.IndexOf('.')];
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase)
            || (stem.Length == 4
                && stem[3] is >= '1' and <= '9'
                && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                    || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))))
        {
            throw new InvalidDataException("Native file output cannot select a reserved Windows device basename.");
        }
    }

    /// <summary>
    /// Runs in two stages: first the optional output capture, then the rules for Unreal event-log
    /// probes and for the EventLog player provider, which depend on the player definition.
    /// </summary>
    static void ValidateOutputAndEventLog(
        GameAdapterPackageV2Manifest manifest,
        Version minimum,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes)
    {
        var capture = manifest.Process.OutputCapture;
        GameAdapterPlayerDefinition players;
        if (capture is not null)
        {
            // Capture needs host 0.9.103, a defined encoding, a file size from 64 KiB to 16 MiB, 1
            // to 10 retained files and lines of 256 to 16384 characters. It also needs a zero
            // launcher handoff timeout, and the captured file must be the log that Presentation
            // displays.
            if (minimum < new Version(0, 9, 103)
                || !Enum.IsDefined(capture.Encoding)
                || capture.MaximumFileBytes is < 65536 or > 16777216
                || capture.RetainedFileCount is < 1 or > 10
                || capture.MaximumLineCharacters is < 256 or > 16384
                || manifest.Process.LauncherHandoffTimeoutSeconds != 0
                || capture.RelativePath != manifest.Presentation.PrimaryLogRelativePath)
            {
                throw new InvalidDataException(
                    "Output capture requires a supported bounded direct-launch contract and matching display log on host 0.9.103 or newer.");
            }
            RequirePathTemplate(capture.RelativePath, "output capture");
            const string prefix = "Data/Servers/{profile-id}/Logs/";
            if (!capture.RelativePath.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Output capture must remain in the profile data Logs directory.");
            }
            // Applies the same bare .log filename rules as native output, but under the profile's
            // Logs folder.
            var fileName = capture.RelativePath[prefix.Length..];
            if (fileName.Length is < 5 or > 64
                || !fileName.EndsWith(".log", StringComparison.Ordinal)
                || !char.IsAsciiLetterOrDigit(fileName[0])
                || fileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.' and not '_'))
            {
                throw new InvalidDataException("Output capture requires a bounded single ASCII log filename.");
            }

            // The null-conditional form treats a missing settings-document list as no conflict.
            // Null entries are skipped, and the path match is exact and case-sensitive.
            if (manifest.SettingsDocuments?.Any(document =>
                document is not null && document.RelativePath == capture.RelativePath) == true)
            {
                throw new InvalidDataException("Output capture cannot overwrite a settings document.");
            }
        }

        players = manifest.Players;
        // The null-conditional access skips null probe entries instead of throwing.
        var unrealEventProbes = manifest.Probes
            .Where(probe => probe?.MatchKind == GameAdapterProbeMatchKind.UnrealEventLogPattern)
            .ToArray();
        if (unrealEventProbes.Length > 0)
        {
            // Collects every id the EventLog provider consumes, that is the join ids, the leave
            // ids and the epoch id. An Unreal pattern probe outside this set is rejected.
            var eventIds = players.JoinProbeIds
                .Concat(players.LeaveProbeIds)
                .Append(players.ActivityLogProbeId)
                .ToHashSet(StringComparer.Ordinal);
            if (minimum < UnrealEventLogMinimumHost
                || players.Provider != GameAdapterPlayerProviderKind.EventLog
                || unrealEventProbes.Any(probe => !eventIds.Contains(probe.Id)))
            {
                throw new InvalidDataException(
                    "Unreal event log patterns require Peldedex 0.9.304 and are only an EventLog epoch or its join and leave probes.");
            }
        }

        // Past this point only the EventLog provider has further rules, so the other providers
        // stop here.
        if (players.Provider != GameAdapterPlayerProviderKind.EventLog)
        {
            return;
        }

        // EventLog excludes a current-players probe and needs at least one join probe and one
        // leave probe. Its epoch must be a declared probe with a Ready result that reads a
        // current-run text log. The pattern binds epochId and epoch for the checks that follow.
        if (minimum < new Version(0, 9, 103)
            || players.CurrentPlayersProbeId is not null
            || players.JoinProbeIds.Count == 0
            || players.LeaveProbeIds.Count == 0
            || players.ActivityLogProbeId is not { } epochId
            || !probes.TryGetValue(epochId, out var epoch)
            || epoch.Result != GameAdapterProbeResultKind.Ready
            || !IsCurrentTextLog(epoch))
        {
            throw new InvalidDataException(
                "EventLog requires a current-run Ready text-log epoch and join and leave probes on host 0.9.103 or newer.");
        }
        // Every join and leave probe must read exactly the same source path as the epoch, so
        // events and their epoch come from one log file.
        foreach (var probeId in players.JoinProbeIds.Concat(players.LeaveProbeIds))
        {
            if (!probes.TryGetValue(probeId, out var probe)
                || !IsCurrentTextLog(probe)
                || probe.SourceRelativePath != epoch.SourceRelativePath)
            {
                throw new InvalidDataException("EventLog epoch and event probes must use the same current-run text log.");
            }
        }
    }

    /// <summary>
    /// The MatchKind test is a single or-pattern. A probe counts only when it reads a log file,
    /// uses one of these three match kinds and is limited to the current run.
    /// </summary>
    static bool IsCurrentTextLog(GameAdapterProbeDefinition probe) =>
        probe.SourceKind == GameAdapterProbeSourceKind.LogFile
        && probe.MatchKind is GameAdapterProbeMatchKind.TextPattern
            or GameAdapterProbeMatchKind.UnrealEventLogPattern
            or GameAdapterProbeMatchKind.DatedLogPattern
        && probe.CurrentRunOnly;

    /// <summary>
    /// A null URL means no store link and is always allowed. Any other value needs host 0.9.103 and
    /// a parse that succeeds. A URL that is not a Steam store link also needs host 0.9.123.
    /// </summary>
    static void ValidateStoreUrl(string? value, Version minimum)
    {
        if (value is null)
        {
            return;
        }
        if (minimum < new Version(0, 9, 103)
            || GameAdapterStoreUri.TryParse(value) is null
            || (!GameAdapterStoreUri.IsSteamStore(value) && minimum < new Version(0, 9, 123)))
        {
            throw new InvalidDataException(
                "StoreUrl requires a canonical Steam game URL from host103, or a signed canonical official HTTPS website URL from host123.");
        }
    }

    static void ValidatePlayerMessage(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var process = manifest.Process;
        var message = process.PlayerMessage;
        if (message is null)
        {
            return;
        }
        // The message is sent through the server console, so only the two stop kinds that write
        // save-and-exit commands to a console allow it.
        if (minimum < PlayerMessageMinimumHost
            || process.StopKind is not (GameAdapterStopKind.StdinCommandSaveExit
                or GameAdapterStopKind.TcpConsoleCommandSaveExit))
        {
            throw new InvalidDataException(
                "A player message requires host 0.9.221 and the StdinCommandSaveExit or TcpConsoleCommandSaveExit stop kind, whose console carries it.");
        }
        // && binds tighter than ||, so the suffix is checked only when it is present, and a null
        // suffix is allowed.
        if (!IsPlayerMessagePrefix(message.CommandPrefix)
            || message.CommandSuffix is { } suffix && !IsPlayerMessageSuffix(suffix))
        {
            throw new InvalidDataException(
                "A player message needs a command prefix of 2 to 32 printable ASCII characters that starts with a letter, and an optional suffix of 1 to 8 printable ASCII characters.");
        }
    }

    /// <summary>
    /// Printable ASCII runs from space to '~'. For example, "say " is a valid prefix because it
    /// starts with a letter and its trailing space is printable.
    /// </summary>
    static bool IsPlayerMessagePrefix(string prefix) =>
        prefix is { Length: >= 2 and <= 32 }
        && char.IsAsciiLetter(prefix[0])
        && prefix.All(character => character is >= ' ' and <= '~');

    /// <summary>
    /// A suffix may contain spaces, but its last character cannot be one.
    /// </summary>
    static bool IsPlayerMessageSuffix(string suffix) =>
        suffix is { Length: >= 1 and <= 8 }
        && suffix[^1] != ' '
        && suffix.All(character => character is >= ' ' and <= '~');

    /// <summary>
    /// Renders a command for a validated prefix and optional suffix around the
    /// normalized text, which is capped to <see cref="MaximumPlayerMessageLength"/>.
    /// Returns null when no text remains.
    /// </summary>
    public static string? BuildPlayerMessageCommand(GameAdapterPlayerMessageDefinition definition, string? text)
    {
        // The prefix and suffix are checked again here because this method can be called without
        // the decoder having run first.
        ArgumentNullException.ThrowIfNull(definition);
        // A manifest built in code may not have come through the validating decoder.
        if (!IsPlayerMessagePrefix(definition.CommandPrefix)
            || definition.CommandSuffix is { } suffixValue && !IsPlayerMessageSuffix(suffixValue))
        {
            throw new InvalidDataException("The signed player message command is invalid.");
        }
        // Example: prefix "say ", suffix null and text "hi" give "say hi". Concatenating a null
        // suffix appends nothing.
        var message = NormalizePlayerMessageText(text);
        return message.Length == 0
            ? null
            : definition.CommandPrefix + message + definition.CommandSuffix;
    }

    static void ValidateBooleanLabels(
        IReadOnlyList<GameAdapterSettingDefinition> settings,
        Version minimum)
    {
        // A setting with neither label is skipped. Giving only one label, or any label below the
        // gated host, throws.
        foreach (var setting in settings)
        {
            if (setting.TrueLabel is null && setting.FalseLabel is null)
            {
                continue;
            }
            if (minimum < PresentationLabelsMinimumHost)
            {
                throw new InvalidDataException("Boolean setting labels require Peldedex 0.9.280 or newer.");
            }
            // A label only makes sense on a boolean, and only over both of its values.
            if (setting.Kind is not GameAdapterSettingKind.Boolean
                || setting.TrueLabel is null || setting.FalseLabel is null)
            {
                throw new InvalidDataException(
                    "Boolean setting labels need a Boolean setting and both a true and a false label.");
            }
            RequireDisplayText(setting.TrueLabel, 64, "Boolean true label");
            RequireDisplayText(setting.FalseLabel, 64, "Boolean false label");
            // Labels must already be trimmed, and they are compared case-insensitively, so "On"
            // and "on" count as the same label and are rejected.
            if (setting.TrueLabel.Trim() != setting.TrueLabel
                || setting.FalseLabel.Trim() != setting.FalseLabel
                || string.Equals(setting.TrueLabel, setting.FalseLabel, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Boolean setting labels must be trimmed and different from each other.");
            }
        }
    }

    static void ValidateWorldNameSetting(
        GameAdapterPlayerDefinition players,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        Version minimum)
    {
        // A world name is optional. When it comes from a setting, it excludes a world-name probe,
        // and the setting must exist as a Text setting.
        if (players.WorldNameSettingId is null)
        {
            return;
        }
        if (minimum < PresentationLabelsMinimumHost)
        {
            throw new InvalidDataException("A world-name setting requires Peldedex 0.9.280 or newer.");
        }
        if (players.WorldNameProbeId is not null)
        {
            throw new InvalidDataException("A world name comes from a probe or a setting, not both.");
        }
        if (!settings.TryGetValue(players.WorldNameSettingId, out var definition)
            || definition.Kind is not GameAdapterSettingKind.Text)
        {
            throw new InvalidDataException(
                "The world-name setting must be a declared Text setting.");
        }
    }

    /// <summary>
    /// Raw files are extra single-file downloads installed next to the zip archive. They are
    /// charged against the same download and expansion budgets as the archive and must not collide
    /// with its installed paths.
    /// </summary>
    static void ValidateHttpsRawFiles(GameAdapterHttpsZipDistributionDefinition zip, string installRoot, Version minimum)
    {
        if (zip.RawFiles is not { } raw)
        {
            return;
        }
        // The raw file count must be 1 to 8, and zip entries plus raw files must fit the shared
        // mapped-file limit.
        if (minimum < new Version(0, 9, 123)
            || raw.Count is < 1 or > 8
            || zip.Files.Count + raw.Count > MaximumHttpsZipMappedFiles)
        {
            throw new InvalidDataException("Composed HTTPS raw files require host123 and bounded nonempty inventory.");
        }
        // Seeding the set with the archive URL stops a raw file from downloading the archive
        // again, and Add below rejects two raw files with the same URL.
        var urls = new HashSet<string>(StringComparer.Ordinal) { zip.Url };
        var archiveBytes = zip.ArchiveLength;
        // Expanded bytes start from the zip's mapped file sizes. Each raw file is installed as is,
        // so its length is added to both totals.
        var expandedBytes = zip.Files.Sum(file => file.Length);
        foreach (var file in raw)
        {
            if (file is null
                || file.Length is < 1 or > MaximumHttpsZipArchiveBytes
                || !IsLowerHex(file.Sha256, 64))
            {
                throw new InvalidDataException("A raw HTTPS file has invalid signed identity or bounds.");
            }
            ValidateRawHttpsUrl(file.Url);
            RequireCanonicalPath(file.DestinationRelativePath, "raw HTTPS destination");
            // The destination is also checked with the install root prefixed, so the combined
            // installed path must be canonical too.
            RequireCanonicalPath(installRoot + "/" + file.DestinationRelativePath, "installed raw HTTPS destination");
            // Both the destination extension and the extension in the URL path are checked, so a
            // script cannot arrive under either name.
            if (!urls.Add(file.Url)
                || IsForbiddenRawExtension(Path.GetExtension(file.DestinationRelativePath))
                || IsForbiddenRawExtension(Path.GetExtension(new Uri(file.Url).AbsolutePath)))
            {
                throw new InvalidDataException("Raw HTTPS files cannot duplicate sources or install scripts/hooks/installers.");
            }
            // Example: a 100-byte archive plus raw files of 30 and 40 bytes gives an archive total
            // of 170, which must stay within MaximumHttpsZipArchiveBytes.
            archiveBytes += file.Length;
            expandedBytes += file.Length;
            if (archiveBytes > MaximumHttpsZipArchiveBytes || expandedBytes > zip.MaximumExpandedBytes)
            {
                throw new InvalidDataException("Composed HTTPS objects exceed the original aggregate download or expansion bound.");
            }
        }
        // The dictionary ignores case, so "Bin/a.dll" and "bin/A.dll" collide here, as do exact
        // duplicates.
        var winners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var installedFiles = GameAdapterHttpsZipInventory.GetInstalledFiles(zip);
        foreach (var file in installedFiles)
        {
            if (!winners.TryAdd(file.DestinationRelativePath, file.DestinationRelativePath))
            {
                throw new InvalidDataException("Composed HTTPS destinations duplicate or case-collide.");
            }
        }
        var directories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in installedFiles)
        {
            // For "a/b/c.txt" the loop checks the prefixes "a" and "a/b". It fails if an installed
            // file has that same path, or if the same folder was seen earlier with different
            // casing.
            var parts = file.DestinationRelativePath.Split('/');
            for (var i = 1; i < parts.Length; i++)
            {
                var directory = string.Join('/', parts.Take(i));
                if (winners.ContainsKey(directory) || directories.TryGetValue(directory, out var existing) && existing != directory)
                {
                    throw new InvalidDataException("Composed HTTPS files contain directory prefix or casing collisions.");
                }
                directories[directory] = directory;
            }
        }
    }

    /// <summary>
    /// Path.GetExtension keeps the dot, and the comparison ignores case, so ".PS1" is caught.
    /// </summary>
    static bool IsForbiddenRawExtension(string extension) =>
        new[] { ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".sh", ".msi" }
            .Contains(extension, StringComparer.OrdinalIgnoreCase);

    static void ValidateRawHttpsUrl(string? value)
    {
        // Requiring the text to equal AbsoluteUri rejects any form that Uri would rewrite, such as
        // an explicit ":443" or an uppercase scheme. Banning '%' and '\' rules out encoded or
        // backslash paths before parsing.
        if (string.IsNullOrEmpty(value)
            || value.Length > 2048
            || value.Any(c => c > 127 || char.IsControl(c) || char.IsWhiteSpace(c))
            || value.IndexOfAny(['%', '\\']) >= 0
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.Port != 443
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0
            || uri.HostNameType != UriHostNameType.Dns
            || uri.Host != uri.Host.ToLowerInvariant()
            || !uri.Host.Contains('.')
            || uri.Host.EndsWith('.')
            || uri.AbsolutePath.EndsWith('/')
            || !string.Equals(value, uri.AbsoluteUri, StringComparison.Ordinal)
            || uri.Host.Split('.').Any(label =>
                label.Length is < 1 or > 63
                || label.StartsWith('-')
                || label.EndsWith('-')
                || !label.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-'))
            || new[] { ".localhost", ".local", ".internal", ".invalid", ".test", ".onion" }
                .Any(suffix => uri.Host.EndsWith(suffix, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "A raw file requires an exact canonical public DNS HTTPS endpoint without redirects or credentials.");
        }
    }

    static void ValidatePrimaryLogRewrittenEachRun(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        // The flag is off by default and needs no checks. When set, every condition below must
        // hold.
        if (!manifest.Process.PrimaryLogRewrittenEachRun)
        {
            return;
        }
        // The profile's own Data folder, or - from 0.9.323 - a .log file in the
        // install folder.
        if (minimum < new Version(0, 9, 213)
            || manifest.Process.NativeFileOutput is not null
            || manifest.Process.OutputCapture is not null
            || manifest.Presentation.PrimaryLogRelativePath is not { } log
            || !(log.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal)
                || IsInstallFolderGameLog(manifest, log, minimum))
            || manifest.SaveData.Roots.Any(root => log.StartsWith(root.RelativePath + "/", StringComparison.OrdinalIgnoreCase))
            || manifest.SettingsDocuments.Any(document =>
                string.Equals(document.RelativePath, log, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException(
                "A rewritten-each-run primary log requires Peldedex 0.9.213, a log file in the profile's own Data folder (or, from 0.9.323, a .log file in the install folder) outside its saves and settings, and no native or captured output.");
        }
    }

    /// <summary>
    /// Whether a log is a .log file under the install folder, which a package
    /// may use from host 0.9.323.
    /// </summary>
    static bool IsInstallFolderGameLog(GameAdapterPackageV2Manifest manifest, string log, Version minimum)
    {
        // Example: with install folder "Server", the log "Server/Logs/game.log" is passed on as
        // "Logs/game.log" for the relative-path check.
        var inInstallFolder = manifest.Distribution.InstallDirectoryRelativePath + "/";
        return minimum >= new Version(0, 9, 323)
            && log.StartsWith(inInstallFolder, StringComparison.Ordinal)
            && log.EndsWith(".log", StringComparison.OrdinalIgnoreCase)
            && IsInstallRelativePath(log[inInstallFolder.Length..]);
    }

    static void ValidateRoleCredentials(
        GameAdapterPackageV2Manifest manifest,
        Version minimum,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        var settingsById = settings;
        var documents = manifest.SettingsDocuments
            .Where(d => d.Kind == GameAdapterSettingsDocumentKind.RoleCredentials)
            .ToArray();
        if (documents.Length == 0)
        {
            return;
        }
        // Role credentials are tied to one fixed package, publisher, SteamCmd distribution and
        // Steam app id, and only one such document is allowed.
        if (documents.Length != 1
            || minimum < new Version(0, 9, 90)
            || manifest.PackageId != "enshrouded"
            || manifest.PublisherId != "peldedex-official"
            || manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd
            || manifest.Distribution.SteamAppId != 2278520)
        {
            throw InvalidRoles();
        }
        // The server executable and working folder must be the fixed names inside the install
        // folder.
        if (manifest.Launch.ExecutableRelativePath
                != manifest.Distribution.InstallDirectoryRelativePath + "/enshrouded_server.exe"
            || manifest.Launch.WorkingDirectoryRelativePath != manifest.Distribution.InstallDirectoryRelativePath)
        {
            throw InvalidRoles();
        }
        var document = documents[0];
        if (document.RoleCredentials is not { } roles)
        {
            throw InvalidRoles();
        }
        var stateRelativePath = manifest.Distribution.InstallDirectoryRelativePath + "/enshrouded_server.json";
        // The document must be the existing state file, written only when it already exists, with
        // no container or mappings. The credential setting ids are fixed, and all four ids must
        // differ even when case is ignored.
        if (document.RelativePath != stateRelativePath
            || document.WriteMode != GameAdapterSettingsWriteMode.ExistingOnly
            || document.Container is not null
            || document.Mappings.Count != 0
            || roles.Provider != GameAdapterRoleCredentialProviderKind.EnshroudedExistingRoles
            || roles.AdminCredentialSettingId != "admin-password"
            || roles.JoinCredentialSettingId != "password"
            || !IsIdentifier(roles.AdminRoleSettingId, 64)
            || !IsIdentifier(roles.JoinRoleSettingId, 64)
            || new[] {
                roles.AdminRoleSettingId, roles.JoinRoleSettingId,
                roles.AdminCredentialSettingId, roles.JoinCredentialSettingId
            }.Distinct(StringComparer.OrdinalIgnoreCase).Count() != 4)
        {
            throw InvalidRoles();
        }
        // Any referenced setting id that is not declared fails with the same role error.
        GameAdapterSettingDefinition Require(string id) =>
            settingsById.TryGetValue(id, out var setting) ? setting : throw InvalidRoles();
        var adminRole = Require(roles.AdminRoleSettingId);
        var joinRole = Require(roles.JoinRoleSettingId);
        // Admin and join roles whose default values give the same role identity, ignoring case,
        // would be one role, so they are rejected.
        if (string.Equals(
            EnshroudedRoleCredentialProvider.RoleIdentity(adminRole.DefaultValue),
            EnshroudedRoleCredentialProvider.RoleIdentity(joinRole.DefaultValue),
            StringComparison.OrdinalIgnoreCase))
        {
            throw InvalidRoles();
        }
        var adminPassword = Require(roles.AdminCredentialSettingId);
        var joinPassword = Require(roles.JoinCredentialSettingId);

        // Two plain, non-secret default passwords with the same value would let the join password
        // also work as admin.
        if (adminPassword.DefaultKind is GameAdapterSecretBindingKind.NoSecret &&
            joinPassword.DefaultKind is GameAdapterSecretBindingKind.NoSecret &&
            adminPassword.DefaultValue == joinPassword.DefaultValue)
        {
            throw InvalidRoles();
        }

        // Accepts a Pattern constraint of at most 64 characters drawn from letters, digits, '+',
        // '/' and '=', with two or three '=' and '=' as its second-to-last character.
        static bool IsOfficialBase64Margin(GameAdapterSettingConstraint constraint) =>
            constraint.Kind == GameAdapterSettingConstraintKind.Pattern
            && constraint.Pattern is { Length: <= 64 } pattern
            && pattern.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/' or '=')
            && pattern.Count(c => c == '=') is >= 2 and <= 3
            && pattern.Length >= 2
            && pattern[^2] == '=';

        // At least one of the two password settings must carry such a constraint.
        if (!adminPassword.Constraints.Any(IsOfficialBase64Margin)
            && !joinPassword.Constraints.Any(IsOfficialBase64Margin))
        {
            throw InvalidRoles();
        }
    }

    internal static void RequireRoleCredentialSigningKey(
        GameAdapterPackageV2Manifest manifest,
        string? signingKeyId)
    {
        // Both the RoleCredentials payload and the document kind are checked, so a document that
        // carries either one requires the official signing key.
        if (manifest.SettingsDocuments.Any(d =>
                d.RoleCredentials is not null
                || d.Kind == GameAdapterSettingsDocumentKind.RoleCredentials)
            && !EnshroudedRoleCredentialProvider.IsOfficialSigningKeyId(signingKeyId))
        {
            throw InvalidRoles();
        }
    }

    /// <summary>
    /// Whether a role credential value is nonempty and valid setting text for
    /// its definition.
    /// </summary>
    internal static bool IsValidRoleCredentialSettingValue(
        string? value,
        GameAdapterSettingDefinition definition)
    {
        return value is { Length: > 0 }
            && IsValidSettingText(value, definition.MaximumLength, definition.CharacterPolicy);
    }

    /// <summary>
    /// All role-credential failures share one message, and each call returns a new exception.
    /// </summary>
    static InvalidDataException InvalidRoles() =>
        new("The fixed existing-role credential declaration is invalid or unsupported.");

    static void ValidateSeedFileDocument(
        GameAdapterSettingsDocumentDefinition document,
        Version minimum)
    {
        // The property pattern accepts exactly one mapping: a literal string value written to the
        // content destination, with every other mapping field null. Its text must then pass
        // IsSeedFileText. The write mode must be CreateOrOverwrite.
        if (minimum < SeedFileMinimumHost
            || document.Container is not null
            || document.WriteMode != GameAdapterSettingsWriteMode.CreateOrOverwrite
            || document.Mappings.Count != 1
            || document.Mappings.Single() is not {
                SourceKind: GameAdapterDocumentValueSourceKind.Literal,
                ValueKind: GameAdapterDocumentValueKind.String,
                Destination: SeedFileContentDestination,
                Section: null,
                StructField: null,
                ExistingObject: null,
                TrueValue: null,
                FalseValue: null
            } mapping
            || !IsSeedFileText(mapping.SourceValue))
        {
            throw new InvalidDataException(
                "A seed file requires Peldedex 0.9.214 or newer, create-or-keep writes, no container and one Literal String 'Content' line of printable ASCII.");
        }
    }
}
