/*
 * Enums for managed router port rules, host address reservations and router package descriptions.
 * Enums marked with JsonStringEnumConverter go to and from JSON by member name. The rule state and
 * host reservation state enums carry no such attribute, so they stay numeric in System.Text.Json
 * unless serializer options say otherwise.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Written and read by name, so renaming a member breaks JSON that holds the old name, while
/// reordering does not; Unspecified is 0 and so the default.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ManagedPortRuleReason>))]
public enum ManagedPortRuleReason
{
    Unspecified,
    ManagedByPeldedex,
    CoveredByPeldedexRange,
    NoRouterRule,
    RuleDisabled,
    PeldedexRuleOnAnotherHost,
    LegacyRule,
    LegacyRangeCovers,
    DuplicateRules,
    AnotherPeldedexRuleOverlaps,
    ForeignRangeOverlaps,
    NotSeenThroughFreeProtocol,
    NotTestedFromOutside,
    ReachesFromOutside,
    ManagementOff,
    SetUpByHand,
    NotCheckedYet,
    RouterNotChecked,
}

public enum ManagedPortRuleState
{
    Missing,
    Managed,
    ManagedElsewhere,
    LegacyConflict,
    ForeignConflict,
    DuplicateConflict,
}

/// <summary>
/// Unavailable is 0 and so the default; Unknown is the last member, at 9.
/// </summary>
public enum ManagedPortsHostReservationState
{
    Unavailable,
    Unsupported,
    FixedInWindows,
    OtherDhcpServer,
    RouterNotServing,
    NotReserved,
    Reserved,
    ReservedDifferentAddress,
    AddressTaken,
    Unknown,
}

[JsonConverter(typeof(JsonStringEnumConverter<RouterPackageGuidanceKind>))]
public enum RouterPackageGuidanceKind
{
    ProviderApp,
    ModemOnly,
    MakerApp,
}

[JsonConverter(typeof(JsonStringEnumConverter<RouterPackageLevel>))]
public enum RouterPackageLevel
{
    Recorded,
    Emulated,
    Lab,
    Field,
}

[JsonConverter(typeof(JsonStringEnumConverter<RouterPackageRequirementKind>))]
public enum RouterPackageRequirementKind
{
    /// <summary>
    /// Has one member, WanInterfaceList, which is also the default.
    /// </summary>
    WanInterfaceList,
}

[JsonConverter(typeof(JsonStringEnumConverter<RouterPackageReservationNameStyle>))]
public enum RouterPackageReservationNameStyle
{
    Peldedex,
    PeldedexComment,
}

[JsonConverter(typeof(JsonStringEnumConverter<RouterPackageServingRoutine>))]
public enum RouterPackageServingRoutine
{
    OpnSenseDnsmasq,
    OpnSenseKea,
    PfSenseDhcp,
    OpenWrtDhcp,
    VyosDhcp,
    DdwrtDhcp,
}

/// <summary>
/// None is the eighth member, at 7, not 0, so the default value of this type is FormCookie.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RouterPackageSessionKind>))]
public enum RouterPackageSessionKind
{
    FormCookie,

    AuthorizationHeader,

    TpLinkLuciEncrypted,

    AsusNonceLogin,

    HttpDigest,

    DLinkHnapLogin,

    SagemcomXmo,

    None,

    TpLinkClassic,

    JsonBodyKey,

    SophosXmlApi,

    UntangleRpc,

    LuciUbus,

    NethSecurityApi,
}

[JsonConverter(typeof(JsonStringEnumConverter<RouterPackageTableFormat>))]
public enum RouterPackageTableFormat
{
    Delimited,
    JsonArray,
    Xml,
    JsArray,
    HtmlRows,
    JsonMap,
    XmlObjects,
    IndexedForm,
}
