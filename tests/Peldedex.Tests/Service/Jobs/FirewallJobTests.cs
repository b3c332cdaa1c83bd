using Peldedex.Core.Ipc;
using Peldedex.Core.WindowsIntegration;
using Peldedex.Service;
using Peldedex.Service.Hosting;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Windows Firewall, the elevated broker's approval prompt and Task Scheduler are hosts
/// that don't run here: what runs is the admission of the changes and the checks made before
/// the broker would be started.
/// </summary>
public sealed class FirewallJobTests
{
    private const string FirewallChangesDenied =
        "Windows Firewall changes are available only from the verified Peldedex Desktop process in this Windows session.";

    [Fact]
    public async Task OnlyTheDesktopMayChangeTheFirewallAndTheBrokerMustLieInTheRoot()
    {
        using var service = new ServiceUnderTest();
        var server = Guid.NewGuid();

        var apply = await service.SendAsync(PipeOperation.ApplyServerFirewallRules, new ApplyServerFirewallRulesPayload(server, false), PipeClientKind.Web);
        var remove = await service.SendAsync(PipeOperation.RemoveServerFirewallRules, new ServerIdPayload(server), PipeClientKind.Web);
        // The broker is this program started elevated; the test host's program lies outside the home.
        var approval = await service.SendAsync(PipeOperation.RegisterElevationApproval);

        Assert.Equal(PipeErrorCode.AccessDenied, apply.Error?.Code);
        Assert.Equal(FirewallChangesDenied, apply.Error?.Message);
        Assert.Equal(FirewallChangesDenied, remove.Error?.Message);
        Assert.False(approval.Success);
        Assert.Equal("The firewall executable must remain inside the portable Peldedex root.", approval.Error?.Message);
    }

    /// <summary>The `--firewall-broker` shape: the broker is refused without its authorization pipe.</summary>
    [Fact]
    public async Task TheFirewallBrokerIsRefusedWithoutAnAuthorizationPipe()
    {
        var home = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "peldedex-broker-" + Guid.NewGuid().ToString("N")));

        Assert.Equal(Peldedex.Service.Program.CommandLineFailureExitCode, await Peldedex.Service.Program.Main(["--firewall-broker", "--home", home]));
        Assert.Equal("The firewall broker requires a fresh --authorization-pipe.",
            Assert.Throws<ArgumentException>(() => ServiceCommandLine.Parse(["--firewall-broker", "--home", home])).Message);
        Assert.Equal("--authorization-pipe is accepted only with --firewall-broker.",
            Assert.Throws<ArgumentException>(() => ServiceCommandLine.Parse(["--authorization-pipe", ElevationAuthorizationPipe.CreateName(), "--home", home])).Message);
        Assert.StartsWith("The firewall authorization pipe name is invalid.",
            Assert.Throws<ArgumentException>(() => ServiceCommandLine.Parse(["--firewall-broker", "--authorization-pipe", "Peldedex.Broker", "--home", home])).Message);
        Assert.False(Directory.Exists(home));
    }
}
