/*
 * Checks two things. Refusal messages built by DemoEditionLimits are recognised as demo refusals
 * whatever their reason or game, while an ordinary error text or null is not. An edition status
 * holds back features only by their exact id.
 */
using Peldedex.Core.Edition;

namespace Peldedex.Tests.Core;

public class DemoEditionLimitsTests
{
    [Fact]
    public void DemoAndNoLicenceRefusalsAreToldApartFromFailures()
    {
        // SecondGameRefusal is tried with a named game and with a null game, and HeldBackRefusal
        // with its default reason and with NoLicence. All four variants must still be recognised,
        // so IsDemoRefusal cannot depend on the game name or the reason.
        Assert.True(DemoEditionLimits.IsDemoRefusal(
            DemoEditionLimits.SecondGameRefusal(PeldedexLimitReason.DemoBuild, "Valheim")));
        Assert.True(DemoEditionLimits.IsDemoRefusal(
            DemoEditionLimits.SecondGameRefusal(PeldedexLimitReason.NoLicence, null)));
        Assert.True(DemoEditionLimits.IsDemoRefusal(DemoEditionLimits.HeldBackRefusal("Discord")));
        Assert.True(DemoEditionLimits.IsDemoRefusal(
            DemoEditionLimits.HeldBackRefusal("Discord", PeldedexLimitReason.NoLicence)));
        Assert.False(DemoEditionLimits.IsDemoRefusal("The server could not be started."));
        Assert.False(DemoEditionLimits.IsDemoRefusal(null));
    }

    [Fact]
    public void ADemoStatusHoldsBackItsFeaturesByExactId()
    {
        var demo = new PeldedexEditionStatus
        {
            Edition = PeldedexEditionKind.Demo,
            HeldBackFeatures = DemoEditionLimits.HeldBackFeatures,
        };

        Assert.True(demo.IsHeld(HeldBackFeatureIds.MoreThanOneGame));
        Assert.True(demo.IsHeld(HeldBackFeatureIds.ServersStayUp));
        // The feature lookup is expected to be case-sensitive, so a differently cased id is not
        // held. The Full status holds nothing at all.
        Assert.False(demo.IsHeld("More-Than-One-Game"));
        Assert.False(PeldedexEditionStatus.Full.IsHeld(HeldBackFeatureIds.MoreThanOneGame));
    }
}
