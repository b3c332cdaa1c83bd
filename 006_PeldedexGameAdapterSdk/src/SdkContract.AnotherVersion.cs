/*
 * Builds a fixed summary of a package format's vocabulary by combining reflected data with literal
 * values written in the method. Public top-level enum types in the manifest type's namespace whose
 * names start with "GameAdapter" supply the enum member names. Public integral constants whose
 * names start with "Maximum" on the codec type supply numeric limits. Dotted-path limits, feature
 * descriptions and notes are literals in the method, so they do not follow codec changes on their
 * own. Describe puts all five collections and a few format identifiers into one description
 * record, and each call builds everything again with no state shared between calls.
 */
using System.Globalization;
using System.Reflection;
using Peldedex.Core.Packages;

namespace Peldedex.GameAdapterSdk;

/// <summary>
/// Deterministic summary of the Adapter V2 vocabulary exposed by this SDK.
/// </summary>
internal static class SdkContract
{
    /// <summary>
    /// The method takes no input, so for the same loaded assembly every call produces equal
    /// content. The five collection steps do not depend on each other and could be reordered
    /// without changing the result. Assembly.GetTypes can throw ReflectionTypeLoadException when
    /// some type in the assembly fails to load. Nothing here catches that exception, so it reaches
    /// the caller and no partial description is returned.
    /// </summary>
    internal static SdkContractDescription Describe()
    {
        // IsPublic is true only for top-level public types, so public nested enums are skipped. A
        // type whose namespace only starts with the manifest's namespace fails the exact ordinal
        // comparison and is also skipped. Top-level types in one namespace have unique simple
        // names, so ToDictionary cannot meet a duplicate key. Enum.GetNames orders names by their
        // underlying values as unsigned magnitudes, not by declaration order, and lists alias
        // names too. For example, an enum declaring A = 2 then B = 1 yields ["B", "A"]. The
        // ordinal sort runs before insertion, but Dictionary itself does not document its
        // enumeration order.
        Dictionary<string, IReadOnlyList<string>> enums = typeof(GameAdapterPackageV2Manifest).Assembly
            .GetTypes()
            .Where(type => type.IsPublic &&
                type.IsEnum &&
                string.Equals(
                    type.Namespace,
                    typeof(GameAdapterPackageV2Manifest).Namespace,
                    StringComparison.Ordinal) &&
                type.Name.StartsWith("GameAdapter", StringComparison.Ordinal))
            .OrderBy(type => type.Name, StringComparer.Ordinal)
            .ToDictionary(
                type => type.Name,
                type => (IReadOnlyList<string>)Enum.GetNames(type),
                StringComparer.Ordinal);

        // Public | Static without FlattenHierarchy returns only static fields declared on the
        // codec type itself, not those of base types. Field names within one type are unique, so
        // the dictionary cannot get a duplicate key. IsLiteral keeps const fields only, so a
        // static readonly field named Maximum-something is left out. The prefix match is
        // case-sensitive, and constants of other types such as uint or short are also skipped
        // without notice. GetRawConstantValue returns the boxed constant, and Convert.ToInt64
        // widens it; a const int of 512 becomes the long 512. The invariant culture does not
        // change this numeric conversion.
        Dictionary<string, long> bounds = typeof(GameAdapterPackageV2Codec)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(field => field.IsLiteral &&
                field.Name.StartsWith("Maximum", StringComparison.Ordinal) &&
                (field.FieldType == typeof(int) || field.FieldType == typeof(long)))
            .OrderBy(field => field.Name, StringComparer.Ordinal)
            .ToDictionary(
                field => field.Name,
                field => Convert.ToInt64(field.GetRawConstantValue(), CultureInfo.InvariantCulture),
                StringComparer.Ordinal);

        // These limits are not taken from any constant, so if the validation limits change, this
        // table must be changed by hand to match. Keys are dotted paths: a section, then a field,
        // then Minimum or Maximum, or Length for a fixed size. The indexer form of this
        // initializer assigns rather than adds. A repeated key therefore keeps its last value
        // without error, whereas the { key, value } form would throw ArgumentException. The
        // ordinal comparer treats keys that differ only in case as distinct entries.
        IReadOnlyDictionary<string, long> additionalBounds = new Dictionary<string, long>(StringComparer.Ordinal)
        {
            ["Settings.Count.Maximum"] = 32,
            ["Settings.TextOrPassword.MaximumLength.Maximum"] = 512,
            ["Settings.RandomName.Length"] = 12,
            ["Ports.Count.Maximum"] = 16,
            ["Ports.Number.Minimum"] = 1,
            ["Ports.Number.Maximum"] = 65535,
            ["Ports.RequiredSpan.Maximum"] = 32,
            ["Launch.Arguments.Count.Maximum"] = 128,
            ["Process.ManagedExecutableRelativePaths.Count.Maximum"] = 8,
            ["Process.AuxiliaryExecutableRelativePaths.Count.Maximum"] = 8,
            ["Process.StartupTimeoutSeconds.Minimum"] = 1,
            ["Process.StartupTimeoutSeconds.Maximum"] = 600,
            ["Process.LauncherHandoffTimeoutSeconds.Minimum"] = 0,
            ["Process.LauncherHandoffTimeoutSeconds.Maximum"] = 300,
            ["Probes.Count.Maximum"] = 64,
            ["Probes.Pattern.Count.Maximum"] = 16,
            ["SettingsDocuments.Count.Maximum"] = 8,
            ["SettingsDocuments.Mappings.Count.Maximum"] = 32,
            ["SaveData.Roots.Count.Maximum"] = 8,
            ["Firewall.Count.Maximum"] = 16,
            ["Prerequisites.Count.Maximum"] = 8,
            ["Probes.BinaryString.RequiredBytes.Count.Maximum"] = 8,
            ["Probes.BinaryString.MaximumStringOffset.Maximum"] = 4096,
            ["Probes.BinaryString.MaximumUtf8Bytes.Maximum"] = 512,
            ["Probes.BinaryString.MaximumFileBytes.Maximum"] = 67108864,
            ["OutputCapture.MaximumFileBytes.Minimum"] = 65536,
            ["OutputCapture.MaximumFileBytes.Maximum"] = 16777216,
            ["OutputCapture.RetainedFileCount.Minimum"] = 1,
            ["OutputCapture.RetainedFileCount.Maximum"] = 10,
            ["OutputCapture.MaximumLineCharacters.Minimum"] = 256,
            ["OutputCapture.MaximumLineCharacters.Maximum"] = 16384,
            ["OutputCapture.LogFilename.Length.Minimum"] = 5,
            ["OutputCapture.LogFilename.Length.Maximum"] = 64,
            ["NativeFileOutput.RetainedFileCount.Minimum"] = 1,
            ["NativeFileOutput.RetainedFileCount.Maximum"] = 10,
            ["NativeFileOutput.LogFilename.Length.Minimum"] = 5,
            ["NativeFileOutput.LogFilename.Length.Maximum"] = 64,
            ["Presentation.StoreUrl.Length.Maximum"] = 512,
            ["Presentation.StoreUrl.Steam.Length.Maximum"] = 100,
            ["Distribution.HttpsZip.RawFiles.Count.Maximum"] = 8,
            ["Distribution.HttpsZip.TotalDownloadBytes.Maximum"] = 536870912,
            ["ExistingObject.IdentityProperty.Length.Maximum"] = 64,
            ["ExistingObject.IdentityValue.Length.Maximum"] = 128
        };

        // Each entry holds a name, an availability class, a minimum host version and free
        // constraint text. Entries stay in the order written here and are not sorted. The
        // availability classes used are Generic, GenericOptIn, IdentityRestricted, Deferred and
        // Unregistered. They are plain strings rather than enum members, so a misspelled class
        // still compiles. Entries without a version floor pass null as the version. Nothing in
        // this method checks the constraint text against codec behavior, so the text must be kept
        // consistent with the validation rules by hand. New entries use target-typed new(...) with
        // all four values by position.
        IReadOnlyList<SdkContractFeature> features =
        [
            new(
                "Distribution.SteamCmd",
                "Generic",
                "0.9.0",
                "Nonzero app ID; portable Runtime/SteamCMD/steamapps/common install root. Availability, login and installation are not proved by schema acceptance."),
            new(
                "Distribution.HttpsZip",
                "Generic",
                "0.9.77",
                "Not game-ID restricted. Exactly one profile per package; Runtime/Games/{package-id}; ValidateBeforeLaunch=true; SteamAppId=0; exact version/archive SHA-256/length and file mappings. Public canonical DNS HTTPS ZIP URL without credentials/query/fragment/redirects; host must independently reject non-public addresses. Executables require exact mapped .exe entries; no scripts/hooks/prerequisite installers or mutable settings/log/save overlap."),
            new(
                "Distribution.HttpsZip.RawFiles",
                "Generic",
                "0.9.123",
                "Optional null-omitted list of 1..8 pinned opaque objects with Url, DestinationRelativePath, Length and Sha256. Destinations are relative to the same install root; copy intact, never extract the raw object. ZIP and raw downloads share the existing512MiB aggregate bound; whole ZIP expansion including unmapped entries plus raw bytes shares MaximumExpandedBytes<=2GiB; combined final inventory<=256 files. Joint path/case/prefix and forbidden-script rules, public DNS pinning, no redirects, exact length/hash and one owned publication/receipt/recovery transaction apply. Fixed console-owner distributions cannot add attachments. No latest-version discovery, package executable assets, game launch or native certification."),
            new(
                "Launch.ProfileDataWorkingDirectory",
                "Generic",
                "0.9.123",
                "Existing WorkingDirectoryRelativePath may select exactly Data/Servers/{profile-id} or a canonical strict descendant, with no aliases or extra tokens. Executable/process allowlists remain under the signed install root; root-relative arguments retain existing semantics. Only the stopped-start boundary prepares the confined directory before the pure launch plan; no arbitrary root, shell, filesystem relocation, native save-path guarantee or new controller."),
            new(
                "SettingsDocuments.Json/Ini",
                "Generic",
                "0.9.0",
                "Only existing signed mapping vocabulary and approved paths; unknown-field preservation and native-first-run permission are separate constraints. No arbitrary scripts, expressions or package providers."),
            new(
                "SettingsDocuments.FlatKeyValue",
                "Generic",
                "0.9.90",
                "Bounded key/value documents; root-relative and port mapping sources require the same minimum host. Not a general shell or interpolation language."),
            new(
                "Settings.SingleDirectoryAscii",
                "Generic",
                "0.9.90",
                "Required Text, MaximumLength 1..64; literal default or RandomName from host112 with at least12 characters. Conservative ASCII single-leaf policy, not native filesystem confinement or a save-path proof."),
            new(
                "Settings.RandomName",
                "Generic",
                "0.9.112",
                "DefaultKind RandomName on Text only, DefaultValue=null, MaximumLength>=12 and an existing character policy accepting Peldedex 0000. Missing setup values get Peldedex plus a space and four cryptographically random decimal digits (leading zeroes allowed); supplied/stored/imported values are preserved. Not a map/preset selector, native quoting rule, rename operation or uniqueness guarantee."),
            new(
                "Settings.RequiresExplicitAcceptance",
                "Generic",
                "0.9.123",
                "Optional false-omitted Boolean declaration on a required Boolean setting with DefaultKind Literal and DefaultValue false. Setup and authoritative materialization require an explicit true operator value; missing/false values cannot create an accepted profile or launch. Preview defaults remain unchecked data, not profile authority. Native mappings use that validated setting; never silently write consent, infer acceptance from installation, or add an installer/controller. Publisher must supply reviewed agreement wording and official reference."),
            new(
                "SaveData.PortableDirectory",
                "Generic",
                "0.9.69",
                "Enabled operations require one stopped profile Data root, include globs, paired backup/restore and import safety backup/restore. RestoreKind remains subject to codec and provider validation. Bytes/format/native reload still require evidence; this is not settings transfer."),
            new(
                "SaveData.Roots.RequiredFiles",
                "Generic",
                "0.9.108",
                "Optional null-omitted PortableDirectory-only list of 1..16 exact canonical relative file paths and MinimumBytes 0..4GiB. Paths must be selected by existing include/exclude rules, with no aliases, wildcard or file/ancestor collision. Source and archive/staged validation require ordinal path presence and minimum length. This is saved-set membership, not a native format parser or proof that a game saved."),
            new(
                "SaveData.Roots.ImportSubdirectorySettingId",
                "Generic",
                "0.9.120",
                "Optional null-omitted required Text/SingleDirectoryAscii setting, actually bound in signed launch or settings; enabled PortableDirectory import and recursive whole-root selection required. Backups remain whole collections. Raw folder/matching-wrapper ZIP imports replace only the explicitly selected child, preserve other worlds and retain full-root safety backup/journal rollback. Host120 never changes settings or infers a world from server name; only the separate host121 SelectImportedSubdirectory opt-in permits validated atomic imported-folder selection. Flat contents otherwise keep current selection; ambiguous nested/mixed wrappers refuse. Collection exports carry a bounded member-manifest marker. Old119 native backups remain restorable, not automatically importable as raw worlds. No gameplay purchase/join requirement, controller or live-save promise."),
            new(
                "SaveData.Roots.SelectImportedSubdirectory",
                "Generic",
                "0.9.121",
                "Optional false-omitted boolean on an ImportSubdirectorySettingId root. Host121 requires a literal signed folder default; host123 additionally permits the bounded RandomName variant described separately. UI offers only bounded actual immediate directory choices. Edited values must exist, missing configured folders cannot silently create another world, and no first-directory fallback exists. A native source folder or unambiguous single-wrapper ZIP can select its validated folder through the existing stopped file/profile transaction; journaled rollback/recovery restores both or holds on unexpected values. Flat contents keep current selection; a whole collection must contain that explicit current world. No arbitrary paths, renaming, server-label inference or game controller."),
            new(
                "SaveData.Roots.SelectImportedSubdirectory.RandomName",
                "Generic",
                "0.9.123",
                "No new field: allows DefaultKind RandomName on the existing required SingleDirectoryAscii import-selection Text setting, with DefaultValue null and sufficient length. An empty collection permits the shared generated Peldedex #### shape as a creation value; a nonempty collection still requires exact directory membership. Missing-world edits fail closed. Existing imported-folder transaction, safety backup, sibling preservation and selection rollback/recovery remain mandatory; no random existing-world selection, once-only creation receipt or native rename authority."),
            new(
                "Probes.UnrealReadyLogMarker",
                "Generic",
                "0.9.121",
                "LogFile, Result Ready, CurrentRunOnly=true and exactly one nonempty literal pattern part; no captures/player events. Compare the entire body after the anchored Unreal timestamp/frame prefix, using independently verified process-start UTC and bounded safe-line reading. One initial startup truncation/replacement may be rebound before establishing this run's reader epoch; later same-run replacements fail closed. Post-adoption is append-only with no startup-marker replay/reset grant. Existing byte/line/secret bounds remain; INFO response/count, process existence and external reachability are separate evidence. This declaration does not certify native readiness."),
            new(
                "Probes.AmbiguousLinePrefixes",
                "Generic",
                "0.9.111",
                "Optional null-omitted list of 1..8 distinct literal line prefixes, each 1..128 characters, on TextPattern LogFile PlayerJoin/PlayerLeave probes. Matching events on these prefixes are unavailable; EventLog roster/history become unknown, never a guessed zero or fake player. Nonmatching ordinary chat leaves the roster unchanged. Prefix comparison is ordinal and anchored; no regex or executable handler."),
            new(
                "Probes.BinaryString",
                "Generic",
                "0.9.115",
                "Optional null-omitted binary metadata layout on FileSystemPath/BinaryString, WorldName/CaptureText only. Exact required file under a declared profile PortableDirectory save root; not an installation prerequisite. At most8 fixed hexadecimal header constraints, one bounded little-endian Int32 offset pointer (target<=4096), canonical7bit length and strict UTF8 string<=512 bytes/128 display characters, file<=64MiB. Stable double-read/path identity/length/last-write checks; observed mutation, unsupported format or secret-bearing value is unavailable. JSON supplies all format facts, no game-ID branch, executable parser, readiness, save validation or rename authority."),
            new(
                "Probes.GameSpy4",
                "Generic",
                "0.9.123",
                "SourceKind GameSpy4 with MatchKind GameSpy4Responding, Ready or WorldName result, declared unconditional PortId, PortOffset0, CurrentRunOnly=false and no file/pattern/capture fields. Bounded loopback full-status query validates peer/session/challenge and complete count/name framing; ProbeSet may consume the complete roster from Ready. WorldName projects the required native map field through the existing128-character trimmed/NFC/control-free bound and secret filtering; bind Players.WorldNameProbeId to that separate probe. Both variants share one per-port query per pass; WorldName cannot serve as CurrentPlayersProbeId. Partial/invalid/timeouts stay unavailable, never assumed zero or fabricated join/leave events. Local response readiness requires reviewed package evidence and remains distinct from external reachability, gameplay and native acceptance; no RCON, stdin or arbitrary command transport."),
            new(
                "Process.NativeFileOutput",
                "Generic",
                "0.9.110",
                "Optional null-omitted same-user Windows direct-file stdout/stderr launch. Requires KillProcessTree, no launcher handoff or OutputCapture, distinct fixed Data/Servers/{profile-id}/NativeLogs/ ASCII .log files, 1..10 total current/retained files per stream; display/LogFile probes bind to stdout. Windows device basenames refuse. Raw files require sanitized read/archive boundaries; no live byte cap, stdin commands, helper host or game controller. Original file IDs and exact process checks remain mandatory for Service adoption; termination is not a final-save guarantee."),
            new(
                "Process.OutputCapture",
                "Generic",
                "0.9.103",
                "Original direct-launch stdout/stderr only; handoff timeout=0. Input Utf8 or Utf16LittleEndian; persisted sanitized UTF-8. RelativePath equals PrimaryLogRelativePath under Data/Servers/{profile-id}/Logs/<single ASCII .log leaf>. Capture availability does not imply readiness, players or successful save."),
            new(
                "Players.EventLog",
                "Generic",
                "0.9.103",
                "Current-run LogFile/TextPattern Ready epoch plus at least one PlayerJoin and PlayerLeave probe on that exact log; CurrentPlayersProbeId=null. Ambiguous patterns, capture gaps or truncated evidence remain unknown, not zero."),
            new(
                "Presentation.StoreUrl",
                "Generic",
                "0.9.103",
                "Historical host103 form is exactly https://store.steampowered.com/app/<positive canonical UInt32 client ID>/, <=100 characters; no query, fragment or credentials. Do not substitute a dedicated-server distribution ID. The separately described host123 official HTTPS form adds bounded non-Steam links."),
            new(
                "Presentation.StoreUrl.OfficialHttps",
                "Generic",
                "0.9.123",
                "Existing StoreUrl may select a canonical public-DNS HTTPS website URL<=512 characters, standard443, with no credentials/query/fragment/percent escapes/backslashes, IP literals, local/reserved host suffixes or alternate schemes. Steam keeps its exact historical app-ID grammar. Verified publisher review establishes official-site identity; URL parsing is presentation-only and grants no download, execution, game ownership or native acceptance authority."),
            new(
                "SettingsDocuments.Mappings.ExistingObject",
                "Generic",
                "0.9.106",
                "JSON only; Container-relative ArrayPointer, exact literal string identity and one direct existing typed scalar target. No missing document/array/object/property creation, identity writes, aliases or overlapping ordinary mappings; runtime array bound 256. Does not grant permission to edit a native document."),
            new(
                "Readiness.UnconfirmedOnly",
                "GenericOptIn",
                "0.9.106",
                "Ordinary ConsoleOwner=null KillProcessTree/CloseMainWindowThenKill lane; SupportsConnectionTest=false; empty ReadyProbeIds/FailureProbeIds; ReadyProbeMatch=All. This explicitly withholds readiness. Historical fixed console declarations have a separate restricted minimum-host contract."),
            new(
                "Firewall.LiveExternalCheck",
                "GenericOptIn",
                "0.9.106",
                "SupportsExternalAccessTest=true; single inbound endpoint; TcpConnect or SteamA2s only. A2S must bind an exact declared probe PortId/PortOffset. Conditions still apply. No automatic opt-in, new listener, borrowed socket or outside-reachability/readiness guarantee."),
            new(
                "Process.TerrariaStdinSaveExit",
                "IdentityRestricted",
                "0.9.97",
                "Only the fixed official TerrariaOfficial1458 declaration, exact official distribution and code-owned ordinary V2 stdin lifecycle. Not an arbitrary game command channel."),
            new(
                "Process.ConsoleSaveExit",
                "Deferred",
                "0.9.90",
                "Historical fixed TerrariaOfficial1458 console-owner schema vocabulary; deferred owner framework, not the ordinary V2 lifecycle route or permission to launch a helper."),
            new(
                "SettingsDocuments.RoleCredentials",
                "Unregistered",
                "0.9.90",
                "Fixed official EnshroudedExistingRoles shape and signing-key boundary; generic document publication is not registered. Prefer separately validated generic JSON ExistingObject where applicable; enum presence is not provider activation."),
            new(
                "NamedSaveAndEvidenceProviders",
                "IdentityRestricted",
                null,
                "Non-PortableDirectory save providers, WindRose native identity/session logs, registration watchdog, ValheimActiveSession and CoreKeeperGameInfo are code-owned identity-restricted primitives. Their names are vocabulary, not a supported-game registry or generic format handlers; full codec and Service checks still apply."),
            new(
                "Prerequisites.WindowsXnaFramework40X86",
                "IdentityRestricted",
                "0.9.90",
                "Fixed official Terraria HTTPS ZIP declaration and 4.0.30901.0 Refresh token; actual verified key/archive and host managed availability checked by Service. Host112 can install the closed reviewed Microsoft recipe from explicit Add/Install/Start, then repeats detection. The adapter supplies no installer grant or URL; successful detection is not NativeReady or full dependency acceptance."),
            new(
                "Prerequisites.AutomaticSupportedLibraries",
                "Generic",
                "0.9.112",
                "Host runtime behavior from112, not new package fields: explicit Add/Install/Start checks and installs missing WindowsVisualCppX64 14.0, identity-restricted WindowsXnaFramework40X86 4.0.30901.0 Refresh, or the reviewed WindowsSystemFile XINPUT1_3.dll/Microsoft selection. Existing codec restrictions remain. Recipes, Microsoft HTTPS origins, Authenticode/signer checks, installer arguments and budgets are host-owned; adapters supply no URL, code, shell, elevation policy or approval answer. Gallery/health inspection stays read-only. Installer completion requires a successful fresh detector check; cancellation/failure leaves the library-name/official-link warning. RootRelativeFile has no automatic recipe; new library kinds need a reviewed Peldedex update."),
            new(
                "SatelliteTransferSafety",
                "Deferred",
                null,
                "Historical named safety vocabulary remains identity-restricted; Satellite is parked. This command does not enable transfer, reset, adoption or a control plane.")
        ];

        // The notes are fixed caveats that tell a reader how to interpret the other collections.
        // One example is that a feature's minimum host version is a declaration floor rather than
        // a guarantee. They are kept in the order written and are not parsed or enforced by any
        // code here. Editing them changes only the description's text, not any bound, enum list or
        // feature entry.
        IReadOnlyList<string> notes =
        [
            "This is a vocabulary and selected-bounds summary, not a full JSON Schema. Enum values are not freely combinable; strict codec/compiler cross-field, path, identity and compatibility checks remain authoritative.",
            "Feature MinimumHostVersion values are codec declaration floors unless the feature explicitly describes a newer host runtime behavior. They are not a complete history or a guarantee that every host implements every listed provider. Catalog compatibility and the actual target host must still be checked.",
            "Use author-lint --host-version for the intended host; SDK build version is not a payload retargeting instruction. Unsigned author lint is not signature verification, installed identity, runtime registration or release certification.",
            "Optional omitted/default fields preserve historical canonical signed bytes. Unknown fields/enums and unsupported combinations must fail closed; do not infer runtime authority from this description.",
            "See docs/GAME_ADAPTER_SDK.md for host123 candidate guidance, declaration examples and evidence boundaries. These descriptions do not certify the candidate or its native behavior.",
            "No file, network, process, installer, signing-key or game operation is performed by describe-contract. Native behavior and V01-V22 acceptance require separately attributable evidence; capability flags alone are not evidence."
        ];
        // The first four arguments are positional: two integers, a format name, and a signature
        // algorithm identifier naming ECDSA over the P-256 curve with SHA-256 and DER-encoded
        // signatures. Those values bind by parameter order. If two parameters of the same type are
        // ever swapped in the record declaration, the values would move between them without a
        // build error. The four Boolean flags are fixed to false here. The remaining arguments are
        // named, so each collection stays bound to its own parameter even if parameter order
        // changes. A renamed parameter breaks the build rather than misbinding.
        return new SdkContractDescription(
            1,
            2,
            "PeldedexDeclarativeGameAdapter",
            "ECDSA-P256-SHA256-DER",
            DirectLaunchOnly: false,
            NativeFileOutputProcessEnvelopeIncluded: false,
            DistributionArchiveEnvelopeIncluded: false,
            LaunchProfileWorkingDirectoryEnvelopeIncluded: false,
            EnumValues: enums,
            Bounds: bounds,
            AdditionalBounds: additionalBounds,
            Features: features,
            Notes: notes);
    }
}

/// <summary>
/// A positional record, so it has value equality over its four members and init-only properties,
/// which leaves each entry unchanged after construction. MinimumHostVersion is kept as text and is
/// not parsed or compared here. All three leading parameters are strings, and Describe passes them
/// positionally. Reordering these parameters would therefore compile and silently mix names,
/// availability classes and versions.
/// </summary>
internal sealed record SdkContractFeature(
    string Name,
    string Availability,
    string MinimumHostVersion,
    string Constraints);
