/*
 * Enums that describe a game adapter: text rules, client saves, consoles, distribution, probes,
 * firewall, mods, prerequisites, saves and settings documents. Each numbers its members from 0 in
 * declaration order unless a member sets its value. Two members do so, to give a second name to an
 * existing value. Several enums mirror ones declared elsewhere, and a plain cast between them is
 * right only where the member order matches.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Core.Packages;

/// <summary>
/// DisplayText is 0 and so the default policy.
/// </summary>
public enum GameAdapterCharacterPolicy
{
    DisplayText,
    AsciiToken,
    SingleDirectoryAscii,
    CommandLineText,
    SourceConsoleText,

    YamlPlainText,

    CommandLineWord,

    MapList,
}

public enum GameAdapterClientNewWorldNaming
{
    KeepName,
    NextFreeNumber,
}

public enum GameAdapterClientSaveBase
{
    LocalAppData,
    LocalLow,
    RoamingAppData,
    Documents,
    SavedGames,
    UserProfile,
    GameInstall,
    SteamUserdata,
}

public enum GameAdapterClientWorldShape
{
    Folder,
    FileSet,
    SingleFile,
}

public enum GameAdapterConnectionIdentifierKind
{
    GameId,
    JoinCode,
    InviteCode,
    SteamConnectionAddress,
    FriendServerCode,
}

/// <summary>
/// Unsupported is last, at 2, so the default is TerrariaOfficial1458, not Unsupported.
/// </summary>
public enum GameAdapterConsoleOwnerProviderKind
{
    TerrariaOfficial1458,
    PeldedexKit,
    Unsupported,
}

public enum GameAdapterConsoleProtocol
{
    Lines,
    SourceRcon,
    LinesAfterPrompt,
    WebRcon,
}

public enum GameAdapterDefaultValueKind
{
    Literal,
    RandomPassword,
    RandomName,
}

/// <summary>
/// SteamCmd is 0 here but 1 in DistributionProvider, which puts Manual first. So a plain cast maps
/// SteamCmd to Manual and HttpsZip to SteamCmd.
/// </summary>
public enum GameAdapterDistributionKind
{
    SteamCmd,
    HttpsZip,
}

public enum GameAdapterDocumentValueKind
{
    String,
    Integer,
    Boolean,
}

public enum GameAdapterDocumentValueSourceKind
{
    Setting,
    Literal,
    SettingIsNonEmpty,
    BooleanSettingChoice,
    RootRelativePath,
    Port,
    PublicIpv4,
    ModIdList,
}

/// <summary>
/// None is 3, not 0, so the default probe is TcpConnect.
/// </summary>
public enum GameAdapterExternalProbeKind
{
    TcpConnect,
    UdpDatagram,
    SteamA2s,
    None,
    Http,
}

/// <summary>
/// Has one member, Inbound, unlike FirewallDirection, which also has Outbound.
/// </summary>
public enum GameAdapterFirewallDirection
{
    Inbound,
}

/// <summary>
/// Same order as FirewallNetworkProfile, from Domain at 0 to Public at 2, so a cast maps one onto
/// the other.
/// </summary>
public enum GameAdapterFirewallProfile
{
    Domain,
    Private,
    Public,
}

public enum GameAdapterFirstRunProviderKind
{
    ProbeSet,
    WindRoseNativeIdentity,
}

public enum GameAdapterModDeploymentKind
{
    Folder,
    ConanPakList,
    ArkWorkshopFolders,
    ServerDownloadsList,
}

public enum GameAdapterModLoadOrder
{
    None,
    LastWins,
    FirstWins,
}

/// <summary>
/// Unspecified is 0 and so the default.
/// </summary>
public enum GameAdapterModPlayerDownloads
{
    Unspecified,
    ClientPack,
    GameDownloadsOnJoin,
    SubscribeBeforeJoining,
    NotNeeded,
}

/// <summary>
/// Same order as ModSourceKind, from Modrinth at 0 to CurseForge at 2.
/// </summary>
public enum GameAdapterModSourceProviderKind
{
    Modrinth,
    SteamWorkshop,
    CurseForge,
}

/// <summary>
/// Same values as NetworkProtocol: Tcp is 0 and Udp is 1.
/// </summary>
public enum GameAdapterNetworkProtocol
{
    Tcp,
    Udp,
}

public enum GameAdapterOutputEncoding
{
    Utf8,
    Utf16LittleEndian,
    /// <summary>
    /// Second name for value 1. Parsing either name gives that value, but turning it back into text
    /// yields only one of the two names.
    /// </summary>
    Utf16Le = Utf16LittleEndian,
}

public enum GameAdapterPatternPartKind
{
    Literal,
    Setting,
    Port,
    Capture,
    Ipv4Address,
    SettingListItem,
    Digits,
    AnyText,
    IpEndPoint,
}

public enum GameAdapterPlayerProviderKind
{
    ProbeSet,
    WindRoseSessionLog,
    EventLog,
}

public enum GameAdapterPrerequisiteKind
{
    RootRelativeFile,
    WindowsSystemFile,
    WindowsVisualCppX64,
    WindowsXnaFramework40X86,
    SteamCmdClientLibraries32,
    SteamCmdClientLibraries64,
    WindowsVisualCppX86,
    HttpsZip,
    /// <summary>
    /// Second name for value 3, shared with WindowsXnaFramework40X86, so the two names compare
    /// equal.
    /// </summary>
    WindowsRegistrySubkey = WindowsXnaFramework40X86,
}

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
    GameSpy4Responding,
    ConsoleJsonRoster,
    UnrealEventLogPattern,
    SampQueryResponding,
    DatedLogPattern,
    TextPrefix,
}

/// <summary>
/// Ready is 0 and so the default result kind.
/// </summary>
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
    RegistrationFailure,
    Listening,
    CurrentPlayersAndMax,
    PartialExtract,
    RunningAndPartialExtract,
    IdentityAndPartialExtract,
    VersionAndPartialExtract,
    BoundedValueText,
}

public enum GameAdapterProbeSourceKind
{
    LogFile,
    JsonFile,
    IniFile,
    FileSystemPath,
    SteamA2s,
    TextFile,
    GameSpy4,
    TcpConsoleQuery,
    HttpJsonQuery,
    SampQuery,
    TextPrefix,
    PackageRootFile,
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
    CaptureHexadecimal32,
}

/// <summary>
/// All is 0 and so the default.
/// </summary>
public enum GameAdapterReadyProbeMatch
{
    All,
    Any,
}

public enum GameAdapterRoleCredentialProviderKind
{
    None,
    EnshroudedExistingRoles,
}

public enum GameAdapterSatelliteTransferSafetyProviderKind
{
    None,
    IcarusLobbyAndSaveSet,
}

/// <summary>
/// PortableDirectory is 0 and so the default save provider.
/// </summary>
public enum GameAdapterSaveProviderKind
{
    PortableDirectory,
    CoreKeeperCompressedWorld,
    WindRoseRocksDb,
    ValheimWorldSet,
    IcarusProspects,
    ConanSqliteWorldSet,
    StarRuptureWorldSet,
    SignedPlanSaveData,
}

public enum GameAdapterSaveRestoreKind
{
    MergeFiles,
    AtomicDirectorySwap,
}

public enum GameAdapterSettingConstraintKind
{
    DistinctFrom,
    NotContainedIn,
}

public enum GameAdapterSettingKind
{
    Text,
    Integer,
    Boolean,
    Password,
}

public enum GameAdapterSettingsDocumentKind
{
    Json,
    Ini,
    FlatKeyValue,
    RoleCredentials,
    CommandLines,
    SeedFile,
    Xml,
    Yaml,
    BraceBlocks,
    LineList,
}

/// <summary>
/// CreateOrPreserveUnknown is 0 and so the default.
/// </summary>
public enum GameAdapterSettingsWriteMode
{
    CreateOrPreserveUnknown,
    NativeFirstRunThenPreserveUnknown,
    ExistingOnly,
    FixedRegionProjection,
}
