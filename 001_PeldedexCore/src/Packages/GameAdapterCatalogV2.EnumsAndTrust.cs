namespace Peldedex.Core.Packages;

/// <summary>
/// SteamCmd is zero, so an unset distribution kind reads as SteamCmd.
/// </summary>
public enum GameAdapterDistributionKind
{
    SteamCmd,
    HttpsZip
}

public enum GameAdapterPrerequisiteKind
{
    RootRelativeFile,
    WindowsSystemFile,
    WindowsVisualCppX64,
    WindowsXnaFramework40X86
}

public enum GameAdapterSaveProviderKind
{
    PortableDirectory,
    CoreKeeperCompressedWorld,
    WindRoseRocksDb,
    ValheimWorldSet,
    IcarusProspects,
    ConanSqliteWorldSet,
    StarRuptureWorldSet
}

public enum GameAdapterSaveRestoreKind
{
    MergeFiles,
    AtomicDirectorySwap
}

public enum GameAdapterSettingsDocumentKind
{
    Json,
    Ini,
    FlatKeyValue,
    RoleCredentials
}

public enum GameAdapterSettingKind
{
    Text,
    Integer,
    Boolean,
    Password
}

public enum GameAdapterValueKind
{
    Literal,
    Setting,
    Port,
    RootRelativePath,
    ProfileId
}

public enum GameAdapterSettingConstraintKind
{
    DistinctFrom,
    NotContainedIn
}

public enum GameAdapterDocumentValueKind
{
    String,
    Integer,
    Boolean
}

public enum GameAdapterDocumentValueSourceKind
{
    Setting,
    Literal,
    SettingIsNonEmpty,
    BooleanSettingChoice,
    RootRelativePath,
    Port
}

public enum GameAdapterNetworkProtocol
{
    Tcp,
    Udp
}

public enum GameAdapterFirewallDirection
{
    /// <summary>
    /// Inbound is the only direction, so no outbound rule can be described.
    /// </summary>
    Inbound
}

public enum GameAdapterFirewallProfile
{
    /// <summary>
    /// Only Domain and Private exist; the Windows Public firewall profile cannot be selected.
    /// </summary>
    Domain,
    Private
}

public enum GameAdapterExternalProbeKind
{
    TcpConnect,
    UdpDatagram,
    SteamA2s
}

public enum GameAdapterProbeSourceKind
{
    LogFile,
    JsonFile,
    IniFile,
    FileSystemPath,
    SteamA2s,
    TextFile,
    GameSpy4
}

public enum GameAdapterProbeValuePredicate
{
    Equals,
    Exists,
    NonEmptyText,
    AsciiToken,
    Hexadecimal32,
    CaptureText,
    CaptureAsciiToken,
    CaptureHexadecimal32
}

public enum GameAdapterOutputEncoding
{
    Utf8,
    Utf16LittleEndian
}

public enum GameAdapterCharacterPolicy
{
    DisplayText,
    AsciiToken,
    SingleDirectoryAscii
}

public enum GameAdapterPatternPartKind
{
    Literal,
    Setting,
    Port,
    Capture,
    Ipv4Address
}

/// <summary>
/// Closed, versioned vocabulary for an inspection contributed by a native
/// Peldedex game adapter. A semantic source selects a catalog-declared parser;
/// it never authorizes an arbitrary executable path or command-line argument.
/// </summary>
public enum GameAdapterProbeMatchKind
{
    TextPattern,
    JsonPointer,
    IniKey,
    PathExists,
    SteamA2sResponding,
    UnrealWorldLogPattern,
    ValheimActiveSession,
    CoreKeeperGameInfo,
    BinaryString,
    SteamA2sInfoResponding,
    UnrealReadyLogMarker,
    GameSpy4Responding
}

public enum GameAdapterProbeResultKind
{
    Ready,
    Failure,
    JoinCode,
    GameId,
    WorldName,
    PlayerJoin,
    PlayerLeave,
    FirstRunComplete,
    RegistrationSuccess,
    RegistrationFailure
}

/// <summary>
/// All needs every ready probe to match, while Any needs just one.
/// </summary>
public enum GameAdapterReadyProbeMatch
{
    All,
    Any
}

public enum GameAdapterFirstRunProviderKind
{
    ProbeSet,
    WindRoseNativeIdentity
}

/// <summary>
/// Selects provider-owned writer rules. Adding a helper family requires a new
/// native provider and catalog schema version, not an inline script.
/// </summary>
public enum GameAdapterRoleCredentialProviderKind
{
    /// <summary>
    /// None is zero, so an unset kind selects no credential provider.
    /// </summary>
    None,
    EnshroudedExistingRoles
}

/// <summary>
/// Selects a shared native-provider family which cannot be inferred safely
/// from a generic adapter display name, save key or install directory.
/// </summary>
public enum GameAdapterSatelliteTransferSafetyProviderKind
{
    /// <summary>
    /// None is zero, so an unset kind selects no transfer-safety provider.
    /// </summary>
    None,
    IcarusLobbyAndSaveSet
}

public enum GameAdapterConnectionIdentifierKind
{
    GameId,
    JoinCode,
    InviteCode
}

/// <summary>
/// Names a closed native output decoder. The catalog selects this allowed
/// value; package or network input never supplies code or command arguments.
/// </summary>
public enum GameAdapterConsoleOwnerProviderKind
{
    /// <summary>
    /// This is the only value and it is zero, so an unset field still selects this decoder.
    /// </summary>
    TerrariaOfficial1458
}

/// <summary>
/// Names a closed player-log state decoder. The catalog chooses a provider,
/// result and write semantics while keeping rollout logic in native code.
/// </summary>
public enum GameAdapterPlayerProviderKind
{
    ProbeSet,
    WindRoseSessionLog,
    /// <summary>
    /// C# permits the trailing comma after EventLog; it adds no member.
    /// </summary>
    EventLog,
}

public enum GameAdapterDefaultValueKind
{
    /// <summary>
    /// Literal is zero, so an unset default kind reads as Literal, not a random value.
    /// </summary>
    Literal,
    RandomPassword,
    RandomName
}

public enum GameAdapterWindowState
{
    Normal,
    Minimized
}

/// <summary>
/// KillProcessTree is zero, so an unset stop kind resolves to KillProcessTree rather than a
/// save-and-exit path.
/// </summary>
public enum GameAdapterStopKind
{
    KillProcessTree,
    CloseMainWindowThenKill,
    ConsoleSaveExit,
    TerrariaStdinSaveExit,
    ValheimBreakSaveExit,
    CoreKeeperCloseSaveExit,
    EnshroudedBreakSaveExit
}

public enum GameAdapterSettingsWriteMode
{
    /// <summary>
    /// CreateOrPreserveUnknown is zero and is the mode an unset field selects.
    /// </summary>
    CreateOrPreserveUnknown,
    NativeFirstRunThenPreserveUnknown,
    ExistingOnly
}

/// <summary>
/// SigningKeyId names the single key this trust checks content and signature against.
/// </summary>
public interface IGameAdapterCatalogV2Trust
{
    string SigningKeyId { get; }
    bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}

/// <summary>
/// The list form adds a Verify overload that names the key, so several keys can be accepted while
/// the single-key members remain.
/// </summary>
public interface IGameAdapterCatalogV2TrustList : IGameAdapterCatalogV2Trust
{
    IReadOnlyList<string> SigningKeyIds { get; }
    bool Verify(string signingKeyId, ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}
