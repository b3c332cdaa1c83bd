/*
 * Checks a console-owner game status against its binding and an earlier snapshot, checks a pending
 * stop reservation and works out how much stop time is left, confirms that a running child process
 * matches its recorded identity, and builds public ServerStatus values. Every failed check throws
 * InvalidDataException carrying HeldMessage, and Held puts that same text in LastError. Callers
 * run RequireOwned first. They then capture the reservation with RequireOriginalStop and pass it
 * to Remaining on each later observation, which fails once the stop record changes.
 */
using System.IO;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

/// <summary>
/// Pure decisions that cannot outlive the service process: ownership, admission, clocks,
/// and public projection. OS objects, process waits, RPC, and I/O remain at the edges.
/// </summary>
internal static class ConsoleOwnerGameLifecycleProjection
{
    internal const string HeldMessage = "Console-owner lifecycle is held. Original ownership and data have been preserved; automatic cleanup or restart is not authorized.";

    /// <summary>
    /// The checks run in three stages: identity, phase and hold fields; then the owner image path
    /// and epoch; then the resource contract and a comparison with the earlier snapshot. A null
    /// original skips only that last comparison.
    /// </summary>
    internal static void RequireOwned(ConsoleOwnerBinding binding,
        ConsoleOwnerGameStatus? current, ConsoleOwnerGameStatus? original)
    {
        if (current is null || current.ProfileId != binding.ProfileId
            || current.Target is not ConsoleOwnerGameTarget target
            || target.SessionId != binding.SessionId
            || target.BindingSha256 != ConsoleOwnerJson.BindingHash(binding)
            || target.RunId == Guid.Empty || target.PlanId == Guid.Empty
            || current.Child is null || current.ReceiptRevision < 4
            || current.Phase != ConsoleOwnerGamePhase.Running || current.Hold != ConsoleOwnerGameHold.None)
        {
            throw new InvalidDataException(HeldMessage);
        }

        // The owner, the child process and the binding are validated before their fields are
        // compared with each other.
        ConsoleOwnerJson.Validate(current.Owner); ConsoleOwnerJson.Validate(current.Child.Process);
        ConsoleOwnerJson.Validate(binding);

        // The owner image must equal
        // Root\Runtime\ConsoleOwners\Payloads\<NativeGenerationSha256>\Service\Peldedex.Service.exe,
        // compared without regard to case.
        if (current.Owner.WindowsSession != binding.WindowsSession
            || !string.Equals(current.Owner.Image,
                Path.Combine(binding.Root, "Runtime", "ConsoleOwners", "Payloads",
                    binding.NativeGenerationSha256, "Service", "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase)
            || current.OwnerEpoch != ConsoleOwnerJson.OwnerEpoch(binding, current.Owner))
        {
            throw new InvalidDataException(HeldMessage);
        }

        ConsoleOwnerGameResourceContract.Validate(current.Phase, current.Child, current.Stop,
            current.Resources);
        // Target, owner, child and epoch must be unchanged. The receipt revision and the owner
        // clock may stay equal or grow, but never fall.
        if (original is not null && (current.Target != original.Target
            || current.Owner != original.Owner || current.Child != original.Child
            || current.OwnerEpoch != original.OwnerEpoch || current.ReceiptRevision < original.ReceiptRevision
            || current.OwnerMilliseconds < original.OwnerMilliseconds))
        {
            throw new InvalidDataException(HeldMessage);
        }
    }

    /// <summary>
    /// The stop window is fixed at 60000 ms. The overflow check comes before the deadline sum so
    /// that the sum cannot wrap. High water must lie in [admitted, deadline), and the status clock
    /// must be at least high water. Exit must be present exactly when the stage is
    /// ExitedSaveUnverified.
    /// </summary>
    internal static ConsoleOwnerGameReservation RequireOriginalStop(ConsoleOwnerGameStatus status)
    {
        var reservation = status.Stop;
        if (reservation is null || status.Phase != ConsoleOwnerGamePhase.Running
            || status.Hold != ConsoleOwnerGameHold.None
            || reservation.RequestId == Guid.Empty || reservation.OwnerEpoch != status.OwnerEpoch
            || reservation.AdmittedMilliseconds > ulong.MaxValue - 60000UL
            || reservation.DeadlineMilliseconds != reservation.AdmittedMilliseconds + 60000UL
            || reservation.HighWaterMilliseconds < reservation.AdmittedMilliseconds
            || reservation.HighWaterMilliseconds >= reservation.DeadlineMilliseconds
            || status.OwnerMilliseconds < reservation.HighWaterMilliseconds
            || !Enum.IsDefined(reservation.Stage)
            || (reservation.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified) == (reservation.Exit is null))
        {
            throw new InvalidDataException(HeldMessage);
        }

        // The returned reservation holds only the id, epoch, admitted time and deadline, so later
        // stage or high-water changes still compare equal.
        return new(reservation.RequestId, reservation.OwnerEpoch,
            reservation.AdmittedMilliseconds, reservation.DeadlineMilliseconds);
    }

    /// <summary>
    /// Returns the positive remaining budget without letting a slow observation consume time
    /// already subtracted by the observation itself. Exact expiry is unauthorized, not zero.
    /// </summary>
    internal static int Remaining(ConsoleOwnerGameReservation original,
        ConsoleOwnerGameStatus current, ulong previous, ulong now)
    {
        // For example, with a deadline of 160000, now = 159000 returns 1000 and now = 160000
        // throws. Now may not precede previous, the owner clock or the high water.
        if (RequireOriginalStop(current) != original || now < previous
            || now < current.OwnerMilliseconds || now < current.Stop!.HighWaterMilliseconds
            || now >= original.DeadlineMilliseconds)
        {
            throw new InvalidDataException(HeldMessage);
        }

        // Now is at least high water, which is at least admitted, and the deadline is admitted +
        // 60000, so the result is at most 60000 and the cast fits.
        return checked((int)(original.DeadlineMilliseconds - now));
    }

    /// <summary>
    /// The two snapshots must be identical, and the process must be running with the recorded pid,
    /// start time, session and image.
    /// </summary>
    internal static void RequireLiveChild(KernelProcessIdentitySnapshot first,
        KernelProcessIdentitySnapshot second, ConsoleOwnerGameStatus current, int session)
    {
        if (current.Child?.Process is not ConsoleOwnerProcessIdentity expected
            || first != second || !first.IsRunning || first.ProcessId != expected.Pid
            || first.StartedAtFileTimeUtc != expected.StartedAtFileTimeUtc
            || first.SessionId != session || first.SessionId != expected.WindowsSession
            || !string.Equals(first.ExecutablePath, expected.Image, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(HeldMessage);
        }
    }

    /// <summary>
    /// The checked cast throws OverflowException for a pid above int.MaxValue.
    /// </summary>
    internal static ServerStatus Running(ConsoleOwnerBinding binding, ConsoleOwnerGameStatus observed) =>
        new()
        {
            ProfileId = binding.ProfileId, State = ServerState.Running,
            DesiredState = DesiredServerState.KeepRunning, UpdatedAtUtc = DateTimeOffset.UtcNow,
            ProcessId = checked((int)observed.Child!.Process.Pid),
            ProcessStartedAtUtc = DateTimeOffset.FromFileTime(observed.Child.Process.StartedAtFileTimeUtc).ToUniversalTime(),
            ExecutablePath = observed.Child.Process.Image, PortableRootPath = binding.Root,
        };

    /// <summary>
    /// Starts from prior, or from Stopped(id) when there is none, and clears any earlier error.
    /// </summary>
    internal static ServerStatus Pending(Guid id, bool stopping, ServerStatus? prior) =>
        (prior ?? ServerStatus.Stopped(id)) with
        {
            State = stopping ? ServerState.Stopping : ServerState.Starting,
            DesiredState = stopping ? DesiredServerState.Stopped : DesiredServerState.KeepRunning,
            UpdatedAtUtc = DateTimeOffset.UtcNow, LastError = null,
        };

    /// <summary>
    /// The state is Failed while the desired state stays KeepRunning.
    /// </summary>
    internal static ServerStatus Held(Guid id, ServerStatus? prior) =>
        (prior ?? ServerStatus.Stopped(id)) with
        {
            State = ServerState.Failed,
            DesiredState = DesiredServerState.KeepRunning,
            UpdatedAtUtc = DateTimeOffset.UtcNow, LastError = HeldMessage,
        };
}
