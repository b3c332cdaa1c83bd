/*
 * Tests how the service handles shutdown requests over the pipe. The first test reads the service
 * version and instance id, builds one valid replacement payload, and changes one field at a time
 * to show that each mismatch is refused while the service keeps answering and the host keeps
 * running. The theory sends an accepted update or replacement shutdown and shows that afterwards
 * every call is shut out, a different terminal mode is refused, and the host's stopping token
 * fires.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Peldedex.Core.Ipc;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Shutdown modes beyond ShutdownServiceAndGames (which ServiceStartTests ends a process with):
/// the retired operation, the replacement request's rules, and an accepted terminal shutdown.
/// </summary>
public sealed class ServiceShutdownJobTests
{
    [Fact]
    public async Task TheRetiredOperationAndAReplacementThatIsNotForThisServiceAreRefusedAndTheServiceStaysOpen()
    {
        using var service = new ServiceUnderTest();
        var compatibility = await service.CallAsync<PipeCompatibilityResult>(PipeOperation.GetProtocolCompatibility);
        var version = compatibility.ServiceVersion;
        var root = service.Paths.RootDirectory;
        var otherRoot = Path.Combine(service.Home, "other");
        // Valid here means both versions equal the running one, the requesting root differs from
        // the service root, the contract revision is 55 and the instance id is the live one; each
        // entry in wrong breaks exactly one of these.
        var valid = new ShutdownServiceForReplacementPayload(version, otherRoot, version, root, 55, compatibility.ServiceInstanceId);

        var retired = await service.SendAsync(PipeOperation.ShutdownService);
        // Each with expression changes a single field, so every refusal traces back to one rule;
        // the last two make the service root wrong and make the requester claim the service's own
        // root.
        ShutdownServiceForReplacementPayload[] wrong =
        [
            valid with { RequestingDesktopVersion = "0.0.1" },
            valid with { ExpectedServiceVersion = "0.0.1" },
            valid with { ExpectedServiceContractRevision = 54 },
            valid with { ExpectedServiceInstanceId = Guid.NewGuid() },
            valid with { ExpectedServicePortableRootPath = otherRoot },
            valid with { RequestingPortableRootPath = root },
        ];
        var refusals = new List<PipeResponse>();
        // The refusals go one after another to the same service, which works only because none of
        // them closes admission.
        foreach (var payload in wrong)
        {
            refusals.Add(await service.SendAsync(PipeOperation.ShutdownServiceForReplacement, payload));
        }
        // A call with no payload at all fails as an invalid request, not as access denied.
        var noPayload = await service.SendAsync(PipeOperation.ShutdownServiceForReplacement);

        Assert.Equal(PipeErrorCode.VersionMismatch, retired.Error!.Code);
        Assert.Equal("This newer Peldedex.Service refuses the legacy shutdown operation. Use a matching Peldedex Desktop to close or update Peldedex.",
            retired.Error.Message);
        Assert.All(refusals, refusal =>
        {
            Assert.Equal(PipeErrorCode.AccessDenied, refusal.Error!.Code);
            Assert.EndsWith("Service stayed open.", refusal.Error.Message);
        });
        Assert.Equal(PipeErrorCode.InvalidRequest, noPayload.Error!.Code);
        // A Ping that succeeds after all the refusals, together with the unfired stopping token,
        // shows the service stayed open.
        await service.CallAsync<PingResult>(PipeOperation.Ping);
        Assert.False(service.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
    }

    [Theory]
    [InlineData(PipeOperation.ShutdownServiceForUpdate)]
    [InlineData(PipeOperation.ShutdownServiceForReplacement)]
    public async Task AnAcceptedShutdownClosesAdmissionRefusesAnotherModeAndStopsTheHost(PipeOperation operation)
    {
        using var service = new ServiceUnderTest();
        var compatibility = await service.CallAsync<PipeCompatibilityResult>(PipeOperation.GetProtocolCompatibility);
        var version = compatibility.ServiceVersion;
        var stopping = service.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;

        // The update mode takes no payload; the replacement mode takes the same valid payload as
        // the first test.
        var accepted = operation == PipeOperation.ShutdownServiceForUpdate
            ? await service.SendAsync(operation)
            : await service.SendAsync(operation, new ShutdownServiceForReplacementPayload(
                version, Path.Combine(service.Home, "other"), version, service.Paths.RootDirectory, 55, compatibility.ServiceInstanceId));
        // Any call after acceptance, even Ping, is refused with Conflict.
        var guarded = await service.SendAsync(PipeOperation.Ping);
        var otherMode = await service.SendAsync(PipeOperation.ShutdownServiceAndGames);

        Assert.True(accepted.Success, accepted.Error?.Message);
        Assert.Equal(PipeErrorCode.Conflict, guarded.Error!.Code);
        Assert.Equal(PipeCompatibility.TerminalAdmissionClosedMessage, guarded.Error.Message);
        Assert.Equal("Peldedex.Service already committed to a different terminal operation.", otherMode.Error!.Message);
        // Task.Delay with an infinite timeout ends only when stopping is cancelled; ContinueWith
        // swallows that cancellation, and WaitAsync fails the test if the host has not begun
        // stopping within 10 seconds.
        await Task.Delay(Timeout.Infinite, stopping).ContinueWith(_ => { }).WaitAsync(TimeSpan.FromSeconds(10));
    }
}
