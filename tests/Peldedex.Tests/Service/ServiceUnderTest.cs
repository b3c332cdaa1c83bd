/*
 * Builds the service's dependency container the way the service's start does, in a fresh temporary
 * home, and lets tests reach the named-pipe service's dispatcher without a real pipe. Requests
 * flow from SendAsync or CallAsync through SendCoreAsync. SendCoreAsync looks the operation up in
 * PipeOperationTable and wraps it in ExecuteCompatible unless it is a direct session. An optional
 * callback may alter registrations after the runtime services are added, so its changes take
 * precedence. Dispose releases the host first and then removes the home directory.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Service.Hosting;
using Peldedex.Service.Pipe;

namespace Peldedex.Tests.Service;

/// <summary>
/// The Service as its start composes it (a new home, the composition's registrations), with its
/// hosted services not started: a job test sends its operation through the pipe dispatcher as the
/// given client kind would, wrapped in ExecuteCompatible like Core's client does.
/// </summary>
internal sealed class ServiceUnderTest : IDisposable
{
    private readonly IHost _host;
    private readonly NamedPipeService _pipe;

    internal ServiceUnderTest(Action<IServiceCollection>? replace = null)
    {
        // Each instance gets a unique directory, so tests running side by side never share paths
        // or state files.
        Home = Directory.CreateTempSubdirectory("peldedex-service-").FullName;
        Paths = PeldedexPaths.Discover(AppContext.BaseDirectory, Home);
        Paths.EnsureDirectories();
        // The content root is the temporary home rather than the test's working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = Home });
        PeldedexServiceHostComposition.AddRuntimeServices(builder.Services, Paths, new OfficialEndpointOptions());
        // Runs after AddRuntimeServices, so a registration added here comes last and is the one
        // resolved when a single service of that type is requested.
        replace?.Invoke(builder.Services);
        _host = builder.Build();
        // Single throws unless there is exactly one NamedPipeService among the hosted services, so
        // a replacement that removes or duplicates it fails here at construction.
        _pipe = _host.Services.GetServices<IHostedService>().OfType<NamedPipeService>().Single();
    }

    internal string Home { get; }

    internal PeldedexPaths Paths { get; }

    internal IServiceProvider Services => _host.Services;

    internal Task<PipeResponse> SendAsync(PipeOperation operation, PipeClientKind client = PipeClientKind.Desktop) =>
        SendCoreAsync(operation, PipeRequest.Create(operation), client);

    internal Task<PipeResponse> SendAsync<T>(PipeOperation operation, T payload, PipeClientKind client = PipeClientKind.Desktop) =>
        SendCoreAsync(operation, PipeRequest.Create(operation, payload), client);

    /// <summary>The answer's result, after asserting that the operation succeeded.</summary>
    internal async Task<TResult> CallAsync<TResult>(PipeOperation operation, object? payload = null, PipeClientKind client = PipeClientKind.Desktop)
    {
        // A null payload picks the overload without a payload, so no null payload is ever
        // serialized.
        var response = payload is null ? await SendAsync(operation, client) : await SendAsync(operation, payload, client);
        Assert.True(response.Success, response.Error?.Message);
        return response.GetRequiredResult<TResult>();
    }

    private Task<PipeResponse> SendCoreAsync(PipeOperation operation, PipeRequest inner, PipeClientKind client)
    {
        var entry = PipeOperationTable.Find(operation);
        // An operation missing from the table has a null entry, which is not Direct, so it is also
        // wrapped in ExecuteCompatible.
        var call = entry?.Session == PipeSession.Direct
            ? inner
            : PipeRequest.Create(PipeOperation.ExecuteCompatible, new ExecuteCompatiblePayload(
                PipeHandlerContext.GetServiceVersion(), PipeCompatibility.CurrentContractRevision, Paths.RootDirectory, operation, inner.Payload));
        return _pipe.DispatchAsync(new PipeCall(call, client, CancellationToken.None, Task.CompletedTask));
    }

    public void Dispose()
    {
        _host.Dispose();
        // Only an IOException during deletion is swallowed, so a file still held open does not
        // fail the test; other exceptions still propagate.
        try
        {
            Directory.Delete(Home, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
