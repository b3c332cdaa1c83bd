namespace Peldedex.Desktop;

internal enum DsmDialogChoice
{
    /// <summary>
    /// Cancel is the zero value, so a default or never-set choice reads as Cancel.
    /// </summary>
    Cancel,
    Primary,
    Secondary,
}

internal enum DsmDialogKind
{
    Info,
    Warning,
    Danger,
}

internal enum FirstRunSetupDestination
{
    /// <summary>
    /// None is the zero value, so a default destination means no destination was picked.
    /// </summary>
    None,
    GameGallery,
    GameServers,
    ManagedPorts,
    Discord,
}

internal enum GamePackageSizeSource
{
    /// <summary>
    /// Unavailable is the zero value, so a default size source means no size is known.
    /// </summary>
    Unavailable,
    ReviewedMinimum,
    SteamAppManifest,
    InstalledDirectory,
}

internal enum PeldedexCompanionKind
{
    Service,
    Web,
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
    Manual,
    RunningFirst,
}

internal enum WebRuntimeAvailability
{
    Available,
    Missing,
    Unknown,
}
