/*
 * Checks stored console-owner game status records against a binding and a live process snapshot,
 * and projects the results into ServerStatus values. Every failed check throws
 * InvalidDataException with the held message. RequireOriginalStop takes a stop reservation from a
 * status, and Remaining later compares it with a re-read status to get the milliseconds left
 * before the deadline. A collector gathers read output up to a fixed cap.
 */
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.ConsoleOwnerGame;

internal static class ConsoleOwnerGameLifecycleProjection
{
    internal const string HeldMessage =
        "Console-owner lifecycle is held. Original ownership and data have been preserved; automatic cleanup or restart is not authorized.";

    /// <summary>
    /// Each check throws the same held exception, so callers cannot tell which field failed. When
    /// original is given, the identity fields must be unchanged, and the revision and owner clock
    /// may only stay equal or grow.
    /// </summary>
    internal static void RequireOwned(
        ConsoleOwnerBinding binding,
        ConsoleOwnerGameStatus? current,
        ConsoleOwnerGameStatus? original)
    {
        if (current is null ||
            current.ProfileId != binding.ProfileId ||
            current.Target is not { } t ||
            t.SessionId != binding.SessionId ||
            t.BindingSha256 != ConsoleOwnerJson.BindingHash(binding) ||
            t.RunId == Guid.Empty ||
            t.PlanId == Guid.Empty ||
            current.Child is null ||
            current.ReceiptRevision < 4 ||
            current.Phase != ConsoleOwnerGamePhase.Running ||
            current.Hold != ConsoleOwnerGameHold.None)
            throw new InvalidDataException(HeldMessage);
        ConsoleOwnerJson.Validate(current.Owner);
        ConsoleOwnerJson.Validate(current.Child.Process);
        ConsoleOwnerJson.Validate(binding);
        // The owner image must be the service executable under this binding's payload directory
        // for its native generation, compared case-insensitively.
        if (current.Owner.WindowsSession != binding.WindowsSession ||
            !string.Equals(current.Owner.Image, Path.Combine(
                binding.Root, "Runtime", "ConsoleOwners", "Payloads", binding.NativeGenerationSha256,
                "Service", "Peldedex.Service.exe"), StringComparison.OrdinalIgnoreCase) ||
            current.OwnerEpoch != ConsoleOwnerJson.OwnerEpoch(binding, current.Owner))
            throw new InvalidDataException(HeldMessage);
        ConsoleOwnerGameResourceContract.Validate(current.Phase, current.Child, current.Stop, current.Resources);
        if (original is not null && (current.Target != original.Target ||
            current.Owner != original.Owner || current.Child != original.Child ||
            current.OwnerEpoch != original.OwnerEpoch || current.ReceiptRevision < original.ReceiptRevision ||
            current.OwnerMilliseconds < original.OwnerMilliseconds))
            throw new InvalidDataException(HeldMessage);
    }

    internal static ConsoleOwnerGameReservation RequireOriginalStop(ConsoleOwnerGameStatus status)
    {
        // The deadline must be exactly admitted plus 60,000 ms, and the overflow guard rejects
        // admitted values where that sum would wrap. The high-water mark must lie in [admitted,
        // deadline), and Exit is present exactly when the stage is ExitedSaveUnverified.
        if (status.Stop is not { } stop || status.Phase != ConsoleOwnerGamePhase.Running ||
            status.Hold != ConsoleOwnerGameHold.None ||
            stop.RequestId == Guid.Empty || stop.OwnerEpoch != status.OwnerEpoch ||
            stop.AdmittedMilliseconds > ulong.MaxValue - 60_000UL ||
            stop.DeadlineMilliseconds != stop.AdmittedMilliseconds + 60_000UL ||
            stop.HighWaterMilliseconds < stop.AdmittedMilliseconds ||
            stop.HighWaterMilliseconds >= stop.DeadlineMilliseconds ||
            status.OwnerMilliseconds < stop.HighWaterMilliseconds ||
            !Enum.IsDefined(stop.Stage) ||
            (stop.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified) != (stop.Exit is not null))
            throw new InvalidDataException(HeldMessage);
        return new(stop.RequestId, stop.OwnerEpoch, stop.AdmittedMilliseconds, stop.DeadlineMilliseconds);
    }

