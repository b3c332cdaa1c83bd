/*
 * Manages a 60-second stop reservation inside a game receipt. Reserve attaches one to a running
 * receipt, Advance moves it forward, and Validate checks a stored reservation's arithmetic and
 * linkage. Each step returns a new receipt through `with`, or null when the request no longer
 * matches. Clock readings that go backward or reach the deadline make the receipt Held instead of
 * advancing it.
 */
namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Times are owner-clock milliseconds, and Exit is present only at the ExitedSaveUnverified stage.
/// </summary>
internal sealed record ConsoleOwnerGameStop(Guid RequestId,string OwnerEpoch,ulong AdmittedMilliseconds,ulong DeadlineMilliseconds,ulong HighWaterMilliseconds,ConsoleOwnerGameStopStage Stage,ConsoleOwnerGameExit? Exit);

internal static class ConsoleOwnerGameStopContract
{
 /// <summary>
 /// The overflow bound keeps Deadline exactly Admitted plus 60000, and HighWater must fall in
 /// [Admitted, Deadline), so admitted 1000 allows high-water 1000 through 60999; a Held receipt may
 /// still carry its reservation.
 /// </summary>
 internal const ulong BudgetMilliseconds=60_000;internal static void Validate(ConsoleOwnerGameReceipt receipt){var s=receipt.Stop;if(s==null)return;if((receipt.Phase is not(ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held))||receipt.Child==null||s.RequestId==Guid.Empty||s.OwnerEpoch!=ConsoleOwner.ConsoleOwnerJson.OwnerEpoch(receipt.Binding,receipt.Owner)||s.AdmittedMilliseconds>ulong.MaxValue-BudgetMilliseconds||s.DeadlineMilliseconds!=s.AdmittedMilliseconds+BudgetMilliseconds||s.HighWaterMilliseconds<s.AdmittedMilliseconds||s.HighWaterMilliseconds>=s.DeadlineMilliseconds||!Enum.IsDefined(s.Stage)||(s.Stage==ConsoleOwnerGameStopStage.ExitedSaveUnverified)!=(s.Exit!=null))throw new InvalidDataException("Game stop reservation is invalid.");var e=s.Exit;if(e!=null&&(e.ExitedAtFileTimeUtc<receipt.Child!.Process.StartedAtFileTimeUtc||e.ExitedAtFileTimeUtc>DateTimeOffset.MaxValue.ToFileTime()))throw new InvalidDataException("Game stop retained exit is invalid.");}
 /// <summary>
 /// Null means nothing was reserved because the receipt is not Running or already has a stop;
 /// otherwise admitted and high-water both start at ownerMilliseconds, so 5000 gives deadline
 /// 65000.
 /// </summary>
 internal static ConsoleOwnerGameReceipt? Reserve(ConsoleOwnerGameReceipt old,Guid requestId,ulong ownerMilliseconds){ConsoleOwnerGameContract.Validate(old);if(requestId==Guid.Empty||ownerMilliseconds>ulong.MaxValue-BudgetMilliseconds)throw new InvalidDataException("Game stop request is invalid.");if(old.Phase!=ConsoleOwnerGamePhase.Running||old.Stop!=null)return null;return old with{Stop=new(requestId,ConsoleOwner.ConsoleOwnerJson.OwnerEpoch(old.Binding,old.Owner),ownerMilliseconds,ownerMilliseconds+BudgetMilliseconds,ownerMilliseconds,ConsoleOwnerGameStopStage.Reserved,null)};}
 /// <summary>
 /// Only the three single-step forward transitions are accepted, and repeats or skips return null;
 /// the clock checks run only after that and keep the old Stop, so with deadline 65000 a reading of
 /// 65000 yields Held with StopDeadlineExceeded.
 /// </summary>
 internal static ConsoleOwnerGameReceipt? Advance(ConsoleOwnerGameReceipt old,Guid requestId,string ownerEpoch,ulong ownerMilliseconds,ConsoleOwnerGameStopStage next,ConsoleOwnerGameExit? exit=null){ConsoleOwnerGameContract.Validate(old);if(!Enum.IsDefined(next))throw new InvalidDataException("Game stop stage is invalid.");if(old.Phase!=ConsoleOwnerGamePhase.Running||old.Stop is not{}s||s.RequestId!=requestId||s.OwnerEpoch!=ownerEpoch)return null;var valid=(s.Stage,next) is(ConsoleOwnerGameStopStage.Reserved,ConsoleOwnerGameStopStage.SaveExitIntent)or(ConsoleOwnerGameStopStage.SaveExitIntent,ConsoleOwnerGameStopStage.Delivered)or(ConsoleOwnerGameStopStage.Delivered,ConsoleOwnerGameStopStage.ExitedSaveUnverified);if(!valid)return null;if(ownerMilliseconds<s.HighWaterMilliseconds)return old with{Phase=ConsoleOwnerGamePhase.Held,Hold=ConsoleOwnerGameHold.StopClockRegressed};if(ownerMilliseconds>=s.DeadlineMilliseconds)return old with{Phase=ConsoleOwnerGamePhase.Held,Hold=ConsoleOwnerGameHold.StopDeadlineExceeded};var r=old with{Stop=s with{Stage=next,HighWaterMilliseconds=ownerMilliseconds,Exit=exit}};ConsoleOwnerGameContract.Validate(r);return r;}}
