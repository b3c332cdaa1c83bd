/*
 * Dispatches hand-built requests straight into a NamedPipeService, without a real pipe connection,
 * to check the refusals the operation table imposes. The service is wired to a handler context
 * with no backing services, so an admitted handler that needs one reports it as unavailable.
 * Requests either go direct or are wrapped in ExecuteCompatible by the Compatible helper. That
 * helper stamps the running service's version and this test's home as the client's root.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Service.Control;
using Peldedex.Service.Hosting;
using Peldedex.Service.Pipe;

namespace Peldedex.Tests.Service.Pipe;

/// <summary>
/// The dispatcher's rules from <see cref="PipeOperationTable"/>: allow-lists, the session an
/// operation must come in, the shutdown guard and unknown operations. No handler behind a refusal runs.
/// </summary>
public sealed class PipeDispatcherTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-dispatcher-").FullName;
    /// <summary>
    /// The same admission gate is given to the service and its handlers and is kept here, so a test
    /// can close it and watch dispatch refuse guarded work.
    /// </summary>
    private readonly CompatibleOperationAdmissionGate _admission = new();
    private readonly NamedPipeService _service;

    public PipeDispatcherTests()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var context = new PipeHandlerContext(paths, null, null, null, null, null, null, null, null, null, null, null, null, null,
            NullLogger<NamedPipeService>.Instance);
        // The handler factory receives the service under construction and hands its
        // ExecuteCompatibleAsync to ServicePipeHandlers, along with the shared gate and a new
        // Guid.
        _service = new NamedPipeService(paths, new PipeClientProcessIdentityReader(paths), _admission,
            service => new PipeHandlerSet(context, new ServicePipeHandlers(context, _admission, Guid.NewGuid(), service.ExecuteCompatibleAsync)),
            NullLogger<NamedPipeService>.Instance);
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task ADesktopOnlyOperationRefusesOtherClientsWithItsReasonAndAdmitsTheDesktop()
    {
        var payload = new DuplicateGameServerPayload(Guid.NewGuid(), "Copy");

        var web = await Compatible(PipeOperation.DuplicateGameServer, PipeClientKind.Web, payload);
        var desktop = await Compatible(PipeOperation.DuplicateGameServer, PipeClientKind.Desktop, payload);

        Assert.Equal(PipeErrorCode.AccessDenied, web.Error!.Code);
        Assert.Equal("Duplicating a server is available only in verified Peldedex Desktop on this PC.", web.Error.Message);
        // Admitted: its handler ran and found no duplication in this bare Service.
        Assert.Equal("Duplicating a server is unavailable in this Service.", desktop.Error!.Message);
    }

    [Fact]
    public async Task AnOperationComesOnlyInItsSession()
    {
        // ListServers sent unwrapped and the replacement shutdown sent wrapped both give
        // InvalidRequest, so each belongs to the other session. Ping is accepted either way, even
        // from an Unknown client.
        var direct = await _service.DispatchAsync(Call(PipeRequest.Create(PipeOperation.ListServers), PipeClientKind.Desktop));
        var wrapped = await Compatible(PipeOperation.ShutdownServiceForReplacement, PipeClientKind.Desktop,
            new ShutdownServiceForReplacementPayload("1.0.0", _home, "1.0.0", _home, 55, Guid.NewGuid()));
        var pingDirect = await _service.DispatchAsync(Call(PipeRequest.Create(PipeOperation.Ping), PipeClientKind.Unknown));
        var pingWrapped = await Compatible<object>(PipeOperation.Ping, PipeClientKind.Unknown, null);

        Assert.Equal(PipeErrorCode.InvalidRequest, direct.Error!.Code);
        Assert.Equal(PipeErrorCode.InvalidRequest, wrapped.Error!.Code);
        Assert.True(pingDirect.Success);
        Assert.True(pingWrapped.Success);
    }

    [Fact]
    public async Task OnceATerminalShutdownBeginsAGuardedOperationIsRefused()
    {
        // Closing and draining the gate is terminal for this service. Afterwards even a wrapped
        // Ping, which otherwise succeeds, is refused with Conflict.
        await _admission.CloseAndDrainAsync();

        var response = await Compatible<object>(PipeOperation.Ping, PipeClientKind.Desktop, null);

        Assert.Equal(PipeErrorCode.Conflict, response.Error!.Code);
        Assert.Equal(PipeCompatibility.TerminalAdmissionClosedMessage, response.Error.Message);
    }

    [Fact]
    public async Task AnOperationTheServiceDoesNotServeIsNamedUnknown()
    {
        // An operation value with no entry in the table gives UnknownOperation both direct and
        // wrapped, so the wrapper reports the same code as a direct call.
        var direct = await _service.DispatchAsync(Call(PipeRequest.Create((PipeOperation)67), PipeClientKind.Desktop));
        var wrapped = await Compatible<object>((PipeOperation)67, PipeClientKind.Desktop, null);

        Assert.Equal(PipeErrorCode.UnknownOperation, direct.Error!.Code);
        Assert.Equal(PipeErrorCode.UnknownOperation, wrapped.Error!.Code);
    }

    [Fact]
    public async Task AClientOfAnotherVersionOrRootIsRefusedAsIncompatible()
    {
        // The version 0.0.1 differs from the running service's version, which is what makes the
        // service answer IncompatibleClient.
        var request = PipeRequest.Create(PipeOperation.ExecuteCompatible,
            new ExecuteCompatiblePayload("0.0.1", 55, _home, PipeOperation.ListServers));

        var response = await _service.DispatchAsync(Call(request, PipeClientKind.Desktop));

        Assert.Equal(PipeErrorCode.IncompatibleClient, response.Error!.Code);
    }

    private Task<PipeResponse> Compatible<T>(PipeOperation operation, PipeClientKind client, T payload)
    {
        // The inner request is built only to obtain its serialized payload; with a null payload it
        // carries none, which is how Ping is sent.
        var inner = payload is null ? PipeRequest.Create(operation) : PipeRequest.Create(operation, payload);
        var request = PipeRequest.Create(PipeOperation.ExecuteCompatible, new ExecuteCompatiblePayload(
            PipeHandlerContext.GetServiceVersion(), 55, _home, operation, inner.Payload));
        return _service.DispatchAsync(Call(request, client));
    }

    /// <summary>
    /// Every call uses no cancellation and an already completed task as the PipeCall's last
    /// argument.
    /// </summary>
    private static PipeCall Call(PipeRequest request, PipeClientKind client) =>
        new(request, client, CancellationToken.None, Task.CompletedTask);
}
