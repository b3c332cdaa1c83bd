/*
 * Reasons a running game process identity check fails, with None as the zero value. The other
 * values cover status, persisted data, executable path and live process mismatches.
 */
namespace Peldedex.Service.Supervisor;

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
