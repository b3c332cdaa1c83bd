/*
 * Exercises the managed ports operations against UpnpIgdTests.GatewayStandIn, whose port mapping
 * table and search port feed an UpnpIgdTransport registered in place of the service's own. Saving
 * a configuration whose router address is the loopback host makes the service find the gateway,
 * identify it as the upnp-igd driver and read its forward rows. Each test instance owns one
 * gateway: the field creates it and Dispose releases it, since xUnit makes a new instance for
 * every test. Other tests add a delivered router package list and check which ids and client kinds
 * are refused.
 */
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service;
using Peldedex.Service.Hosting;
using Peldedex.Service.ManagedPorts;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>The home router is a UPnP gateway stand-in on 127.0.0.1, reached through the transport's search port.</summary>
public sealed class ManagedPortsJobTests : IDisposable
{
    private readonly UpnpIgdTests.GatewayStandIn _gateway = new();

    public void Dispose() => _gateway.Dispose();

    [Fact]
    public async Task SavingTheRouterAddressIdentifiesTheGatewayAndReadsItsForwards()
    {
        // The row is added before the service exists, so the first read after saving already finds
        // one forward on port 27015.
        _gateway.Table.Add(new()
        {
            ["NewRemoteHost"] = "", ["NewExternalPort"] = "27015", ["NewProtocol"] = "UDP",
            ["NewInternalPort"] = "27015", ["NewInternalClient"] = "127.0.0.1", ["NewEnabled"] = "1",
            ["NewPortMappingDescription"] = "Game", ["NewLeaseDuration"] = "0",
        });
        // Registering the transport in the configure callback points router discovery at the
        // gateway's own search port.
        using var service = new ServiceUnderTest(services =>
            services.AddSingleton<IUpnpIgdTransport>(new UpnpIgdTransport(_gateway.SsdpPort)));

        // The router address in the settings names this machine.
        var saved = await service.CallAsync<ManagedPortsStatus>(PipeOperation.SaveManagedPortsConfiguration,
            new SaveManagedPortsConfigurationPayload(new ManagedPortsSavePayload(new ManagedPortsConfiguration { Enabled = true, RouterAddress = "127.0.0.1" })));
        var status = await service.CallAsync<ManagedPortsStatus>(PipeOperation.GetManagedPortsStatus, client: PipeClientKind.Web);

        // saved.Detail is the text xUnit prints if the router was not reached.
        Assert.True(saved.IsReachable, saved.Detail);
        Assert.Equal("upnp-igd", saved.RouterIdentity.DriverId);
        // Assert.Single checks there is exactly one row and returns it; the ?? [] turns a null
        // list into an empty one, so a missing list fails as a count mismatch, not as a null
        // reference.
        Assert.Equal(27015, Assert.Single(saved.RouterRows ?? []).Rule.StartPort);
        // The status read as the web client returns the stored address and the identity found when
        // the configuration was saved.
        Assert.Equal("127.0.0.1", status.Configuration.RouterAddress);
        Assert.Equal("upnp-igd", status.RouterIdentity.DriverId);
    }

    /// <summary>A delivered package listing checked only against reference answers is one the owner may try; any other id is refused.</summary>
    [Fact]
    public async Task AnUntestedDeliveredRouterPackageMayBeTried()
    {
        // The listing's level is Recorded, with one evidence entry at the same level; this is the
        // kind of package that the allow operation accepts by its id.
        var listing = new RouterPackageListing
        {
            PackageId = "test-router", Family = "test-router", Revision = 1, PublishedAtUtc = DateTimeOffset.UnixEpoch,
            MinimumPeldedexVersion = "0.0.1", DisplayName = "Test Router", ShortName = "Test Router", Level = RouterPackageLevel.Recorded,
            Evidence = [new("TR-1", "1.0", RouterPackageLevel.Recorded, new DateOnly(2026, 1, 1), "reference answers")],
            SessionKind = RouterPackageSessionKind.FormCookie,
            Detect = new() { Request = new() { Method = "GET", Path = "/" }, AllMarkers = ["Test Router"] },
            Sha256 = new string('a', 64), Length = 100,
        };
        // The provider below returns this one object for every load, so the service sees exactly
        // one delivered package, test-router.
        var delivered = new VerifiedRouterPackagesV1 { Document = new() { CatalogUnsignedEnvelopeSha256 = new string('b', 64), Packages = [listing] }, SigningKeyId = "test" };
        using var service = new ServiceUnderTest(services =>
        {
            services.AddSingleton<IUpnpIgdTransport>(new UpnpIgdTransport(_gateway.SsdpPort));
            // The delegate ignores its argument and always hands back the same delivered list.
            services.AddSingleton(new RouterPackageProvider(_ => Task.FromResult<VerifiedRouterPackagesV1?>(delivered), new Version(1, 0, 0)));
        });
        // The configuration is saved before the allow call, so the status that comes back carries
        // a stored configuration for AllowedUntestedRouterPackageId to land in.
        await service.CallAsync<ManagedPortsStatus>(PipeOperation.SaveManagedPortsConfiguration,
            new SaveManagedPortsConfigurationPayload(new ManagedPortsSavePayload(new ManagedPortsConfiguration { Enabled = true, RouterAddress = "127.0.0.1" })));

        var allowed = await service.CallAsync<ManagedPortsStatus>(PipeOperation.AllowUntestedManagedPortsRouterPackage, new AllowUntestedManagedPortsRouterPackagePayload("test-router"));
        // upnp-igd names a driver, not a delivered listing, so it is refused with a message
        // instead of being allowed.
        var refused = await service.SendAsync(PipeOperation.AllowUntestedManagedPortsRouterPackage, new AllowUntestedManagedPortsRouterPackagePayload("upnp-igd"));

        Assert.Equal("test-router", allowed.Configuration.AllowedUntestedRouterPackageId);
        Assert.Equal("That router package is not one Peldedex offers to try.", refused.Error?.Message);
    }

    /// <summary>Reserving this PC's address on the router is the Desktop's alone.</summary>
    [Fact]
    public async Task TheWebIsRefusedTheHostReservation()
    {
        using var service = new ServiceUnderTest(services =>
            services.AddSingleton<IUpnpIgdTransport>(new UpnpIgdTransport(_gateway.SsdpPort)));

        // The payload is an empty object; the refusal depends only on the client kind.
        var refused = await service.SendAsync(PipeOperation.ReserveManagedPortsHostAddress, new { }, PipeClientKind.Web);

        Assert.Equal(PipeErrorCode.AccessDenied, refused.Error?.Code);
        Assert.Equal("Changing this PC's router reservation is available only from verified Peldedex Desktop.", refused.Error?.Message);
    }
}