    /// <summary>
    /// The current stop must still match original, and now may not fall behind previous, the owner
    /// time or the high-water mark. Example: deadline 160,000 and now 100,000 return 60,000, while
    /// now at or past the deadline throws.
    /// </summary>
    internal static int Remaining(
        ConsoleOwnerGameReservation original,
        ConsoleOwnerGameStatus current,
        ulong previous,
        ulong now) => RequireOriginalStop(current) != original || now < previous ||
            now < current.OwnerMilliseconds || now < current.Stop!.HighWaterMilliseconds ||
            now >= original.DeadlineMilliseconds
            ? throw new InvalidDataException(HeldMessage) : checked((int)(original.DeadlineMilliseconds - now));

    internal static void RequireLiveChild(
        KernelProcessIdentitySnapshot first,
        KernelProcessIdentitySnapshot second,
        ConsoleOwnerGameStatus current,
        int session)
    {
        var expected = current.Child?.Process ?? throw new InvalidDataException(HeldMessage);
        // The two snapshots must be equal, so a process that changes between reads counts as held.
        if (first != second || !first.IsRunning || first.ProcessId != expected.Pid ||
            first.StartedAtFileTimeUtc != expected.StartedAtFileTimeUtc || first.SessionId != session ||
            first.SessionId != expected.WindowsSession || !string.Equals(
            first.ExecutablePath, expected.Image, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(HeldMessage);
    }

    /// <summary>
    /// The checked narrowing throws OverflowException for a pid above int.MaxValue. FromFileTime
    /// gives local time, which ToUniversalTime converts back to UTC.
    /// </summary>
    internal static ServerStatus Running(ConsoleOwnerBinding binding, ConsoleOwnerGameStatus observed) =>
        new()
        {
            ProfileId = binding.ProfileId,
            State = ServerState.Running,
            DesiredState = DesiredServerState.Running,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            ProcessId = checked((int)observed.Child!.Process.Pid),
            ProcessStartedAtUtc = DateTimeOffset.FromFileTime(
                unchecked((long)observed.Child.Process.StartedAtFileTimeUtc)).ToUniversalTime(),
            ExecutablePath = observed.Child.Process.Image,
            PortableRootPath = binding.Root
        };

    internal static ServerStatus Pending(Guid id, bool stopping, ServerStatus? prior) =>
        (prior ?? ServerStatus.Stopped(id)) with
    {
        State = stopping ? ServerState.Stopping : ServerState.Starting,
        DesiredState = stopping ? DesiredServerState.Stopped : DesiredServerState.Running,
        UpdatedAtUtc = DateTimeOffset.UtcNow,
        LastError = null
    };

    /// <summary>
    /// Reports Failed while the desired state stays Running.
    /// </summary>
    internal static ServerStatus Held(Guid id, ServerStatus? prior) => (prior ?? ServerStatus.Stopped(id)) with
    {
        State = ServerState.Failed,
        DesiredState = DesiredServerState.Running,
        UpdatedAtUtc = DateTimeOffset.UtcNow,
        LastError = HeldMessage
    };
}

internal sealed record ConsoleOwnerGameOutput(
    byte[] Bytes, bool Truncated, int? NativeError);

internal sealed class ConsoleOwnerGameOutputCollector
{
    internal const int MaximumBytes = 262_144;
    /// <summary>
    /// The whole buffer is allocated up front, and _used marks how much of it holds data.
    /// </summary>
    private readonly byte[] _bytes = new byte[MaximumBytes];
    private int _used;
    private bool _truncated;

    internal void Append(ReadOnlySpan<byte> value)
    {
        // Only what fits is copied. For example, 262,000 used plus 1,000 incoming copies 144 bytes
        // and sets truncation.
        var count = Math.Min(value.Length, MaximumBytes - _used);
        value[..count].CopyTo(_bytes.AsSpan(_used)); _used += count;
        if (count != value.Length)
            _truncated = true;
    }

    /// <summary>
    /// ToArray copies the used prefix, so later appends do not change the returned bytes.
    /// </summary>
    internal ConsoleOwnerGameOutput Complete(int? nativeError) => new(
        _bytes.AsSpan(0, _used).ToArray(),
        _truncated,
        nativeError);

    internal ConsoleOwnerGameOutput? ObserveRead(
        bool success, uint count, ReadOnlySpan<byte> buffer, int error)
    {
        // A failed read completes the output, with error 109 recorded as no native error.
        if (!success)
            return Complete(error == 109 ? null : error);
        // A count larger than the buffer completes with error 13 instead of slicing out of range.
        if (count > buffer.Length)
            return Complete(13);
        // Null tells the caller to keep reading.
        Append(buffer[..checked((int)count)]);
        return null;
    }
}
