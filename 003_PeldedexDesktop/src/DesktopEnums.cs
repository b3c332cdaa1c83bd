/*
 * Declares the internal enums that the desktop app uses to name fixed sets of choices and states.
 * None carries data or behaviour, and each member takes its implicit numeric value in declaration
 * order, starting at zero.
 */
namespace Peldedex.Desktop;

internal enum PeldedexCompanionKind
{
    Service,
    Web,
    Proxy,
}

internal enum LifecycleFirewallDecision
{
    Ready,
    ApplyStoredProfile,
    ConfirmPublicProfile,
    StopForPublicProfile,
}

internal enum NativeExternalPortTestOutcome
{
    InProgress,
    Succeeded,
    Unavailable,
    Failed,
}

internal enum RouterChipLook
{
    Neutral,
    Testing,
    Matched,
    Dimmed,
    AlsoAnswered,
}

internal enum ServerHealthTone
{
    Neutral,
    Good,
    Warning,
    Bad,
    Recovering,
}

internal enum ServerTileActionErrorKind
{
    Lifecycle,
    Settings,
    Other,
}

internal enum ServerTileSortMode
{
    /// <summary>
    /// Manual is the zero member, so an unset sort-mode field reads as Manual.
    /// </summary>
    Manual,
    RunningFirst,
}

internal enum WebRuntimeAvailability
{
    Compatible,
    Missing,
    Unknown,
}

internal enum FirstRunSetupDestination
{
    /// <summary>
    /// None is the zero member, so a default or uninitialized value of this type reads as None.
    /// </summary>
    None,
    GameGallery,
    GameServers,
    ManagedPorts,
    Discord,
    PeldedexUpdate
}

internal enum FeedbackKind
{
    Info,
    Success,
    Warning,
    Error
}
