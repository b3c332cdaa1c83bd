/*
 * Covers two presentation helpers. SavePresentationRules maps a save provider description to a
 * presentation kind, a data label and restore text. DemoEditionPresentation builds the per-server
 * strip for the demo edition from its run timers and recorded time-limit stops at a given moment.
 */
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Desktop;

namespace Peldedex.Tests.Desktop;

public class SaveAndDemoPresentationTests
{
    [Fact]
    public void A_standard_presentation_from_the_signed_plan_provider_reads_as_native_save_data()
    {
        // The signed-plan provider with an atomic directory swap restore is the native case.
        var native = new SaveProviderPresentation(GameAdapterSaveProviderKind.SignedPlanSaveData, false, true,
            RestoreKind: GameAdapterSaveRestoreKind.AtomicDirectorySwap);
        var portable = new SaveProviderPresentation(GameAdapterSaveProviderKind.PortableDirectory, true, false);

        Assert.Equal(SaveProviderPresentationKind.SignedPlanSaveData, SavePresentationRules.ResolvePresentationKind(native));
        Assert.True(SavePresentationRules.UsesGenericPresentation(native));
        // The label is the game display name followed by "save data".
        Assert.Equal("Valheim save data", SavePresentationRules.DataLabel(native, "Valheim"));
        Assert.Equal(ServerInventoryText.RestoreDescriptionNative, SavePresentationRules.RestoreDescription(native));

        Assert.Equal(SaveProviderPresentationKind.StandardWorlds, SavePresentationRules.ResolvePresentationKind(portable));
        Assert.False(SavePresentationRules.UsesGenericPresentation(portable));
        Assert.Equal(ServerInventoryText.RestoreDescriptionGeneric, SavePresentationRules.RestoreDescription(portable));
        // A missing provider falls back to the generic restore text.
        Assert.Equal(ServerInventoryText.RestoreDescriptionGeneric, SavePresentationRules.RestoreDescription(null));
    }

    [Fact]
    public void A_running_demo_timer_shows_the_elapsed_share_and_a_stop_shows_what_was_kept()
    {
        var profile = Guid.NewGuid();
        var now = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        // The timer started 90 minutes before now and ends 30 minutes after it, a 120-minute run.
        var running = new PeldedexEditionStatus
        {
            Edition = PeldedexEditionKind.Demo,
            RunTimers = [new DemoRunTimer(profile, now.AddMinutes(-90), now.AddMinutes(30))],
        };

        var strip = DemoEditionPresentation.ForServer(running, profile, now)!;
        Assert.Equal("saves and stops in 30m", strip.Text);
        Assert.Null(strip.Detail);
        // The elapsed share is 90 / 120 = 0.75. With 30 minutes left, the strip is not yet urgent.
        Assert.Equal(0.75, strip.Progress);
        Assert.False(strip.Urgent);

        // Replaces the running timer with a recorded stop whose flag is true, which the detail
        // reports as a backup kept on this PC.
        var stopped = running with
        {
            RunTimers = [],
            TimeLimitStops = [new DemoTimeLimitStop(profile, "Valheim", now, true, "", 120)],
        };
        strip = DemoEditionPresentation.ForServer(stopped, profile, now)!;
        Assert.Null(strip.Progress);
        Assert.True(strip.Urgent);
        Assert.Contains("backup kept on this PC", strip.Detail);
        // Outside the demo edition no strip is built at all.
        Assert.Null(DemoEditionPresentation.ForServer(stopped with { Edition = PeldedexEditionKind.Full }, profile, now));
    }
}
