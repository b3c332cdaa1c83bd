/*
 * Checks a FinalizeStop request for retiring the old owner, returns how much of its stop budget is
 * left, and then confirms the old owner exited with zero codes. Remaining checks the request's
 * 30000 ms window and the reservation's 60000 ms window, and requires previous and now to move
 * forward. It measures what is left against the reservation deadline.
 */
using Peldedex.Service.ConsoleOwner;
using System.IO;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>Live-request caps for graceful retirement of the one old owner.</summary>
internal static class ConsoleOwnerOriginalOwnerRetirementPolicy
{
  /// <summary>Returns the remaining FinalizeStop grace budget in the fixed order.</summary>
  internal static TimeSpan Remaining(
    ConsoleOwnerGameRequest request,
    ulong previous,
    ulong now)
  {
    // The overflow guards come before each deadline equality so that adding 30000 or 60000 cannot
    // wrap. Any failed check throws, including now reaching the reservation deadline.
    if (request is null ||
      request.Operation != ConsoleOwnerGameOperation.FinalizeStop ||
      request.Revision != 2 ||
      request.Target is not { } target ||
      target.SessionId == Guid.Empty || target.RunId == Guid.Empty ||
      target.PlanId == Guid.Empty ||
      !ConsoleOwnerJson.Hash(target.BindingSha256) ||
      request.RequestId == Guid.Empty ||
      !ConsoleOwnerJson.Hash(request.Nonce) ||
      request.Reservation is not { } reservation ||
      reservation.RequestId == Guid.Empty ||
      !ConsoleOwnerJson.Hash(reservation.OwnerEpoch) ||
      reservation.OwnerEpoch != request.OwnerEpoch ||
      request.AdmittedMilliseconds >
        ulong.MaxValue - 30000UL ||
      request.DeadlineMilliseconds !=
        request.AdmittedMilliseconds + 30000UL ||
      reservation.AdmittedMilliseconds >
        ulong.MaxValue - 60000UL ||
      reservation.DeadlineMilliseconds !=
        reservation.AdmittedMilliseconds + 60000UL ||
      previous < reservation.AdmittedMilliseconds ||
      now < previous || now < request.AdmittedMilliseconds ||
      now >= reservation.DeadlineMilliseconds)
      throw new InvalidDataException(
        "Original owner retirement stop budget expired/regressed/changed.");
    // Example: reservation admitted 1000 and deadline 61000, with now 5000, gives 56000 ms. The
    // earlier check keeps now below the deadline, so the result is always positive.
    return TimeSpan.FromMilliseconds(
      reservation.DeadlineMilliseconds - now);
  }

  /// <summary>Requires equal-pipe positive zero with unchanged child identity.</summary>
  internal static void RequirePositiveZero(
    KernelProcessExitIdentitySnapshot first,
    KernelProcessExitIdentitySnapshot second,
    ConsoleOwnerProcessIdentity expected,
    uint firstCode,
    uint secondCode)
  {
    // The identity check runs first, so a changed child identity throws before the exit codes are
    // looked at.
    WindowsConsoleOwnerChild.RequireTerminalTuple(first, second, expected);
    if (firstCode != 0 || secondCode != 0)
      throw new InvalidDataException(
        "Original owner did not positively exit with equal zero codes.");
  }
}
