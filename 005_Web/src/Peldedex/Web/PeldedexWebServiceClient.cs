/*
 * Sends operations to the local service over a named pipe and returns their typed results. Each
 * SendAsync builds a request, wraps it in an ExecuteCompatible envelope carrying the Web version
 * and the normalized portable root, and hands it to the exchange delegate. It then throws if the
 * response reports failure. The default exchange opens a new current-user pipe connection per
 * call, writes one JSON request, reads one response and checks that its request ID matches.
 * Timeouts are chosen from the wrapped inner operation rather than the envelope, so a wrapped
 * backup still gets its own longer limit.
 */
using System.IO.Pipes;
using System.Security.Principal;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.WindowsIntegration;

namespace Peldedex.Web;

internal sealed class PeldedexWebServiceClient
{
    private readonly Func<PipeRequest, CancellationToken, Task<PipeResponse>> _exchangeAsync;
    private readonly string _webVersion;
    private readonly string _portableRoot;

    public PeldedexWebServiceClient(PeldedexPaths paths)
        : this(ExchangeCoreAsync, GetWebVersion(), paths.RootDirectory)
    {
    }

    /// <summary>
    /// Takes the exchange as a delegate so something other than the pipe can answer requests; the
    /// public constructor passes ExchangeCoreAsync.
    /// </summary>
    internal PeldedexWebServiceClient(
        Func<PipeRequest, CancellationToken, Task<PipeResponse>> exchangeAsync,
        string webVersion,
        string portableRoot)
    {
        _exchangeAsync = exchangeAsync ?? throw new ArgumentNullException(nameof(exchangeAsync));
        _webVersion = string.IsNullOrWhiteSpace(webVersion)
            ? throw new ArgumentException("The Web version must not be empty.", nameof(webVersion))
            : webVersion;
        // Stores an absolute path with no trailing separator, so a relative "data\" becomes the
        // full path ending in "data".
        _portableRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRoot));
    }

    public async Task<TResult> SendAsync<TResult>(
        PipeOperation operation,
        CancellationToken cancellationToken = default)
    {
        var request = PipeRequest.Create(operation);
        // Wrapping happens before the delegate is called, so the delegate never receives the bare
        // operation.
        var response = await ExchangeCompatibleAsync(request, cancellationToken);
        EnsureSuccess(response);
        return response.GetRequiredResult<TResult>();
    }

    public async Task<TResult> SendAsync<TPayload, TResult>(
        PipeOperation operation,
        TPayload payload,
        CancellationToken cancellationToken = default)
    {
        var request = PipeRequest.Create(operation, payload);
        var response = await ExchangeCompatibleAsync(request, cancellationToken);
        EnsureSuccess(response);
        return response.GetRequiredResult<TResult>();
    }

    private Task<PipeResponse> ExchangeCompatibleAsync(
        PipeRequest request,
        CancellationToken cancellationToken)
    {
        // Reuses the inner request's ID, so the ID check in ExchangeCoreAsync compares against the
        // ID the caller's request was created with.
        var wrapped = PipeRequest.Create(
            PipeOperation.ExecuteCompatible,
            new ExecuteCompatiblePayload(
                _webVersion,
                20,
                _portableRoot,
                request.Operation,
                request.Payload),
            request.RequestId);
        return _exchangeAsync(wrapped, cancellationToken);
    }

    private static async Task<PipeResponse> ExchangeCoreAsync(
        PipeRequest request,
        CancellationToken cancellationToken)
    {
        // Looks the timeout up from the inner operation; looking it up from ExecuteCompatible
        // itself would give every call the 5-second default.
        var operationTimeout = GetOperationTimeout(GetEffectiveOperation(request));
        // CurrentUserOnly limits the connection to a pipe owned by the same user, and
        // Identification lets the server learn the caller's identity without acting as that
        // caller.
        await using var pipe = new NamedPipeClientStream(
            ".", "Peldedex.Service.v1", PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous,
            TokenImpersonationLevel.Identification);
        // One limit covers connecting, writing and reading together, since all three steps use the
        // linked token.
        using var timeout = new CancellationTokenSource(operationTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken, timeout.Token);
        try
        {
            await pipe.ConnectAsync(linked.Token);
            await PipeJsonProtocol.WriteRequestAsync(pipe, request, linked.Token);
            var response = await PipeJsonProtocol.ReadResponseAsync(pipe, linked.Token);
            // Rejects a response that answers a different request.
            if (response.RequestId != request.RequestId)
                throw new InvalidDataException("Peldedex.Service returned a mismatched request ID.");
            return response;
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            // Reached only when the timeout fired; cancellation from the caller's token is not
            // caught and surfaces as OperationCanceledException.
            throw new TimeoutException(
                $"Peldedex.Service did not complete {request.Operation} within " +
                $"{operationTimeout.TotalSeconds:0} seconds.");
        }
    }

    /// <summary>
    /// Unlisted operations get 5 seconds; for example Status allows 2 seconds and CreateWorldBackup
    /// 10 minutes.
    /// </summary>
    internal static TimeSpan GetOperationTimeout(PipeOperation operation)
        => operation switch
        {
            PipeOperation.Status => TimeSpan.FromSeconds(2),
            PipeOperation.CreateWorldBackup => TimeSpan.FromMinutes(10),
            PipeOperation.ApplyBackupRetention => TimeSpan.FromMinutes(5),
            PipeOperation.RestoreLatestBackup => TimeSpan.FromMinutes(5),
            PipeOperation.RestoreSelectedBackup => TimeSpan.FromMinutes(3),
            PipeOperation.LaunchServer => TimeSpan.FromSeconds(130),
            PipeOperation.StopServer => TimeSpan.FromSeconds(150),
            PipeOperation.RefreshServerOperation => TimeSpan.FromSeconds(120),
            PipeOperation.ForceKillManagedServer => TimeSpan.FromSeconds(150),
            PipeOperation.InstallServer => TimeSpan.FromSeconds(10),
            PipeOperation.RefreshServerProjection => TimeSpan.FromSeconds(10),
            PipeOperation.InvalidateServerInstallation => TimeSpan.FromSeconds(30),
            PipeOperation.BrowsePrefetch => TimeSpan.FromSeconds(10),
            PipeOperation.BulkRefreshServerOperation => TimeSpan.FromMinutes(2),
            PipeOperation.BulkRestartServers => TimeSpan.FromMinutes(2),
            PipeOperation.RefreshServerOperations => TimeSpan.FromSeconds(45),
            PipeOperation.BulkStopServers => TimeSpan.FromSeconds(150),
            PipeOperation.SendServersCommand => ElevatedHelperTiming.FirewallServiceRequest,
            PipeOperation.RefreshAllServerOperations => ElevatedHelperTiming.FirewallServiceRequest,
            PipeOperation.UpdateAuthSettings => TimeSpan.FromSeconds(10),
            PipeOperation.ProbeRestState => TimeSpan.FromSeconds(10),
            PipeOperation.PreviewRestState => TimeSpan.FromSeconds(35),
            PipeOperation.BackupProfileRestState => TimeSpan.FromSeconds(35),
            PipeOperation.ValidateGeyserConfigurations => TimeSpan.FromSeconds(35),
            PipeOperation.CheckCompatibility => TimeSpan.FromSeconds(10),
            PipeOperation.WaitForRestStateIdle => TimeSpan.FromSeconds(35),
            PipeOperation.RecoverIntegrationSettings => TimeSpan.FromSeconds(85),
            PipeOperation.GetFolderPathForDisplay => TimeSpan.FromMinutes(20),
            _ => TimeSpan.FromSeconds(5),
        };

    /// <summary>
    /// Requires an ExecuteCompatiblePayload when the operation is ExecuteCompatible, and otherwise
    /// returns the operation unchanged.
    /// </summary>
    internal static PipeOperation GetEffectiveOperation(PipeRequest request)
        => request.Operation is PipeOperation.ExecuteCompatible
            ? request.GetRequiredPayload<ExecuteCompatiblePayload>().InnerOperation
            : request.Operation;

    private static string GetWebVersion()
        => typeof(PeldedexWebServiceClient).Assembly.GetName().Version?.ToString(3)
           ?? "unknown";

    /// <summary>
    /// Uses the service's error message when one is present, otherwise a generic message.
    /// </summary>
    private static void EnsureSuccess(PipeResponse response)
    {
        if (!response.Success)
            throw new InvalidOperationException(
                response.Error?.Message ?? "Peldedex.Service rejected the operation.");
    }
}
