using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Core.Licensing;
using Peldedex.Service.Hosting;
using Peldedex.Service.Licensing;
using Peldedex.Stubs.LicenceServer;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// SV23 through the pipe, with the licence server pointed at the refusing stand-in on this machine.
/// A well-formed code needs this PC's installation key (a Windows key store), so activating one
/// is checked by reading and by LicenceActivationTests; here the text that is no code is refused.
/// </summary>
public sealed class EditionJobTests
{
    [Fact]
    public async Task WithoutALicenceTheServiceRunsLimitedAndRefusesTextThatIsNoCode()
    {
        var licenceServer = new RefusingLicenceServerHandler();
        using var service = new ServiceUnderTest(services => services.AddSingleton<ILicenceServer>(provider => new HttpLicenceServer(
            new HttpClient(licenceServer), new Uri("http://127.0.0.1:9/peldedex/licence/v2/"), provider.GetRequiredService<IPeldedexCaRequestSigner>())));

        var status = await service.CallAsync<PeldedexEditionStatus>(PipeOperation.GetEditionStatus);
        Assert.True(status.IsDemo);
        Assert.Equal(PeldedexLimitReason.NoLicence, status.LimitedBecause);
        Assert.Equal((1, 120), (status.MaximumServers!.Value, status.MinutesPerStart!.Value));
        Assert.Equal(PeldedexLicenceState.NotActivated, status.Licence!.State);

        var activation = await service.CallAsync<LicenceActivationResult>(PipeOperation.ActivateLicenceCode, new ActivateLicenceCodePayload("KELD-UUUUU-12345-67890-ABCDE"));

        Assert.False(activation.Accepted);
        Assert.StartsWith("That is not a licence code.", activation.Message);
        Assert.True(activation.Edition.IsDemo);
        Assert.Empty(licenceServer.Requests);
        Assert.False(File.Exists(LicenceFiles.LicencePath(service.Paths)));
    }

    [Fact]
    public async Task OnlyThePersonAtThePcEntersACode()
    {
        using var service = new ServiceUnderTest();

        var refused = await service.SendAsync(PipeOperation.ActivateLicenceCode, new ActivateLicenceCodePayload("x"), PipeClientKind.Unknown);

        Assert.Equal("A licence code can be entered only in Peldedex Desktop and Local Web.", refused.Error!.Message);
    }
}
