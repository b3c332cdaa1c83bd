/*
 * Gates the retirement of an original console owner in two ways: it computes the stop budget left
 * from a checked finalize-stop request and its reservation, and it demands a terminal exit with
 * zero codes.
 */
namespace Peldedex.Service;

internal static class ConsoleOwnerOriginalOwnerRetirementPolicy {
    /// <summary>
    /// Requires a revision 2 FinalizeStop, non-empty ids, matching owner epochs, exact 30000 ms
    /// request and 60000 ms reservation windows, and reservation admit &lt;= previous &lt;= now
    /// &lt; reservation deadline. Example: a reservation admitted at 1000 ends at 61000, so now
    /// 5000 leaves 56000 ms.
    /// </summary>
    internal static TimeSpan Remaining(
        ConsoleOwnerGameRequest? request,
        ulong previous,
        ulong now)
    { if(request is { Operation:ConsoleOwnerGameOperation.FinalizeStop,Revision:2 }and{ Target:{ } t,Reservation:{ } r,OwnerEpoch:var e } &&
        !(t.SessionId==Guid.Empty)&&!(t.RunId==Guid.Empty)&&!(t.PlanId==Guid.Empty)&&ConsoleOwnerJson.Hash(t.BindingSha256)&&
        !(request.RequestId==Guid.Empty)&&ConsoleOwnerJson.Hash(request.Nonce)&&!(r.RequestId==Guid.Empty)&&
        ConsoleOwnerJson.Hash(r.OwnerEpoch)&&!(r.OwnerEpoch!=e)&&request.AdmittedMilliseconds<=unchecked(ulong.MaxValue-30000UL)&&
        request.DeadlineMilliseconds==unchecked(request.AdmittedMilliseconds+30000UL)&&r.AdmittedMilliseconds<=unchecked(ulong.MaxValue-60000UL)&&
        r.DeadlineMilliseconds==unchecked(r.AdmittedMilliseconds+60000UL)&&previous>=r.AdmittedMilliseconds&&now>=previous&&
        now>=request.AdmittedMilliseconds&&now<r.DeadlineMilliseconds)
        return TimeSpan.FromMilliseconds(unchecked(r.DeadlineMilliseconds-now));
    throw new InvalidDataException("Original owner retirement stop budget expired/regressed/changed.");
    }
    /// <summary>
    /// Tuple checks run first, and then both exit codes must be zero, not merely equal.
    /// </summary>
    internal static void RequirePositiveZero(
        KernelProcessExitIdentitySnapshot first,
        KernelProcessExitIdentitySnapshot second,
        ConsoleOwnerProcessIdentity expected,
        uint firstCode,
        uint secondCode)
    { WindowsConsoleOwnerChild.RequireTerminalTuple(first,second,expected); if(firstCode!=0||secondCode!=0)throw new InvalidDataException("Original owner did not positively exit with equal zero codes."); }
}
