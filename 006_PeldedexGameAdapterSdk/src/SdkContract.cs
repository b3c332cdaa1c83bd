/*
 * Builds a read-only description of the declarative game-adapter package contract for the SDK.
 * `Describe` gathers it from four sources, one after another. Two come by reflection from the
 * Peldedex.Core.Packages assembly: the enum vocabularies, and the integer constants on the V2
 * codec. The other two are written in this file: a table of numeric limits, and a list of feature
 * records followed by general notes. The method then passes all of these, with fixed header
 * values, to the `SdkContractDescription` constructor. No step depends on another step's result.
 * No state is kept between calls, so calls may come in any order and any number of times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Globalization;
using Peldedex.Core.Packages;

namespace Peldedex.GameAdapterSdk;

/// <summary>
/// Holds no fields and has `Describe` as its only member, so no state is shared between callers. It
/// is internal, so code outside this assembly can reach the description only through whatever in
/// this assembly calls `Describe`.
/// </summary>
internal static class SdkContract
{
    /// <summary>
    /// Builds a new description on every call. Nothing is cached, so each call repeats the
    /// reflection and allocates fresh collections. The result has two sources. The enum names and
    /// the codec's Maximum constants are read by reflection, so they follow changes in
    /// Peldedex.Core.Packages without an edit here. The limits, features and notes are maintained
    /// by hand and change only when edited in this method. There is no input, so the only failure
    /// path is a type-load error from the reflection step.
    /// </summary>
    internal static SdkContractDescription Describe()
    {
        // Keeps only public, top-level enums in the manifest's namespace whose names begin with
        // "GameAdapter" under ordinal, case-sensitive matching. A type named "GameadapterX" is
        // skipped. `IsPublic` is false for nested types, so a nested public enum is skipped too.
        // That keeps every key a distinct top-level name, so `ToDictionary` cannot meet a
        // duplicate and throw. Sorting happens before insertion. Each value is `Enum.GetNames`,
        // which lists names by underlying value and includes every alias. So a hypothetical
        // `GameAdapterX { A = 0, B = 1 }` becomes the key "GameAdapterX" mapped to ["A", "B"].
        var enums = typeof(GameAdapterPackageV2Manifest).Assembly
            .GetTypes()
            .Where(type => type.IsPublic
                && type.IsEnum
                && type.Namespace == typeof(GameAdapterPackageV2Manifest).Namespace
                && type.Name.StartsWith("GameAdapter", StringComparison.Ordinal))
            .OrderBy(type => type.Name, StringComparer.Ordinal)
            .ToDictionary(type => type.Name, type =>
            (IReadOnlyList<string>)Enum.GetNames(type), StringComparer.Ordinal);

        // Reads only `const` fields (`IsLiteral`) declared public and static on the codec type
        // itself. Without `FlattenHierarchy`, constants inherited from a base type are not
        // returned, so names cannot repeat. A `static readonly` field is skipped even when it is
        // named Maximum…, and so is a `const` of another numeric type such as `short` or `uint`.
        // `GetRawConstantValue` returns the boxed `int` or `long`. `Convert.ToInt64` widens an
        // `int` without loss, so a hypothetical `const int MaximumX = 512` appears as "MaximumX" →
        // 512. The culture argument has no effect on numeric conversion; it only selects the
        // overload that takes a provider.
        var fields = typeof(GameAdapterPackageV2Codec)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.IsLiteral && field.Name.StartsWith("Maximum", StringComparison.Ordinal)
                && (field.FieldType == typeof(int) || field.FieldType == typeof(long)))
            .OrderBy(field => field.Name, StringComparer.Ordinal)
            .ToDictionary(field => field.Name, field => Convert.ToInt64(
                field.GetRawConstantValue(), CultureInfo.InvariantCulture), StringComparer.Ordinal);

        // Keys are dotted paths naming a declaration field, each ending in a Minimum, Maximum or
        // Length bound. They are written in source order and are not sorted, unlike the two
        // reflected tables. Nothing here checks them against the codec constants above, so the two
        // can drift apart. The initializer uses indexer assignment, so a repeated key silently
        // replaces the earlier value instead of throwing. Products are computed as `long`: 64 ×
        // 1048576 = 67108864 bytes (64 MiB), and 512 × 1048576 = 536870912 bytes (512 MiB). The
        // port range 1..65535 covers every nonzero TCP/UDP port number. A launcher handoff timeout
        // of 0 is allowed.
        var limits = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            ["Settings.Count.Maximum"] = 32L,
            ["Settings.TextOrPassword.MaximumLength.Maximum"] = 512L,
            ["Settings.RandomName.Length"] = 12L,
            ["Ports.Count.Maximum"] = 16L,
            ["Ports.Number.Minimum"] = 1L,
            ["Ports.Number.Maximum"] = 65535L,
            ["Ports.RequiredSpan.Maximum"] = 32L,
            ["Launch.Arguments.Count.Maximum"] = 128L,
            ["Process.ManagedExecutableRelativePaths.Count.Maximum"] = 8L,
            ["Process.AuxiliaryExecutableRelativePaths.Count.Maximum"] = 8L,
            ["Process.StartupTimeoutSeconds.Minimum"] = 1L,
            ["Process.StartupTimeoutSeconds.Maximum"] = 600L,
            ["Process.LauncherHandoffTimeoutSeconds.Minimum"] = 0L,
            ["Process.LauncherHandoffTimeoutSeconds.Maximum"] = 300L,
            ["Probes.Count.Maximum"] = 64L,
            ["Probes.Pattern.Count.Maximum"] = 16L,
            ["SettingsDocuments.Count.Maximum"] = 8L,
            ["SettingsDocuments.Mappings.Count.Maximum"] = 32L,
            ["SaveData.Roots.Count.Maximum"] = 8L,
            ["Firewall.Count.Maximum"] = 16L,
            ["Prerequisites.Count.Maximum"] = 8L,
            ["Probes.BinaryString.RequiredBytes.Count.Maximum"] = 8L,
            ["Probes.BinaryString.MaximumStringOffset.Maximum"] = 4096L,
            ["Probes.BinaryString.MaximumUtf8Bytes.Maximum"] = 512L,
            ["Probes.BinaryString.MaximumFileBytes.Maximum"] = 64L * 1048576L,
            ["OutputCapture.MaximumFileBytes.Minimum"] = 65536L,
            ["OutputCapture.MaximumFileBytes.Maximum"] = 16777216L,
            ["OutputCapture.RetainedFileCount.Minimum"] = 1L,
            ["OutputCapture.RetainedFileCount.Maximum"] = 10L,
            ["OutputCapture.MaximumLineCharacters.Minimum"] = 256L,
            ["OutputCapture.MaximumLineCharacters.Maximum"] = 16384L,
            ["OutputCapture.LogFilename.Length.Minimum"] = 5L,
            ["OutputCapture.LogFilename.Length.Maximum"] = 64L,
            ["NativeFileOutput.RetainedFileCount.Minimum"] = 1L,
            ["NativeFileOutput.RetainedFileCount.Maximum"] = 10L,
            ["NativeFileOutput.LogFilename.Length.Minimum"] = 5L,
            ["NativeFileOutput.LogFilename.Length.Maximum"] = 64L,
            ["Presentation.StoreUrl.Length.Maximum"] = 512L,
            ["Presentation.StoreUrl.Steam.Length.Maximum"] = 100L,
            ["Distribution.HttpsZip.RawFiles.Count.Maximum"] = 8L,
            ["Distribution.HttpsZip.TotalDownloadBytes.Maximum"] = 512L * 1048576L,
            ["ExistingObject.IdentityProperty.Length.Maximum"] = 64L,
            ["ExistingObject.IdentityValue.Length.Maximum"] = 128L,
        };

        // Each record takes, in order, a feature name, a category, a minimum host version, and
        // free-text notes. The categories used are Generic, GenericOptIn, IdentityRestricted,
        // Deferred and Unregistered. Two entries pass null as the version, so consumers must
        // handle a missing version. Versions stay as text and are never parsed here. Compared as
        // strings, "0.9.90" sorts after "0.9.123", although it is the lower version. Entries keep
        // their written order, not name or version order. Nothing checks that names are unique, so
        // adding an entry means checking for an existing name by hand.
        IReadOnlyList<SdkContractFeature> features = new[]
        {
            new SdkContractFeature(
                "Distribution.SteamCmd",
                "Generic",
                "0.9.0",
                "Nonzero app ID; portable Runtime/SteamCMD/steamapps/common install root. Availability, login and installation are not proved by schema acceptance."),
            new SdkContractFeature(
                "Distribution.HttpsZip",
                "Generic",
                "0.9.77",
                "Not game-ID restricted. Exactly one profile per package; Runtime/Games/{package-id}; ValidateBeforeLaunch=true; SteamAppId=0; exact version/archive SHA-256/length and file mappings. Public canonical DNS HTTPS ZIP URL without credentials/query/fragment/redirects; host must independently reject non-public addresses. Executables require exact mapped .exe entries; no scripts/hooks/prerequisite installers or mutable settings/log/save overlap."),
            new SdkContractFeature(
                "Distribution.HttpsZip.RawFiles",
                "Generic",
                "0.9.123",
                "Optional null-omitted list of 1..8 pinned opaque objects with Url, DestinationRelativePath, Length and Sha256. Destinations are relative to the same install root; copy intact, never extract the raw object. ZIP and raw downloads share the existing512MiB aggregate bound; whole ZIP expansion including unmapped entries plus raw bytes shares MaximumExpandedBytes<=2GiB; combined final inventory<=256 files. Joint path/case/prefix and forbidden-script rules, public DNS pinning, no redirects, exact length/hash and one owned publication/receipt/recovery transaction apply. Fixed console-owner distributions cannot add attachments. No latest-version discovery, package executable assets, game launch or native certification."),
            new SdkContractFeature(
                "Launch.ProfileDataWorkingDirectory",
                "Generic",
                "0.9.123",
                "Existing WorkingDirectoryRelativePath may select exactly Data/Servers/{profile-id} or a canonical strict descendant, with no aliases or extra tokens. Executable/process allowlists remain under the signed install root; root-relative arguments retain existing semantics. Only the stopped-start boundary prepares the confined directory before the pure launch plan; no arbitrary root, shell, filesystem relocation, native save-path guarantee or new controller."),
            new SdkContractFeature(
                "SettingsDocuments.Json/Ini",
                "Generic",
                "0.9.0",
                "Only existing signed mapping vocabulary and approved paths; unknown-field preservation and native-first-run permission are separate constraints. No arbitrary scripts, expressions or package providers."),
            new SdkContractFeature(
                "SettingsDocuments.FlatKeyValue",
                "Generic",
                "0.9.90",
                "Bounded key/value documents; root-relative and port mapping sources require the same minimum host. Not a general shell or interpolation language."),
            new SdkContractFeature(
                "SettingsDocuments.Ini.StructField",
                "Generic",
                "0.9.187",
                "Optional null-omitted StructField on an INI mapping: Destination holds one Unreal struct value such as OptionSettings=(A=1,B=\"x\") and the mapping sets the named field, keeping every other field's exact text and order; a missing field is appended and a new file gets a partial struct. Text is quoted with backslash and quote escaped (\\\\ and \\\", measured on Palworld). One key is either whole-value or struct-field mapped; field names are ASCII identifiers, unique per key. A value that is not one struct is never replaced. Not a general Unreal config editor."),
            new SdkContractFeature(
                "SettingsDocuments.Ini.Section",
                "Generic",
                "0.9.202",
                "Optional null-omitted Section on an INI mapping: the mapping writes that section instead of the document's Container, so one settings file can set keys in several sections (ARK's [SessionSettings] and [ServerSettings]). Bounded section text; keys and struct fields are unique per section; a missing section is created. Each section's keys are looked up only inside it."),
            new SdkContractFeature(
                "SettingsDocuments.CommandLines",
                "Generic",
                "0.9.204",
                "One 'Command value' per line (Unturned's Server/Commands.dat). No container; create-or-keep writes only. Commands are ASCII identifiers that match without case and are unique; the value is the rest of the line, String or Integer from a setting, literal or port; an empty value writes the bare command. Comment, blank and unknown lines, the BOM and the line ending are kept; two lines for one command are never guessed between. No Boolean, section, struct or object selection."),
            new SdkContractFeature(
                "SaveData.PortableInstallRoot.SettingsInside",
                "Generic",
                "0.9.204",
                "A literal install-folder PortableDirectory root may contain a settings document only when an exclude glob leaves that file out of the selection and RestoreKind is MergeFiles, so backups never hold it and restores neither replace nor remove it. Executables, logs and the working directory stay outside the root."),
            new SdkContractFeature(
                "SettingsDocuments.Mapping.PublicIpv4",
                "Generic",
                "0.9.207",
                "Mapping SourceKind PublicIpv4 with SourceValue 'ipv4' and String output, in INI, JSON, flat or command-line documents: this PC's public IPv4 as the Remote Portal last discovered it (24 h in the running Service, else its stored external-check address), written before every start. Loopback, private and documentation ranges are never used. While the address is unknown the start is refused with a reason and the file is left alone. Written only into the game's settings; it authorizes no probe or other action."),
            new SdkContractFeature(
                "Settings.SingleDirectoryAscii",
                "Generic",
                "0.9.90",
                "Required Text, MaximumLength 1..64; literal default or RandomName from host112 with at least12 characters. Conservative ASCII single-leaf policy, not native filesystem confinement or a save-path proof. From host183 a value cannot begin with '-' (a game reads it as a switch); values saved earlier still load, are reported and cannot start the server until replaced."),
            new SdkContractFeature(
                "Settings.CommandLineText",
                "Generic",
                "0.9.172",
                "Display text that cannot begin with '+' or '-', for a value after a game's own switch. Not safe for Source engine servers: srcds still splits on ';' and '\"'."),
            new SdkContractFeature(
                "Settings.SourceConsoleText",
                "Generic",
                "0.9.183",
                "Text or Password for a value srcds reads from its command line: printable ASCII, no '\"', ';' or '//', no leading '+' or '-', no leading or trailing space (measured: srcds re-splits its command line and runs those as console commands, switches or comments). RandomName and RandomPassword defaults are allowed. Not a native quoting rule for other engines."),
            new SdkContractFeature(
                "Settings.YamlPlainText",
                "Generic",
                "0.9.281",
                "Text or Password display text that a Yaml settings document writes without quotes: no edge spaces, no YAML indicator first (- ? : , [ ] { } # & * ! | > ' \" % @ `), no ': ' or ' #' inside, no trailing ':', not ~ or null. For a game that keeps quotes as part of the value (measured: SCP: Secret Laboratory read \"30\" with its quotes and commented the line out). RandomName defaults are allowed (Peldedex 0000)."),
            new SdkContractFeature(
                "Settings.CommandLineWord",
                "Generic",
                "0.9.281",
                "Text or Password: one printable-ASCII word, no spaces, no '\"', ',' or ')' (Unreal's command-line value reader stops at those), no leading '+' or '-', for a value a game reads from its command line only up to the first space (measured: Myth of Empires -SessionName=). RandomName defaults are Peldedex-0000 with a hyphen. Not a native quoting rule; it does not make a value safe for srcds (use SourceConsoleText there)."),
            new SdkContractFeature(
                "Settings.RandomName",
                "Generic",
                "0.9.112",
                "DefaultKind RandomName on Text only, DefaultValue=null, MaximumLength>=12 and an existing character policy accepting Peldedex 0000 (Peldedex-0000 for CommandLineWord, host281). Missing setup values get Peldedex plus a space (a hyphen for CommandLineWord) and four cryptographically random decimal digits (leading zeroes allowed); supplied/stored/imported values are preserved. Not a map/preset selector, native quoting rule, rename operation or uniqueness guarantee."),
            new SdkContractFeature(
                "Settings.RequiresExplicitAcceptance",
                "Generic",
                "0.9.123",
                "Optional false-omitted Boolean declaration on a required Boolean setting with DefaultKind Literal and DefaultValue false. Setup and authoritative materialization require an explicit true operator value; missing/false values cannot create an accepted profile or launch. Preview defaults remain unchecked data, not profile authority. Native mappings use that validated setting; never silently write consent, infer acceptance from installation, or add an installer/controller. Publisher must supply reviewed agreement wording and official reference."),
            new SdkContractFeature(
                "SaveData.PortableDirectory",
                "Generic",
                "0.9.69",
                "Enabled operations require one stopped profile Data root, include globs, paired backup/restore and import safety backup/restore. RestoreKind remains subject to codec and provider validation. Bytes/format/native reload still require evidence; this is not settings transfer."),
            new SdkContractFeature(
                "SaveData.Roots.RequiredFiles",
                "Generic",
                "0.9.108",
                "Optional null-omitted PortableDirectory-only list of 1..16 exact canonical relative file paths and MinimumBytes 0..4GiB. Paths must be selected by existing include/exclude rules, with no aliases, wildcard or file/ancestor collision. Source and archive/staged validation require ordinal path presence and minimum length. This is saved-set membership, not a native format parser or proof that a game saved."),
            new SdkContractFeature(
                "SaveData.Roots.ImportSubdirectorySettingId",
                "Generic",
                "0.9.120",
                "Optional null-omitted required Text/SingleDirectoryAscii setting, actually bound in signed launch or settings; enabled PortableDirectory import and recursive whole-root selection required. Backups remain whole collections. Raw folder/matching-wrapper ZIP imports replace only the explicitly selected child, preserve other worlds and retain full-root safety backup/journal rollback. Host120 never changes settings or infers a world from server name; only the separate host121 SelectImportedSubdirectory opt-in permits validated atomic imported-folder selection. Flat contents otherwise keep current selection; ambiguous nested/mixed wrappers refuse. Collection exports carry a bounded member-manifest marker. Old119 native backups remain restorable, not automatically importable as raw worlds. No gameplay purchase/join requirement, controller or live-save promise."),
            new SdkContractFeature(
                "SaveData.Roots.SelectImportedSubdirectory",
                "Generic",
                "0.9.121",
                "Optional false-omitted boolean on an ImportSubdirectorySettingId root. Host121 requires a literal signed folder default; host123 additionally permits the bounded RandomName variant described separately. UI offers only bounded actual immediate directory choices. Edited values must exist, missing configured folders cannot silently create another world, and no first-directory fallback exists. A native source folder or unambiguous single-wrapper ZIP can select its validated folder through the existing stopped file/profile transaction; journaled rollback/recovery restores both or holds on unexpected values. Flat contents keep current selection; a whole collection must contain that explicit current world. No arbitrary paths, renaming, server-label inference or game controller."),
            new SdkContractFeature(
                "SaveData.Roots.SelectImportedSubdirectory.RandomName",
                "Generic",
                "0.9.123",
                "No new field: allows DefaultKind RandomName on the existing required SingleDirectoryAscii import-selection Text setting, with DefaultValue null and sufficient length. An empty collection permits the shared generated Peldedex #### shape as a creation value; a nonempty collection still requires exact directory membership. Missing-world edits fail closed. Existing imported-folder transaction, safety backup, sibling preservation and selection rollback/recovery remain mandatory; no random existing-world selection, once-only creation receipt or native rename authority."),
            new SdkContractFeature(
                "Probes.UnrealReadyLogMarker",
                "Generic",
                "0.9.121",
                "LogFile, Result Ready, CurrentRunOnly=true and exactly one nonempty literal pattern part; no captures/player events. Compare the entire body after the anchored Unreal timestamp/frame prefix, using independently verified process-start UTC and bounded safe-line reading. One initial startup truncation/replacement may be rebound before establishing this run's reader epoch; later same-run replacements fail closed. Post-adoption is append-only with no startup-marker replay/reset grant. Existing byte/line/secret bounds remain; INFO response/count, process existence and external reachability are separate evidence. This declaration does not certify native readiness."),
            new SdkContractFeature(
                "Probes.AmbiguousLinePrefixes",
                "Generic",
                "0.9.111",
                "Optional null-omitted list of 1..8 distinct literal line prefixes, each 1..128 characters, on TextPattern LogFile PlayerJoin/PlayerLeave probes. Matching events on these prefixes are unavailable; EventLog roster/history become unknown, never a guessed zero or fake player. Nonmatching ordinary chat leaves the roster unchanged. Prefix comparison is ordinal and anchored; no regex or executable handler."),
            new SdkContractFeature(
                "Probes.BinaryString",
                "Generic",
                "0.9.115",
                "Optional null-omitted binary metadata layout on FileSystemPath/BinaryString, WorldName/CaptureText only. Exact required file under a declared profile PortableDirectory save root; not an installation prerequisite. At most8 fixed hexadecimal header constraints, one bounded little-endian Int32 offset pointer (target<=4096), canonical7bit length and strict UTF8 string<=512 bytes/128 display characters, file<=64MiB. Stable double-read/path identity/length/last-write checks; observed mutation, unsupported format or secret-bearing value is unavailable. JSON supplies all format facts, no game-ID branch, executable parser, readiness, save validation or rename authority."),
            new SdkContractFeature(
                "Probes.GameSpy4",
                "Generic",
                "0.9.123",
                "SourceKind GameSpy4 with MatchKind GameSpy4Responding, Ready or WorldName result, declared unconditional PortId, PortOffset0, CurrentRunOnly=false and no file/pattern/capture fields. Bounded loopback full-status query validates peer/session/challenge and complete count/name framing; ProbeSet may consume the complete roster from Ready. WorldName projects the required native map field through the existing128-character trimmed/NFC/control-free bound and secret filtering; bind Players.WorldNameProbeId to that separate probe. Both variants share one per-port query per pass; WorldName cannot serve as CurrentPlayersProbeId. Partial/invalid/timeouts stay unavailable, never assumed zero or fabricated join/leave events. Local response readiness requires reviewed package evidence and remains distinct from external reachability, gameplay and native acceptance; no RCON, stdin or arbitrary command transport."),
            new SdkContractFeature(
                "Process.NativeFileOutput",
                "Generic",
                "0.9.110",
                "Optional null-omitted same-user Windows direct-file stdout/stderr launch. Requires KillProcessTree (or StdinCommandSaveExit from host185), no launcher handoff or OutputCapture, distinct fixed Data/Servers/{profile-id}/NativeLogs/ ASCII .log files, 1..10 total current/retained files per stream; display/LogFile probes bind to stdout. Windows device basenames refuse. Raw files require sanitized read/archive boundaries; no live byte cap, helper host or game controller; stdin carries only a declared StdinCommandSaveExit stop. Original file IDs and exact process checks remain mandatory for Service adoption; termination is not a final-save guarantee."),
            new SdkContractFeature(
                "Process.OutputCapture",
                "Generic",
                "0.9.103",
                "Original direct-launch stdout/stderr only; handoff timeout=0. Input Utf8 or Utf16LittleEndian; persisted sanitized UTF-8. RelativePath equals PrimaryLogRelativePath under Data/Servers/{profile-id}/Logs/<single ASCII .log leaf>. Capture availability does not imply readiness, players or successful save."),
            new SdkContractFeature(
                "Players.EventLog",
                "Generic",
                "0.9.103",
                "Current-run LogFile/TextPattern Ready epoch plus at least one PlayerJoin and PlayerLeave probe on that exact log; CurrentPlayersProbeId=null. Ambiguous patterns, capture gaps or truncated evidence remain unknown, not zero."),
            new SdkContractFeature(
                "Presentation.StoreUrl",
                "Generic",
                "0.9.103",
                "Historical host103 form is exactly https://store.steampowered.com/app/<positive canonical UInt32 client ID>/, <=100 characters; no query, fragment or credentials. Do not substitute a dedicated-server distribution ID. The separately described host123 official HTTPS form adds bounded non-Steam links."),
            new SdkContractFeature(
                "Presentation.StoreUrl.OfficialHttps",
                "Generic",
                "0.9.123",
                "Existing StoreUrl may select a canonical public-DNS HTTPS website URL<=512 characters, standard443, with no credentials/query/fragment/percent escapes/backslashes, IP literals, local/reserved host suffixes or alternate schemes. Steam keeps its exact historical app-ID grammar. Verified publisher review establishes official-site identity; URL parsing is presentation-only and grants no download, execution, game ownership or native acceptance authority."),
            new SdkContractFeature(
                "SettingsDocuments.Mappings.ExistingObject",
                "Generic",
                "0.9.106",
                "JSON only; Container-relative ArrayPointer, exact literal string identity and one direct existing typed scalar target. No missing document/array/object/property creation, identity writes, aliases or overlapping ordinary mappings; runtime array bound 256. Does not grant permission to edit a native document."),
            new SdkContractFeature(
                "Readiness.UnconfirmedOnly",
                "GenericOptIn",
                "0.9.106",
                "Ordinary ConsoleOwner=null KillProcessTree/CloseMainWindowThenKill lane; SupportsConnectionTest=false; empty ReadyProbeIds/FailureProbeIds; ReadyProbeMatch=All. This explicitly withholds readiness. Historical fixed console declarations have a separate restricted minimum-host contract."),
            new SdkContractFeature(
                "Firewall.LiveExternalCheck",
                "GenericOptIn",
                "0.9.106",
                "SupportsExternalAccessTest=true; single inbound endpoint; TcpConnect or SteamA2s only. A2S must bind an exact declared probe PortId/PortOffset. Conditions still apply. No automatic opt-in, new listener, borrowed socket or outside-reachability/readiness guarantee."),
            new SdkContractFeature(
                "Process.TerrariaStdinSaveExit",
                "IdentityRestricted",
                "0.9.97",
                "Only the fixed official TerrariaOfficial1458 declaration, exact official distribution and code-owned ordinary V2 stdin lifecycle. Not an arbitrary game command channel."),
            new SdkContractFeature(
                "Process.StdinCommandSaveExit",
                "Generic",
                "0.9.185",
                "Generic saving stop for a NativeFileOutput launch with no handoff, capture or console owner. Process.StdinCommandStop declares 1..4 fixed printable-ASCII commands of up to 64 characters (no settings, ports or secrets substituted), LineEnding Lf or CrLf and ExitTimeoutSeconds 5..600. Stop writes them once to a Service-held stdin writer, waits for exit, then ends the process tree. The game keeps its own write end, so a Service restart never gives it end-of-input; a server adopted after a restart has no writer and is ended directly. Measure that the game reads commands from a stdin pipe: Project Zomboid does, Rust does not."),
            new SdkContractFeature(
                "Process.ConsoleBreakSaveExit",
                "Generic",
                "0.9.205",
                "Generic saving stop for a direct launch with no handoff, capture, native output, console owner or first run. Process.ConsoleBreakStop declares ExitTimeoutSeconds 5..600. The server starts in its own process group; Stop sends that group a console break, waits for exit, then ends the process tree. Only a process this Service started is signalled; one adopted after a restart is ended directly. Measure that the game saves on a break when it shares the Service's console: Unturned does."),
            new SdkContractFeature(
                "Process.TcpConsoleCommandSaveExit",
                "Generic",
                "0.9.208",
                "Generic saving stop for a direct launch with no handoff, capture, native output, console owner or first run. Process.TcpConsoleStop declares PortId (one unconditional declared port), optional PasswordSettingId (a required Password setting, printable ASCII up to 64: AsciiToken, or from host281 CommandLineWord for a key the game also reads from its command line), 1..4 fixed printable-ASCII commands, LineEnding and ExitTimeoutSeconds 5..600. Stop connects to 127.0.0.1 only, sends the password line then the commands, never reads or logs them, waits for exit, then ends the process tree. It needs no process handle, so an adopted server is asked too. Readiness may be unconfirmed-only with this stop. Measured on ASTRONEER (DSServerShutdown saves and exits)."),
            new SdkContractFeature(
                "Process.TcpConsoleStop.Protocol.SourceRcon",
                "Generic",
                "0.9.210",
                "Optional null-omitted Protocol SourceRcon on the TCP console stop (plain lines when absent): Source RCON packets on 127.0.0.1, authenticated with the required password setting, then each fixed command as one exec packet with a bounded reply; a refused password sends no command, and a session the game closes while exiting still counts as asked. Measured on ARK: Survival Ascended (SaveWorld, DoExit)."),
            new SdkContractFeature(
                "Process.PlayerMessage",
                "Generic",
                "0.9.221",
                "Optional null-omitted in-game notice for packages whose stop is StdinCommandSaveExit or TcpConsoleCommandSaveExit: CommandPrefix (2..32 printable ASCII, first character a letter) and optional CommandSuffix (1..8 printable ASCII, no trailing space) around Peldedex's own message, sent as one line through the console that stop already uses (the kept stdin writer, or the loopback console port as plain lines or Source RCON). The message is Peldedex's fixed text reduced to ASCII letters, digits, single spaces and . , : ! - (at most 120 characters); no setting, port, secret or operator text is substituted. The Service uses it for countdown warnings before a game update and before the scheduled host sleep, and never waits for a message that cannot be sent. Measured on Project Zomboid (servermsg, answered Message sent.)."),
            new SdkContractFeature(
                "SettingsDocuments.Kind.SeedFile",
                "Generic",
                "0.9.214",
                "A file the game requires before it will finish starting, created once when absent with one fixed Literal String line (Destination Content, printable ASCII, no line ending) and never changed again, so an owner's later edits are kept. Create-or-keep writes, no container, install or profile Data folder only. Measured on Sons Of The Forest (steam_appid.txt and ownerswhitelist.txt; without them it asks for a restart and never loads)."),
            new SdkContractFeature(
                "Probes.SteamA2sInfoResponding.NonEmptyText",
                "Generic",
                "0.9.229",
                "ValuePredicate NonEmptyText on a SteamA2sInfoResponding probe (Equals stays the default): the probe counts only when the local A2S INFO reply names a map. For servers that answer the query before their world has loaded. Measured on Space Engineers (empty map and no slots about ten seconds before \"Game ready\")."),
            new SdkContractFeature(
                "Process.RunAsInvoker",
                "Generic",
                "0.9.227",
                "Optional false-omitted Boolean: Peldedex starts the server with Windows' __COMPAT_LAYER=RunAsInvoker, so a game whose executable manifest asks for highestAvailable rights runs at Peldedex's own level instead of failing with error 740 (\"requires elevation\") under an unelevated Peldedex on an administrator account. It only ever lowers the rights a game asks for. Measure that the server works unelevated. Measured on SCUM (SCUMServer.exe, highestAvailable)."),
            new SdkContractFeature(
                "SettingsDocuments.FlatKeyValue.SlashComments",
                "Generic",
                "0.9.225",
                "FlatKeyValue documents keep lines whose first non-blank characters are // as comments, like # lines, including commented-out example records. Before 0.9.225 such a file was refused and left unchanged, so a package whose file has // comments needs minimum host 0.9.225. Measured on Squad (SquadGame/ServerConfig/Server.cfg)."),
            new SdkContractFeature(
                "PackageId.LeadingLetter",
                "Generic",
                "0.9.222",
                "A PackageId must start with a lowercase letter (then lowercase letters, digits and single hyphens, up to 64). Backups, Discord game commands and title artwork already required it; a digit-led ID such as 7-days-to-die validated and started but could never be backed up (measured). Applies to every package the host reads."),
            new SdkContractFeature(
                "SettingsDocuments.Kind.Xml",
                "Generic",
                "0.9.221",
                "An XML settings file. No container, create-or-keep writes. Each Destination is a closed element path from one unkeyed root: Root/step/step@attribute sets an attribute, Root/step/step sets an element's text (never one with child elements). A step is an ASCII name, optionally [attribute=value] to pick the one child with that exact value; no wildcards, indexes, namespaces or functions, at most 8 steps. A missing file, element or keyed element is created; a step that matches more than one element is refused; DTDs are refused; every other node, comment and blank is kept, and an unchanged file is not rewritten. Values are escaped by the XML writer; control characters are refused. Measured on 7 Days to Die (serverconfig.xml, ServerSettings/property[name=ServerName]@value)."),
            new SdkContractFeature(
                "SettingsDocuments.Kind.Yaml",
                "Generic",
                "0.9.270",
                "A YAML-style key: value settings file, edited line by line. No container; create-or-keep or native-first-run writes. Each Destination is Key (a top-level key) or Parent/Key (one level under a top-level block); a key is an ASCII name (letter or _ first, then letters, digits, _ - .), up to 64 characters, matched with case. Only one-line values are replaced, keeping any trailing # comment; a key whose value is a block, list, flow collection, anchor, alias or tag, a duplicated key or parent, tab indentation and a second document are refused and the file is left alone. A missing key goes at the end of its parent block, indented like its siblings (or of the file); a missing parent is added at the end. Strings are plain when they read back unchanged, otherwise double-quoted with \\ and \" escaped; control characters are refused; Booleans are true/false; an empty string writes Key: with no value. An unchanged file is not rewritten. Measured on SCP: Secret Laboratory (config_gameplay.txt) and Empyrion (dedicated.yaml)."),
            new SdkContractFeature(
                "SettingsDocuments.Kind.BraceBlocks",
                "Generic",
                "0.9.312",
                "A brace-block settings file, edited line by line: a top-level block name on its own line, { on the next, Key Value lines (a bare Key uses the game default), nested { } and [ ] lines on their own, // comments, then }. No container, create-or-keep writes, Setting or Literal sources, no TrueValue/FalseValue. Each Destination is Block/Key: a key directly inside a top-level block, ASCII names (letter first, then letters, digits, _), up to 64 characters, matched without case. The key's line is replaced keeping its indentation; a missing key goes before the block's } indented with a tab; a missing block (or file) is added at the end. Booleans are True/False. A key set twice in its block, a block twice, unbalanced braces or brackets and control characters are refused and the file is left alone; an unchanged file is not rewritten. Measured on Unturned (Servers/<id>/Config.txt, Server/BattlEye_Secure): a file holding only that block and key was kept and filled in by the game on its first start."),
            new SdkContractFeature(
                "Settings.MapList",
                "Generic",
                "0.9.313",
                "CharacterPolicy MapList on a required Text setting with a literal default: an ordered list of maps separated by one space, 1 to 64 entries, at most 4096 characters, distinct without case. An entry is a map name (ASCII letter, digit or _ first, then letters, digits, _ - or ., up to 64, no '..', not ending in '.') or workshop/<Steam Workshop ID>. Optional Choices (1 to 64 map names, never workshop entries) are the game's own maps, offered as ticks, not a closed list. Optional WorkshopMapsAppId names the Steam app whose Workshop maps may be added; declare it only where the game's own server was measured to download workshop/<id> maps. The value reaches the game only through SettingFirstItem (the starting map), a LineList document (the cycle) and SettingListItem pattern parts. Measured on Team Fortress 2 (+map, +mapcyclefile, workshop/2090471903)."),
            new SdkContractFeature(
                "Launch.SettingFirstItem",
                "Generic",
                "0.9.313",
                "A launch value of Kind SettingFirstItem names a MapList setting and passes its first entry (the starting map), after an optional Prefix. A plain Setting value may not name a MapList. Measured on Team Fortress 2 (+map <first>)."),
            new SdkContractFeature(
                "SettingsDocuments.Kind.LineList",
                "Generic",
                "0.9.313",
                "A file Peldedex owns that lists one MapList setting's entries one per line with CRLF endings. No container, create-or-keep writes, exactly one mapping: Setting <MapList id> to Destination Lines, ValueKind String. The file is replaced as a whole; an unchanged file is not rewritten. Measured on Team Fortress 2 (tf/cfg/mapcycle_peldedex.txt read through +mapcyclefile mapcycle_peldedex.txt: the server used it, fetched its workshop/<id> entries ahead and changed to the next line)."),
            new SdkContractFeature(
                "SettingsDocuments.Kind.LineList.FixedLines",
                "Generic",
                "0.9.322",
                "LineList without Lines: one 'Destination value' line per mapping in order (1-16, CRLF, file replaced whole); a command may repeat. Values: Literal (printable ASCII, no edge space) or RootRelativePath (own install/profile path); never a setting. Measured on DDNet storage.cfg."),
            new SdkContractFeature(
                "Probes.Pattern.SettingListItem",
                "Generic",
                "0.9.313",
                "A text pattern part of Kind SettingListItem names a MapList setting and matches any one of its entries in that place; at most one per pattern and none with a Capture. The line must still match the whole pattern. Measured on Team Fortress 2 (map load failed: <map> not found or invalid)."),
            new SdkContractFeature(
                "Process.ConsoleBreakStop.GameOwnsConsole",
                "Generic",
                "0.9.323",
                "Optional default-omitted ConsoleBreakStop.GameOwnsConsole for a game that opens a console of its own (an Unreal server started with -log): Peldedex.Service sends the break through a one-shot helper (Peldedex.Service.exe --send-console-break <pid>) that attaches to the game's console and signals its own process group. From host 0.9.323 a ConsoleBreakSaveExit stop may also follow a native first run. Measured on WindRose 1.0.15 (saved and exited in about 1 s)."),
            new SdkContractFeature(
                "Process.StartSpacingSeconds",
                "Generic",
                "0.9.323",
                "Optional zero-omitted Process.StartSpacingSeconds (30-600) for a game that allows more than one server: before any start Peldedex waits until that long has passed since another server of the same game started (Starting or Running, by its process start time), without holding the Supervisor's lifecycle lock, then checks again under it. Measured on Myth of Empires (180: 20 s apart crashed one server, 175 s apart both ran)."),
            new SdkContractFeature(
                "Process.TcpConsoleStop.WebRcon",
                "Generic",
                "0.9.323",
                "TcpConsoleStop.Protocol WebRcon: the game's WebSocket remote console on 127.0.0.1 (Rust +rcon.web 1). A password setting is required; it is the request path. Each command (and each PlayerMessage line) is one JSON message {Identifier, Message, Name}; Peldedex waits for the answer with that identifier (log messages in between are dropped) before the next. A console that closes as the game exits counts as asked. The console may listen on a declared port's number over TCP while the game uses it over UDP. Measured on Rust (save, quit: exit in 2.0 s)."),
            new SdkContractFeature(
                "Process.HttpStop.SaveAndAuthentication",
                "Generic",
                "0.9.323",
                "HttpStop may add UserName and PasswordSettingId (both or neither; Basic authentication, rules as for an HTTP query), SavePath (another fixed path POSTed first that must answer 2xx, or no stop is asked for) and JsonBody (one flat JSON object of up to 128 printable ASCII characters and 4 members: numbers, true, false or text up to 64). HttpPostSaveExit may then also write the server's output to a file (NativeFileOutput). Measured on Palworld (/v1/api/save, /v1/api/shutdown {\"waittime\":1}, exit 0 in 2.5 s)."),
            new SdkContractFeature(
                "SettingsDocuments.InitialCopyRelativePath",
                "Generic",
                "0.9.323",
                "An Ini document with WriteMode CreateOrPreserveUnknown may name one other .ini file inside the install folder (a plain path, no tokens). A settings file Peldedex creates starts as a copy of it, with the mappings set in place; an existing file never sees it; a missing reference file stops the write. Measured on HumanitZ (REF_GameServerSettings.ini, 173 lines kept)."),
            new SdkContractFeature(
                "SharedFiles.BuiltFromDownload.MultipleServers",
                "Generic",
                "0.9.323",
                "A built server folder may allow more than one server: each server copy has its own download (<install>.serverN.download) and its own built folder, shares nothing with another server, is never offered or shown as sharing, and its removal takes only its own folders."),
            new SdkContractFeature(
                "Process.TcpConsoleStop.LinesAfterPrompt",
                "Generic",
                "0.9.323",
                "TcpConsoleStop.Protocol LinesAfterPrompt: plain lines, but Peldedex first waits up to 5 s for the console's own first output (its prompt), sends nothing if none comes, then sends the password line and commands, and keeps the connection open until the game closes it or 3 s pass. For a console that reads only now and then and drops lines written before it accepted them. Measured on DDNet (Enter password:, one shutdown, 5 of 5 clean stops)."),
            new SdkContractFeature(
                "Probes.Pattern.IpEndPoint",
                "Generic",
                "0.9.323",
                "A text pattern part of Kind IpEndPoint (empty Value) matches one network address and port as .NET writes them (192.0.2.10:51234, or a bracketed IPv6 address such as [::ffff:192.0.2.10]:51234; port 1-65535, no leading zero) and is never captured or published. It must stand between two Literal parts. Measured shape: Vintage Story 1.22.7's '<name> <endpoint> joins.' (from the server program; no client yet)."),
            new SdkContractFeature(
                "Probes.Pattern.Digits",
                "Generic",
                "0.9.322",
                "A text pattern part of Kind Digits (empty Value) matches 1 to 20 ASCII digits in that place and is never captured. It may not stand beside another Digits part or a Capture, so literal text always decides where the digits end. A pattern with Digits may have up to 24 parts (16 otherwise). Measured on Minecraft Bedrock, whose lines start with [YYYY-MM-DD HH:MM:SS:mmm LEVEL] and whose join line ends with the account number (Player connected: <name>, xuid: <digits>)."),
            new SdkContractFeature(
                "Probes.ClearLines",
                "Generic",
                "0.9.274",
                "Optional on the Unreal world-log probe selected by Players.WorldNameProbeId: one to four distinct exact log lines (after the [timestamp][frame] prefix, at most 256 characters, no control characters) that mean no world is loaded now. A matching line clears the world until the probe's pattern names one again. Requires Players.WorldPresentation.EmptyLabel. Measured on Icarus (the lobby's ResetActiveProspect - ProspectID: NULL line)."),
            new SdkContractFeature(
                "Players.WorldPresentation.EmptyLabel",
                "Generic",
                "0.9.274",
                "Optional value (at most 64 characters) shown for a world cleared by Probes.ClearLines, for example Lobby. Requires the world-name probe to declare ClearLines; neither is accepted without the other."),
            new SdkContractFeature(
                "Settings.TrueLabel/FalseLabel",
                "Generic",
                "0.9.280",
                "Optional pair on a Boolean setting: what its true and false values mean (each at most 64 characters, trimmed, different from each other), shown in Desktop, Local Web and the Remote Portal instead of On and Off. Declare both or neither; only on a Boolean. Measured on Icarus (stay-on-loaded-map: Stay on loaded map / Return to lobby)."),
            new SdkContractFeature(
                "Players.WorldNameSettingId",
                "Generic",
                "0.9.280",
                "Optional: the world name is this declared Text setting's saved value instead of a probe's. Never with Players.WorldNameProbeId. A setting that was never saved is unavailable; an empty one shows Players.WorldPresentation.EmptyLabel, which here needs no ClearLines. Measured on WindRose (world-name, kept from the selected WorldDescription.json; EmptyLabel Unnamed world)."),
            new SdkContractFeature(
                "Process.PrimaryLogRewrittenEachRun",
                "Generic",
                "0.9.213",
                "Optional false-omitted Boolean: the game rewrites its primary log, at a fixed name inside the profile's own Data folder (outside saves and settings), from the start of every run. Peldedex archives and clears it before each start, as it does for a log path the launch names, so the current-run reader sees only this run. Not with native or captured output. Measured on Sons Of The Forest (logs/sotf_log.txt with TimestampLogFilenames off)."),
            new SdkContractFeature(
                "Prerequisites.SteamCmdClientLibraries32",
                "Generic",
                "0.9.189",
                "SteamCMD distributions only. PathOrFileName names one .exe in the install folder; no publisher. After every install or update and before every start Peldedex copies its own Runtime/SteamCMD steamclient.dll, tier0_s.dll and vstdlib_s.dll (Valve Authenticode, exact organization) next to that executable through a temporary file and an atomic replace, refusing reparse points; Available only when all three match byte for byte. The depot's bin folder copies are never touched; SteamCMD validate keeps the added files (measured). For old 32-bit Source servers whose bundled copies run LAN-only (measured on Left 4 Dead 2). At most one per package."),
            new SdkContractFeature(
                "Prerequisites.SteamCmdClientLibraries64",
                "Generic",
                "0.9.282",
                "The 64-bit form of SteamCmdClientLibraries32: Peldedex copies its own SteamCMD's Valve-signed steamclient64.dll, tier0_s64.dll and vstdlib_s64.dll next to the declared .exe after every install or update and before every start. At most one Steam client library prerequisite per package. Measured on Soulmask: its server exits at once ('Steam Dedicated Server API failed to initialize') until these are beside its executable."),
            new SdkContractFeature(
                "Process.StripTerminalColorCodes",
                "Generic",
                "0.9.282",
                "Optional false-omitted Boolean: complete ANSI colour sequences (ESC [ digits/semicolons m) are removed from each log line before Peldedex checks and matches it for this package's probes. Any other control character still makes a line unusable. Measured on Necesse, which starts every console line with one and has no switch to turn them off. The log view removes colour codes for every package."),
            new SdkContractFeature(
                "Probes.TcpConsoleQuery",
                "Generic",
                "0.9.301",
                "SourceKind TcpConsoleQuery with MatchKind ConsoleJsonRoster and Result Ready: Peldedex asks the game's own line console on 127.0.0.1 at the probe's declared unconditional port, sending ConsoleQuery.PasswordSettingId's value (a required AsciiToken or CommandLineWord Password setting) as the first line, then ConsoleQuery.Command (one word of ASCII letters, digits or underscores, never an argument), and reads one JSON line. RosterPointer names the player array; a player counts when PresentPointer (optional) is JSON true and is named by the text at NamePointer. Any other reply is unknown, never zero. At most one query per MinimumIntervalSeconds (10-300) per run, in the background; polls reuse the last answer. Only Players.CurrentPlayersProbeId may use it, not readiness. Measured on ASTRONEER (DSListPlayers, /playerInfo, /playerName, /inGame), which writes no log file at all."),
            new SdkContractFeature(
                "Probes.UnrealEventLogPattern",
                "Generic",
                "0.9.304",
                "MatchKind UnrealEventLogPattern on a current-run LogFile probe: Peldedex removes Unreal's anchored [YYYY.MM.DD-HH.MM.SS:mmm][frame] prefix, then matches the rest of the line exactly, like TextPattern. Allowed only for a Players.Provider EventLog epoch (Ready, one literal) and its PlayerJoin and PlayerLeave probes (one capture); a line without the prefix never matches. Measured on Abiotic Factor (CHAT LOG:  <name> has entered/exited the facility., two spaces; chat is one space), whose Steam query stays 0 with players on."),
            new SdkContractFeature(
                "Probes.DatedLogPattern",
                "Generic",
                "0.9.322",
                "Current-run LogFile probe: an anchored 'YYYY-MM-DD HH:MM:SS ' prefix is removed, then the rest matches like TextPattern. Ready, Failure, EventLog join/leave only. Only here a pattern may end with AnyText (empty, after a literal): unread rest of line. Measured on DDNet."),
            new SdkContractFeature(
                "Probes.HttpJsonQuery",
                "Generic",
                "0.9.303",
                "SourceKind HttpJsonQuery with MatchKind ConsoleJsonRoster and Result Ready: Peldedex sends one GET for HttpQuery.Path (1-8 segments of ASCII letters, digits, underscores and hyphens; no host, query or dot segment) to the game's own HTTP API on 127.0.0.1 at the probe's declared unconditional port, with Basic authentication as HttpQuery.UserName and HttpQuery.PasswordSettingId's value (a required Password setting; AsciiToken, CommandLineWord or DisplayText), no proxy, no redirect, a 5 second timeout and a 64 KiB body. A 200 body is read with ConsoleQuery's roster rules; anything else is unknown, never zero. The port may not have a firewall rule. Only Players.CurrentPlayersProbeId may use it, not readiness; a ProbeId stall rule may name it. Measured on Palworld (/v1/api/players as admin, /players, /name)."),
            new SdkContractFeature(
                "Probes.HttpJsonQuery.WithoutPassword",
                "Generic",
                "0.9.304",
                "An HttpQuery may leave out both UserName and PasswordSettingId for an API that has no password; Peldedex then sends no Authorization header. Measure that the API listens on 127.0.0.1 only. Optional false-omitted RosterIsObject: the roster is a JSON object whose member values are the players, keyed by anything (the keys are never read); an array is then not a roster. Measured on VEIN (/status, /onlinePlayers keyed by Steam ID, /name; listener 127.0.0.1 only)."),
            new SdkContractFeature(
                "Probes.HttpJsonQuery.Count",
                "Generic",
                "0.9.323",
                "Optional false-omitted HttpQuery.RosterIsCount: RosterPointer names a whole number 0-255, the player count, and NamePointer and PresentPointer are left out (RosterIsObject stays false). The count is shown and the player list stays unknown, as for Steam A2S INFO. Its port may carry the game's own firewall rules, for a public status page that only counts; Peldedex still asks it on 127.0.0.1. Measured on Space Station 14 (GET /status, /players)."),
            new SdkContractFeature(
                "Process.HttpPostSaveExit",
                "Generic",
                "0.9.304",
                "Generic saving stop for a direct launch with no handoff, capture, native output, console owner, first run or player message. Process.HttpStop declares PortId (one unconditional declared port with no firewall rule), Path (as HttpQuery.Path) and ExitTimeoutSeconds 5..600. Stop sends one POST with no body and no authentication to 127.0.0.1 only, with no proxy, no redirect and a 5 second timeout; a 2xx answer, or a connection the game closes while exiting, counts as asked. It waits for exit, then ends the process tree. It needs no process handle, so an adopted server is asked too. Measured on VEIN (/saveandexit: 204, saved and exited with code 0 in under 3 seconds)."),
            new SdkContractFeature(
                "SaveData.LinkedFolders",
                "Generic",
                "0.9.305",
                "1 to 4 save folders the game keeps at a fixed place in the Windows user's folders (Base LocalAppData, LocalLow, RoamingAppData, Documents or UserProfile; GameRelativePath 2 to 8 plain folder names, letters, digits, space and . _ - ( ) ~, no tokens) kept instead in DataRelativePath, which is under Data/Servers/{profile-id}/ and at or inside a PortableDirectory save root, so backups follow it. Before each start the Service makes the game's folder a directory junction to the Data folder: a real folder already there (a world from before Peldedex) is moved into Data with a copy as it was in Data/Pre-Peldedex saves/<package-id>/ (or only moved there when Data already holds files), which Remove never deletes; a junction to another existing folder, a symbolic link or a file refuses the start. Remove deletes only this server's junction. Needs stopped-server backup and restore and MaximumInstances 1. Measured on Sunkenland (LocalLow/Vector3 Studio/Sunkenland/Worlds/<Name>~<guid>; the world's name and GUID come only from the folder name)."),
            new SdkContractFeature(
                "SaveData.LinkedFolders.NamedFromSetting",
                "Generic",
                "0.9.308",
                "The last folder name of a linked folder's GameRelativePath may hold one {setting:<id>} token (nowhere else, once), naming a required Text setting with CharacterPolicy SingleDirectoryAscii (letters, digits, space, _ and -), no choices and a Literal default; the path with the default must pass the plain-name rule. Each server's link is named with its value; DataRelativePath has no token and never changes. Before each start the Service removes the junctions beside it that point to this server's Data folder under another name (a rename), and Remove deletes them wherever named; real folders and junctions to anywhere else are left alone. Measured on Sunkenland, which shows the name of the world folder it opens (a link named Harbor Test Server~<guid> showed WorldName:Harbor Test Server; the world folder kept its name)."),
            new SdkContractFeature(
                "Distribution.SharedFiles",
                "Generic",
                "0.9.317",
                "Optional null-omitted SharedFiles on a SteamCmd distribution with MaximumInstances above 1: Folders (1 to 32) are folders inside the install directory that a running server only reads; a further server gets a directory junction to the first server's folder instead of a copy. PerServerPaths (0 to 64) are files and folders a running server writes inside the install directory that the package does not otherwise declare (Steam's logs and config beside the executable, a cache file); they are never copied from the first server. Every path is relative to the install directory, 1 to 8 plain names with '/', and none may overlap another or be steamapps. No declared path (executable, save root, settings file, log, captured output, mod path) may be in a shared folder, and no save root or mod path may contain one, so the executable is always the server's own real file. SteamCMD is never run on a sharing server; servers that share are stopped and updated together. Declare it only from the live shared-files receipt: nothing written under a shared folder, and no file written by the first server that the declaration would copy. Measured on Unturned and Palworld (2026-11-24)."),
            new SdkContractFeature(
                "Probes.FailureMessage",
                "Generic",
                "0.9.312",
                "Optional null-omitted FailureMessage on a probe with Result Failure that is listed in Readiness.FailureProbeIds: display text up to 240 characters that the readiness detail shows, in place of the generic failure line, when that probe matches in this run (the first matched failure probe with a message wins). Say what went wrong and what the owner can do. Measured on Unturned, which logs that its Game Server Login Token is invalid and then never loads its level."),
            new SdkContractFeature(
                "SaveData.StarterWorld",
                "Generic",
                "0.9.305",
                "ArchivePath assets/starter-world.zip, a declared package file (application/zip, 1 to 16 plain files, at most 8 MB expanded) placed once through the stopped-server portable import into the package's one portable save root under Data/Servers/{profile-id}/ when it holds no file. Needs SupportsImport, backup and restore. A marker in the server's Data folder, written before the import, means a world that later goes missing refuses the start instead of being replaced. Ship only a fresh world the publisher may ship, and measure that the game loads it. Measured on Sunkenland, whose server cannot make a world (\"Unable to get ApplicationVersion for current world\" with only its settings files)."),
            new SdkContractFeature(
                "Settings.Choices.Text",
                "Generic",
                "0.9.306",
                "Choices on a Text setting (not Password or SingleDirectoryAscii): 2 to 32 exact, distinct Values that each pass the setting's own MaximumLength and CharacterPolicy, Labels as for integer choices (at most 64 characters, distinct), and a Literal default that is one of the Values. Desktop shows a drop-down in Add and on the tile; Local Web and the Remote Portal show the label. Saving or starting with any other value is refused, and a value saved before the choices were added is shown with the reason until one is picked. Measured on Sunkenland (region: us, usw, eu, asia, jp, kr, sa, cn with the manual's names)."),
            new SdkContractFeature(
                "StallRules.ProbeId",
                "Generic",
                "0.9.301",
                "A stall rule that names a TcpConsoleQuery probe instead of a SourceRelativePath and Literal: it counts this run's console queries that got no usable answer while the process ran, after the console first answered. Window, warning, sustain and clear thresholds are as for log stall rules. The alert says the console stopped answering. Measured on ASTRONEER, whose server once froze with its process alive and its console silent."),
            new SdkContractFeature(
                "Process.ConsoleSaveExit",
                "Deferred",
                "0.9.90",
                "Historical fixed TerrariaOfficial1458 console-owner schema vocabulary; deferred owner framework, not the ordinary V2 lifecycle route or permission to launch a helper."),
            new SdkContractFeature(
                "SettingsDocuments.RoleCredentials",
                "Unregistered",
                "0.9.90",
                "Fixed official EnshroudedExistingRoles shape and signing-key boundary; generic document publication is not registered. Prefer separately validated generic JSON ExistingObject where applicable; enum presence is not provider activation."),
            new SdkContractFeature(
                "NamedSaveAndEvidenceProviders",
                "IdentityRestricted",
                null,
                "Non-PortableDirectory save providers, WindRose native identity/session logs, registration watchdog, ValheimActiveSession and CoreKeeperGameInfo are code-owned identity-restricted primitives. Their names are vocabulary, not a supported-game registry or generic format handlers; full codec and Service checks still apply."),
            new SdkContractFeature(
                "Prerequisites.WindowsXnaFramework40X86",
                "IdentityRestricted",
                "0.9.90",
                "Fixed official Terraria HTTPS ZIP declaration and 4.0.30901.0 Refresh token; actual verified key/archive and host managed availability checked by Service. Host112 can install the closed reviewed Microsoft recipe from explicit Add/Install/Start, then repeats detection. The adapter supplies no installer grant or URL; successful detection is not NativeReady or full dependency acceptance."),
            new SdkContractFeature(
                "Prerequisites.AutomaticSupportedLibraries",
                "Generic",
                "0.9.112",
                "Host runtime behavior from112, not new package fields: explicit Add/Install/Start checks and installs missing WindowsVisualCppX64 14.0, identity-restricted WindowsXnaFramework40X86 4.0.30901.0 Refresh, or the reviewed WindowsSystemFile XINPUT1_3.dll/Microsoft selection. Existing codec restrictions remain. Recipes, Microsoft HTTPS origins, Authenticode/signer checks, installer arguments and budgets are host-owned; adapters supply no URL, code, shell, elevation policy or approval answer. Gallery/health inspection stays read-only. Installer completion requires a successful fresh detector check; cancellation/failure leaves the library-name/official-link warning. RootRelativeFile has no automatic recipe; new library kinds need a reviewed Peldedex update."),
            new SdkContractFeature(
                "SatelliteTransferSafety",
                "Deferred",
                null,
                "Historical named safety vocabulary remains identity-restricted; Satellite is parked. This command does not enable transfer, reset, adoption or a control plane."),
        };
        // Six fixed strings that qualify how the rest of the description may be read. They say it
        // is a summary, not a schema. They say the minimum host versions are floors. They say
        // unknown fields or enums must fail closed, and that capability flags are not evidence.
        // The strings refer to the author-lint and describe-contract commands and a documentation
        // path only as text. Nothing here checks that those exist.
        IReadOnlyList<string> notes = new[]
        {
            "This is a vocabulary and selected-bounds summary, not a full JSON Schema. Enum values are not freely combinable; strict codec/compiler cross-field, path, identity and compatibility checks remain authoritative.",
            "Feature MinimumHostVersion values are codec declaration floors unless the feature explicitly describes a newer host runtime behavior. They are not a complete history or a guarantee that every host implements every listed provider. Catalog compatibility and the actual target host must still be checked.",
            "Use author-lint --host-version for the intended host; SDK build version is not a payload retargeting instruction. Unsigned author lint is not signature verification, installed identity, runtime registration or release certification.",
            "Optional omitted/default fields preserve historical canonical signed bytes. Unknown fields/enums and unsupported combinations must fail closed; do not infer runtime authority from this description.",
            "See docs/GAME_ADAPTER_SDK.md for host123 candidate guidance, declaration examples and evidence boundaries. These descriptions do not certify the candidate or its native behavior.",
            "No file, network, process, installer, signing-key or game operation is performed by describe-contract. Native behavior and V01-V22 acceptance require separately attributable evidence; capability flags alone are not evidence.",
        };

        // The four Supports… flags are fixed at false. They are not derived from the feature list,
        // so adding a feature changes none of them. Some arguments are named and are followed by
        // positional ones. C# accepts that only while each named argument sits at its declared
        // parameter position. Reordering the record's parameters would therefore stop this call
        // from compiling, or, where types match, shift the positional values into other
        // parameters. The algorithm string names ECDSA on the P-256 curve with SHA-256, in DER
        // encoding.
        return new SdkContractDescription(
            1,
            2,
            "PeldedexDeclarativeGameAdapter",
            "ECDSA-P256-SHA256-DER",
            SupportsRegistryChanges: false,
            SupportsGameDownloads: false,
            SupportsServiceVerification: false,
            SupportsRuntimeRegistration: false,
            enums,
            fields,
            limits,
            features,
            notes);
    }
}
