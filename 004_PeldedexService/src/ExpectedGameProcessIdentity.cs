/*
 * Enumerates outcomes of a running-process lookup and the reasons an identity check fails; None is
 * the zero value, so a default means no failure.
 */
namespace Peldedex.Service;

internal enum RunningGameProcessQueryOutcome
{
    Found,
    NotFound,
    InspectionFailed,
}

internal enum RunningGameProcessIdentityFailure
{
    None,
    StatusProfileMismatch,
    StatusIsNotRunning,
    PersistedIdentityIncomplete,
    UntrustedProfile,
    PersistedExecutableNotAllowed,
    UnsafeExecutablePath,
    ProcessUnavailable,
    ProcessInspectionFailed,
    ProcessIdMismatch,
    ProcessStartTimeMismatch,
    ProcessExecutableMismatch,
}
