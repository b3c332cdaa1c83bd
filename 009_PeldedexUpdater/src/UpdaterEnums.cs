/*
 * Small enums for observed companion processes, the kind of block an update met, and the updater's
 * numeric exit codes.
 */
namespace Peldedex.Updater;

internal enum UpdateCompanionObservation
{
    NotRunning,
    NotThisInstallation,
    Companion,
    FirewallHelper,
    Unreadable
}

internal enum UpdateBlockKind
{
    Antivirus,
    InUse
}

internal enum UpdaterExitCode
{
    ApplySucceeded = 0,
    InvalidCommandLine = 21,
    InvalidRequest = 22,
    ApplyFailed = 23,
    PublisherTrustUnavailable = 20
}
