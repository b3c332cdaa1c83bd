/*
 * Judges whether a retained game writer is still the live official process. RequireCandidateBound
 * accepts an inventory of 1 to 32 candidates. Classify requires two equal, complete snapshots of
 * one process and a retained image that matches the official executable. It then returns Retired
 * for a process that is not running and DifferentExecutable for another path, and
 * ExactRetainedChild only when pid, start time and session match the retained identity.
 */
namespace Peldedex.Service.ConsoleOwnerGame;

internal static class ConsoleOwnerSuspendedWriterPolicy
{
    internal const int MaximumCandidates = 32;

    internal static void RequireCandidateBound(int count)
    {
        if (count < 1 || count > MaximumCandidates)
        {
            throw new InvalidDataException("Official suspended writer inventory unavailable or oversized.");
        }
    }

    internal static ConsoleOwnerSuspendedWriterObservation Classify(
        Service.Hosting.KernelProcessIdentitySnapshot? first,
        Service.Hosting.KernelProcessIdentitySnapshot? second,
        Service.ConsoleOwner.ConsoleOwnerProcessIdentity retained,
        string officialExecutable)
    {
        Service.ConsoleOwner.ConsoleOwnerJson.Validate(retained);
        // Both snapshots must be present and equal, with a non-zero pid and a positive start time
        // and session. The executable path must be fully qualified. Anything less throws rather
        // than counting as absence.
        if (first is null || second is null || first != second || first.ProcessId == 0
            || first.StartedAtFileTimeUtc <= 0 || first.SessionId <= 0
            || string.IsNullOrEmpty(first.ExecutablePath)
            || !Path.IsPathFullyQualified(first.ExecutablePath)
            || !string.Equals(retained.Image, officialExecutable, StringComparison.OrdinalIgnoreCase))
        {
            // Empty/missing/partial observation is never truthful absence.
            throw new InvalidDataException("Signed writer observation is unavailable or changed.");
        }

        // The snapshot must also pass the same validation as a retained identity, or it throws.
        Service.ConsoleOwner.ConsoleOwnerJson.Validate(new Service.ConsoleOwner.ConsoleOwnerProcessIdentity(
            first.ProcessId, first.StartedAtFileTimeUtc, first.SessionId, first.ExecutablePath));
        // Checked before the executable path, so a stopped process is Retired whatever its image.
        if (!first.IsRunning)
        {
            // A process that is no longer running is not a live writer.
            return ConsoleOwnerSuspendedWriterObservation.Retired;
        }

        if (!string.Equals(first.ExecutablePath, officialExecutable, StringComparison.OrdinalIgnoreCase))
        {
            return ConsoleOwnerSuspendedWriterObservation.DifferentExecutable;
        }

        // The same official executable running under a different pid, start time or session throws
        // rather than being classified.
        if (first.ProcessId != retained.Pid || first.StartedAtFileTimeUtc != retained.StartedAtFileTimeUtc
            || first.SessionId != retained.WindowsSession)
        {
            throw new InvalidDataException("Another signed writer is live or the retained tuple differs.");
        }

        return ConsoleOwnerSuspendedWriterObservation.ExactRetainedChild;
    }
}
