using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Tests.Service;

public sealed class ManagedPortsCoordinatorTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-managed-ports-").FullName;
    private readonly UpnpIgdTests.GatewayStandIn _gateway = new();

    public void Dispose()
    {
        _gateway.Dispose();
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task TheCheckFindsTheGatewayAndReadsItsForwards()
    {
        _gateway.Table.Add(new()
        {
            ["NewRemoteHost"] = "", ["NewExternalPort"] = "2456", ["NewProtocol"] = "UDP",
            ["NewInternalPort"] = "2456", ["NewInternalClient"] = "127.0.0.1", ["NewEnabled"] = "1",
            ["NewPortMappingDescription"] = "*Valheim", ["NewLeaseDuration"] = "0",
        });
        var paths = PeldedexPaths.Discover(_home, _home);
        var configurations = new ManagedPortsConfigurationStore(paths);
        // The router address in the settings names this machine.
        await configurations.SaveAsync(new ManagedPortsConfiguration { Enabled = true, RouterAddress = "127.0.0.1" }, CancellationToken.None);
        var coordinator = new ManagedPortsCoordinator(
            configurations,
            new ManagedPortsSecretStore(paths, new WindowsCurrentUserRemotePortalSecretProtector()),
            new ServerProfileStore(paths),
            client: null!,
            TimeProvider.System,
            routerDrivers: new ManagedPortsRouterDriverRegistry(
                [new UpnpIgdManagedPortsRouterDriver(new UpnpIgdTransport(_gateway.SsdpPort))]));

        var status = await coordinator.GetStatusAsync(force: true);

        Assert.True(status.IsReachable, status.Detail);
        Assert.Equal("upnp-igd", status.RouterIdentity.DriverId);
        Assert.Equal(2456, Assert.Single(status.RouterRows ?? []).Rule.StartPort);
    }
}
