/*
 * Checks the stop path of a console owner's game receipt. A receipt in the Running phase is
 * reserved for a stop, then moves through SaveExitIntent, Delivered and ExitedSaveUnverified, and
 * then through resource Prepare and Complete. Each step carries the same request id and owner
 * epoch, and the millisecond clock rises at every step. A second reservation then advances with a
 * clock earlier than its own to show what happens when time runs backward.
 */
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.ConsoleOwnerGame;

namespace Peldedex.Tests.Service.ConsoleOwner;

public sealed class ConsoleOwnerGameStopTests
{
    private static readonly string Root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "peldedex-stop"));
    private static readonly string Hash = new('a', 64);

    /// <summary>
    /// Builds a Running receipt with a live child process and no hold. All of its paths sit under
    /// Root, and the hash fields are filled with the same repeated-character string.
    /// </summary>
    private static ConsoleOwnerGameReceipt Running()
    {
        var binding = new ConsoleOwnerBinding(Root, Guid.NewGuid(), Guid.NewGuid(), 1, "terraria", "publisher", "1.0.0", 1,
            Hash, Hash, Hash, Hash, Hash, "S-1-5-21", 1);
        var owner = new ConsoleOwnerProcessIdentity(100, 133_000_000_000_000_000, 1,
            Path.Combine(Root, "Runtime", "ConsoleOwners", "Payloads", Hash, "Service", "Peldedex.Service.exe"));
        var child = new ConsoleOwnerGameChild(new(200, 133_000_000_000_000_000, 1, Path.Combine(Root, "Game", "TerrariaServer.exe")),
            7, new ConsoleOwnerGameFileIdentity(1, new string('b', 32), 10, Hash));
        return new(2, 1, binding, owner, Guid.NewGuid(), Guid.NewGuid(), ConsoleOwnerGamePhase.Running, child,
            ConsoleOwnerGameHold.None, new string('p', 32), new string('k', 32), Hash);
    }

    [Fact]
    public void A_stop_reserved_on_a_running_game_advances_to_exit_and_retires_its_resources()
    {
        Guid request = Guid.NewGuid(), ticket = Guid.NewGuid();
        var running = Running();
        var receipt = ConsoleOwnerGameStopContract.Reserve(running, request, 1_000)!;
        ConsoleOwnerGameContract.Validate(receipt);
        // The epoch recorded by the reservation must be passed to every later stop and resource
        // step.
        var epoch = receipt.Stop!.OwnerEpoch;
        receipt = ConsoleOwnerGameStopContract.Advance(receipt, request, epoch, 2_000, ConsoleOwnerGameStopStage.SaveExitIntent)!;
        receipt = ConsoleOwnerGameStopContract.Advance(receipt, request, epoch, 3_000, ConsoleOwnerGameStopStage.Delivered)!;
        receipt = ConsoleOwnerGameStopContract.Advance(receipt, request, epoch, 4_000, ConsoleOwnerGameStopStage.ExitedSaveUnverified,
            new ConsoleOwnerGameExit(0, 133_000_000_100_000_000))!;
        receipt = ConsoleOwnerGameResourceContract.Prepare(receipt, request, epoch, ticket, 5_000)!;
        receipt = ConsoleOwnerGameResourceContract.Complete(receipt, request, epoch, ticket, 6_000)!;

        // The retirement time is the clock given to Complete, which is 6_000.
        Assert.Equal(6_000UL, receipt.Resources!.RetiredAtMilliseconds);
        // The reservation is made at 1_000 and then advanced at 500. The receipt still passes
        // Validate but is put on the StopClockRegressed hold, so a backward clock produces a held
        // receipt instead of an exception or null.
        var held = ConsoleOwnerGameStopContract.Advance(ConsoleOwnerGameStopContract.Reserve(running, request, 1_000)!,
            request, epoch, 500, ConsoleOwnerGameStopStage.SaveExitIntent)!;
        ConsoleOwnerGameContract.Validate(held);
        Assert.Equal(ConsoleOwnerGameHold.StopClockRegressed, held.Hold);
    }
}
