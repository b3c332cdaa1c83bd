/*
 * Sends Desktop requests to the local Service over a named pipe and turns failed responses into
 * typed exceptions. Each normal operation is wrapped in an ExecuteCompatible envelope that carries
 * the client version, IpcContractRevision and portable root. If that envelope fails with a
 * transport or format error, or the Service answers UnknownOperation or IncompatibleClient, the
 * client asks GetProtocolCompatibility and, failing that, Ping, so it can raise a
 * PeldedexServiceCompatibilityException that describes the Service. Every exchange passes through
 * ExchangeAsync, which retries the "clients busy" conflict. ShutdownIncompatibleServiceAsync takes
 * that exception and checks its identity against the live Service again before it requests a
 * shutdown.
 */
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Ipc;

/// <summary>
/// Raised when Peldedex.Service reports an unsupported application revision,
/// or the reached process exposes no versioned Peldedex service.
/// </summary>
public sealed class PeldedexServiceCompatibilityException : InvalidOperationException
{
    /// <summary>
    /// ValidateCompatibility sets the root, revision and instance id only when the Service's client
    /// range is exactly IpcContractRevision. ShutdownIncompatibleServiceAsync takes its
    /// instance-checked path only when the revision matches and both the root and the instance id
    /// are set.
    /// </summary>
    public PeldedexServiceCompatibilityException(
        string desktopVersion,
        string serviceVersion,
        string detail,
        Exception? innerException = null,
        string? servicePortableRootPath = null,
        int? serviceContractRevision = null,
        Guid? serviceInstanceId = null,
        bool compatibilityEndpointAnswered = false)
        : base(CreateMessage(desktopVersion, serviceVersion, detail), innerException)
    {
        DesktopVersion = desktopVersion;
        ServiceVersion = serviceVersion;
        ServicePortableRootPath = servicePortableRootPath;
        ServiceContractRevision = serviceContractRevision;
        ServiceInstanceId = serviceInstanceId;
        CompatibilityEndpointAnswered = compatibilityEndpointAnswered;
    }

    public string DesktopVersion { get; }

    public string ServiceVersion { get; }

    public string? ServicePortableRootPath { get; }

    public int? ServiceContractRevision { get; }

    public Guid? ServiceInstanceId { get; }

    /// <summary>
    /// True when GetProtocolCompatibility returned a readable result. The Ping fallback leaves it
    /// false, and that sends shutdown down the legacy path.
    /// </summary>
    public bool CompatibilityEndpointAnswered { get; }

    private static string CreateMessage(string desktopVersion, string serviceVersion, string detail) =>
        $"Peldedex Desktop {desktopVersion} connected to Peldedex.Service {serviceVersion}, " +
        $"but these companion versions are not compatible ({detail}). Use Peldedex's verified " +
        $"replacement prompt, or close the Desktop that owns the other bundle before reopening Peldedex " +
        $"{desktopVersion} from one portable root. No server operation was sent to the incompatible Service.";
}

/// <summary>
/// A running Service refused a new operation because it is ending. This is
/// not an incompatible Service and must not start replacement-aware compatibility negotiation.
/// </summary>
public sealed class PeldedexServiceTerminalAdmissionClosedException : InvalidOperationException
{
    /// <summary>
    /// EnsureSuccess raises this only for a Conflict error whose message equals the text below
    /// exactly.
    /// </summary>
    public PeldedexServiceTerminalAdmissionClosedException()
        : base("Peldedex.Service is shutting down and cannot begin another operation.")
    {
    }
}

/// <summary>A request exceeded Peldedex's explicit IPC timeout for one operation.</summary>
public sealed class PeldedexServiceRequestTimeoutException : TimeoutException
{
    /// <summary>
    /// ExchangeCoreAsync raises this only when its own per-operation timer fired while the caller's
    /// token was not cancelled.
    /// </summary>
    public PeldedexServiceRequestTimeoutException(
        PipeOperation operation,
        TimeSpan timeout,
        Exception? innerException = null)
        : base(
            $"Peldedex.Service did not answer the {operation} request within {timeout.TotalSeconds:0} seconds.",
            innerException)
    {
        Operation = operation;
    }

    public PipeOperation Operation { get; }
}

/// <summary>Named-pipe client used by Desktop components.</summary>
public sealed class PeldedexServiceClient
{
    /// <summary>
    /// Must fall inside the Service's minimum-maximum client range. A range of exactly this value
    /// is what lets the Service identity be kept for an instance-checked shutdown.
    /// </summary>
    public const int IpcContractRevision = 55;
    /// <summary>
    /// Must equal the Service's PipeSchemaVersion exactly. Any other value, higher or lower, fails
    /// ValidateCompatibility.
    /// </summary>
    private const int CurrentPipeSchemaVersion = 1;
    private const string ServicePipeName = "Peldedex.Service.v1";

    /// <summary>
    /// There are six delays, so a busy Service gets at most seven attempts, with
    /// 50+100+200+400+800+800 = 2350 ms of waiting between them. Only the busy conflict is retried.
    /// </summary>
    internal static readonly TimeSpan[] BusyRetryDelays =
    [
        TimeSpan.FromMilliseconds(50),
        TimeSpan.FromMilliseconds(100),
        TimeSpan.FromMilliseconds(200),
        TimeSpan.FromMilliseconds(400),
        TimeSpan.FromMilliseconds(800),
        TimeSpan.FromMilliseconds(800)
    ];

    /// <summary>
    /// Every request goes through this delegate. The portable-root constructor binds it to
    /// ExchangeCoreAsync, and the third constructor accepts any delegate.
    /// </summary>
    private readonly Func<PipeRequest, CancellationToken, Task<PipeResponse>> _exchangeAsync;
    private readonly string _clientVersion;
    private readonly string _portableRoot;

    /// <summary>
    /// IsClientsBusy compares this text and the Conflict code exactly. A busy reply with any other
    /// wording is returned without a retry.
    /// </summary>
    public const string ClientsBusyMessage = "Peldedex.Service is busy with other local clients. Try again in a moment.";

    /// <summary>
    /// Takes the portable root from PeldedexPaths discovery on the application base directory.
    /// </summary>
    public PeldedexServiceClient()
        : this(PeldedexPaths.Discover(AppContext.BaseDirectory).RootDirectory)
    {
    }

    /// <summary>
    /// verifyServer runs after the connection opens and before the request is written, and receives
    /// the normalized root. The client version defaults to the entry assembly's version.
    /// </summary>
    public PeldedexServiceClient(
        string portableRoot,
        Action<NamedPipeClientStream, string>? verifyServer = null,
        string? clientVersion = null)
        : this(
            (request, token) => ExchangeCoreAsync(request, NormalizePortableRoot(portableRoot), verifyServer, token),
            clientVersion ?? GetClientVersion(),
            portableRoot)
    {
    }

    public PeldedexServiceClient(
        Func<PipeRequest, CancellationToken, Task<PipeResponse>> exchangeAsync,
        string clientVersion,
        string portableRoot)
    {
        _exchangeAsync = exchangeAsync ?? throw new ArgumentNullException(nameof(exchangeAsync));
        _clientVersion = string.IsNullOrWhiteSpace(clientVersion)
            ? throw new ArgumentException("The client version must not be empty.", nameof(clientVersion))
            : clientVersion;
        // After normalizing, the root sent in envelopes and compared with the Service's root is
        // fully qualified and has no trailing separator. A relative path throws ArgumentException.
        _portableRoot = NormalizePortableRoot(portableRoot);
    }

    /// <summary>
    /// Goes through the ExecuteCompatible envelope, unlike the raw Ping used by the fallback paths
    /// below.
    /// </summary>
    public Task<PingResult> PingAsync(CancellationToken cancellationToken = default) =>
        SendAsync<PingResult>(PipeOperation.Ping, cancellationToken);

    /// <summary>
    /// Returns normally only when the schema, contract range, version and portable root all match.
    /// Otherwise it throws PeldedexServiceCompatibilityException, or the query's own failure.
    /// </summary>
    public async Task VerifyCurrentServiceIdentityAsync(CancellationToken cancellationToken = default)
    {
        var compatibility = await QueryCompatibilityAsync(cancellationToken).ConfigureAwait(false);
        ValidateCompatibility(compatibility);
    }

    /// <summary>
    /// Has three outcomes: a refusal for a Service with a different explicit contract, an
    /// instance-checked ShutdownServiceForReplacement, or, for a Service identified only by Ping, a
    /// plain ShutdownService once the version is checked again.
    /// </summary>
    public async Task ShutdownIncompatibleServiceAsync(
        PeldedexServiceCompatibilityException compatibility,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(compatibility);
        // A ServiceContractRevision of null also differs here. That is the case when the endpoint
        // answered but its range was wider than exactly IpcContractRevision.
        if (compatibility.CompatibilityEndpointAnswered &&
            compatibility.ServiceContractRevision != IpcContractRevision)
        {
            throw new InvalidOperationException("The Service implements a different explicit IPC contract. It cannot be replaced by legacy shutdown or this revision-3 Desktop.");
        }

        if (compatibility.ServiceContractRevision == IpcContractRevision &&
            compatibility.ServicePortableRootPath is not null &&
            compatibility.ServiceInstanceId is { } expectedInstanceId)
        {
            // Only a Service with the same normalized version is replaced on this path. In
            // practice that is one that failed because its portable root differs.
            if (!string.Equals(
                    NormalizeVersion(compatibility.ServiceVersion),
                    NormalizeVersion(_clientVersion),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("A different-version revision-3 Service cannot be replaced by this Desktop. Close it from its matching Desktop so Peldedex cannot downgrade portable state.");
            }

            // Asks again so that a Service that took the pipe after the exception was built is not
            // shut down. Instance id, version, range and root must all still match.
            var current = await QueryCompatibilityAsync(cancellationToken).ConfigureAwait(false);
            if (!CompatibilityIdentityEquals(compatibility, current))
            {
                throw new InvalidOperationException("The Service on Peldedex's local pipe changed after the replacement prompt. Peldedex did not send a shutdown request.");
            }

            // The payload repeats both sides' identities and the expected instance id, so the
            // Service can refuse a request meant for another instance.
            var response = await ExchangeAsync(
                PipeRequest.Create(
                    PipeOperation.ShutdownServiceForReplacement,
                    new ShutdownServiceForReplacementPayload(
                        _clientVersion,
                        _portableRoot,
                        current.ServiceVersion,
                        current.ServicePortableRootPath,
                        IpcContractRevision,
                        expectedInstanceId)),
                cancellationToken).ConfigureAwait(false);
            EnsureSuccess(response);
            return;
        }

        // The legacy path uses a raw Ping, because this Service did not answer the compatibility
        // endpoint. Only the normalized version is compared again.
        var pingResponse = await ExchangeAsync(PipeRequest.Create(PipeOperation.Ping), cancellationToken).ConfigureAwait(false);
        EnsureSuccess(pingResponse);
        var currentPing = pingResponse.GetRequiredResult<PingResult>();
        if (!string.Equals(
                NormalizeVersion(currentPing.ServiceVersion),
                NormalizeVersion(compatibility.ServiceVersion),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The Service on Peldedex's local pipe changed from {compatibility.ServiceVersion} to {currentPing.ServiceVersion}. Peldedex did not send a shutdown request.");
        }

        // The legacy shutdown carries no identity, so the version check above is its only guard.
        EnsureSuccess(await ExchangeAsync(PipeRequest.Create(PipeOperation.ShutdownService), cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Every SendAsync overload wraps the request in the envelope and runs EnsureSuccess. Overloads
    /// that return a result read it with GetRequiredResult.
    /// </summary>
    public async Task SendAsync<TPayload>(
        PipeOperation operation,
        TPayload payload,
        CancellationToken cancellationToken = default) =>
        EnsureSuccess(await ExchangeCompatibleAsync(PipeRequest.Create(operation, payload), cancellationToken).ConfigureAwait(false));

    public async Task SendAsync(PipeOperation operation, CancellationToken cancellationToken = default) =>
        EnsureSuccess(await ExchangeCompatibleAsync(PipeRequest.Create(operation), cancellationToken).ConfigureAwait(false));

    public async Task<TResult> SendAsync<TResult>(
        PipeOperation operation,
        CancellationToken cancellationToken = default)
    {
        var response = await ExchangeCompatibleAsync(PipeRequest.Create(operation), cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response);
        return response.GetRequiredResult<TResult>();
    }

    public async Task<TResult> SendAsync<TPayload, TResult>(
        PipeOperation operation,
        TPayload payload,
        CancellationToken cancellationToken = default)
    {
        var response = await ExchangeCompatibleAsync(PipeRequest.Create(operation, payload), cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response);
        return response.GetRequiredResult<TResult>();
    }

    /// <summary>
    /// The given requestId stays on the envelope, and ExchangeCoreAsync requires the response to
    /// echo it back.
    /// </summary>
    public async Task<TResult> SendAsync<TPayload, TResult>(
        PipeOperation operation,
        TPayload payload,
        Guid requestId,
        CancellationToken cancellationToken = default)
    {
        var response = await ExchangeCompatibleAsync(PipeRequest.Create(operation, payload, requestId), cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response);
        return response.GetRequiredResult<TResult>();
    }

    public async Task<DashboardSnapshotResult> ReadDashboardSnapshotAsync(
        DashboardSnapshotPayload payload,
        CancellationToken cancellationToken = default)
    {
        var snapshot = await SendAsync<DashboardSnapshotPayload, DashboardSnapshotResult>(
            PipeOperation.GetDashboardSnapshot,
            payload,
            cancellationToken).ConfigureAwait(false);
        // Beyond the shared success check, the snapshot must also pass PipeContractValidator
        // before it is returned.
        PipeContractValidator.Validate(snapshot);
        return snapshot;
    }

    /// <summary>
    /// Applies the same error-to-exception mapping to a response received outside this client's
    /// exchange methods.
    /// </summary>
    public static TResult ReadPart<TResult>(PipeResponse part)
    {
        ArgumentNullException.ThrowIfNull(part);
        EnsureSuccess(part);
        return part.GetRequiredResult<TResult>();
    }

    public Task<OperationProgressResult> ReadOperationProgressAsync(
        Guid operationId,
        CancellationToken cancellationToken = default) =>
        SendAsync<OperationProgressPayload, OperationProgressResult>(
            PipeOperation.GetOperationProgress,
            new OperationProgressPayload(operationId, null),
            cancellationToken);

    public static TimeSpan GetOperationTimeout(PipeOperation operation) =>
        PipeOperationTimeouts.For(operation);

    public static PipeOperation GetEffectiveOperation(PipeRequest request) =>
        PipeOperationTimeouts.EffectiveOperation(request);

    public static string NormalizeVersion(string value)
    {
        var text = (value ?? string.Empty).Trim();
        // Cuts at the first '+' or '-', so everything after a prerelease or build marker is
        // dropped.
        var prereleaseOrBuild = text.IndexOfAny(['+', '-']);
        if (prereleaseOrBuild >= 0)
        {
            text = text[..prereleaseOrBuild];
        }

        return Version.TryParse(text, out var version)
            ? version.ToString(version.Build >= 0 ? 3 : 2)
            : text;
    }

    internal static bool IsClientsBusy(PipeResponse response) =>
        response.Error is { Code: PipeErrorCode.Conflict, Message: ClientsBusyMessage };

    private async Task<PipeResponse> ExchangeAsync(PipeRequest request, CancellationToken cancellationToken)
    {
        for (var attempt = 0; ; attempt++)
        {
            var response = await _exchangeAsync(request, cancellationToken).ConfigureAwait(false);
            // With attempt 0 to 5 the matching delay follows. At attempt 6 the busy response is
            // returned to the caller unchanged. Cancelling during a delay throws from Task.Delay.
            if (!IsClientsBusy(response) || attempt >= BusyRetryDelays.Length)
            {
                return response;
            }

            await Task.Delay(BusyRetryDelays[attempt], cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<PipeResponse> ExchangeCompatibleAsync(
        PipeRequest request,
        CancellationToken cancellationToken)
    {
        // The envelope reuses the inner request's RequestId, so the echo check in
        // ExchangeCoreAsync applies to the caller's id.
        var compatible = PipeRequest.Create(
            PipeOperation.ExecuteCompatible,
            new ExecuteCompatiblePayload(
                _clientVersion,
                IpcContractRevision,
                _portableRoot,
                request.Operation,
                request.Payload),
            request.RequestId);

        PipeResponse response;
        try
        {
            response = await ExchangeAsync(compatible, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (ShouldProbeLegacyService(exception))
        {
            // The transport or revision envelope may itself be the version
            // difference. Keep the outer failure but still identify the Service.
            await IdentifyServiceAfterCompatibleFailureAsync(exception, cancellationToken).ConfigureAwait(false);
            // Reached only when identification found a compatible Service. A detected mismatch
            // throws the compatibility exception instead of this one.
            throw;
        }

        // If identification finds the Service compatible, the error response is returned, and the
        // caller's EnsureSuccess then throws InvalidOperationException.
        if (response.Error?.Code is PipeErrorCode.UnknownOperation or PipeErrorCode.IncompatibleClient)
        {
            await IdentifyServiceAfterCompatibleFailureAsync(null, cancellationToken).ConfigureAwait(false);
        }

        return response;
    }

    /// <summary>
    /// Either throws PeldedexServiceCompatibilityException, lets a Ping failure propagate, or
    /// returns when the Service is compatible.
    /// </summary>
    private async Task IdentifyServiceAfterCompatibleFailureAsync(
        Exception? compatibleFailure,
        CancellationToken cancellationToken)
    {
        try
        {
            var compatibility = await QueryCompatibilityAsync(cancellationToken).ConfigureAwait(false);
            ValidateCompatibility(compatibility);
        }
        catch (PeldedexServiceCompatibilityException)
        {
            // This rethrow has to come first. PeldedexServiceCompatibilityException derives from
            // InvalidOperationException, so the next filter would otherwise catch it and send it
            // to the Ping fallback.
            throw;
        }
        catch (Exception compatibilityQueryFailure) when (ShouldProbeLegacyService(compatibilityQueryFailure))
        {
            // A Service that answers Ping but not the compatibility query is reported as
            // incompatible. The inner exception is the envelope failure when there was one,
            // otherwise the query failure.
            var response = await ExchangeAsync(PipeRequest.Create(PipeOperation.Ping), cancellationToken).ConfigureAwait(false);
            EnsureSuccess(response);
            var ping = response.GetRequiredResult<PingResult>();
            ThrowCompatibilityFailure(
                ping.ServiceVersion,
                $"the running Service does not implement IPC contract revision {IpcContractRevision}",
                compatibleFailure ?? compatibilityQueryFailure);
        }
    }

    /// <summary>
    /// Sent raw rather than inside the envelope, so a Service that rejects the envelope can still
    /// answer it.
    /// </summary>
    private async Task<PipeCompatibilityResult> QueryCompatibilityAsync(CancellationToken cancellationToken)
    {
        var response = await ExchangeAsync(
            PipeRequest.Create(PipeOperation.GetProtocolCompatibility),
            cancellationToken).ConfigureAwait(false);
        EnsureSuccess(response);
        return response.GetRequiredResult<PipeCompatibilityResult>();
    }

    private void ValidateCompatibility(PipeCompatibilityResult compatibility)
    {
        // The checks run in order and the first failure throws. The version text is checked first
        // because every later message includes it.
        if (string.IsNullOrWhiteSpace(compatibility.ServiceVersion)
            || compatibility.ServiceVersion.Length > 64
            || compatibility.ServiceVersion.Any(char.IsControl))
        {
            ThrowCompatibilityFailure("unknown", "the Service returned an invalid compatibility identity", compatibilityEndpointAnswered: true);
        }

        if (compatibility.PipeSchemaVersion != CurrentPipeSchemaVersion)
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                $"pipe schema {compatibility.PipeSchemaVersion} is not supported",
                compatibilityEndpointAnswered: true);
        }

        // For example, a range of 50-60 accepts 55, while 56-60 or an inverted 60-50 fails.
        if (compatibility.MinimumClientContractRevision <= 0
            || compatibility.MaximumClientContractRevision < compatibility.MinimumClientContractRevision
            || IpcContractRevision < compatibility.MinimumClientContractRevision
            || IpcContractRevision > compatibility.MaximumClientContractRevision)
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                $"Desktop IPC contract revision {IpcContractRevision} is outside the Service range {compatibility.MinimumClientContractRevision}-{compatibility.MaximumClientContractRevision}",
                compatibilityEndpointAnswered: true);
        }

        if (string.IsNullOrWhiteSpace(compatibility.ServicePortableRootPath)
            || !Path.IsPathFullyQualified(compatibility.ServicePortableRootPath)
            || compatibility.ServiceInstanceId == Guid.Empty)
        {
            ThrowCompatibilityFailure(compatibility.ServiceVersion, "the Service returned an invalid portable-root or instance identity", compatibilityEndpointAnswered: true);
        }

        // Identity fields are kept only when the range is exactly this client's revision. A
        // Service accepting 50-60 still counts as compatible, but its exception carries no
        // identity.
        var hasV3Identity =
            compatibility.MinimumClientContractRevision == IpcContractRevision &&
            compatibility.MaximumClientContractRevision == IpcContractRevision;
        var servicePortableRootPath = hasV3Identity ? compatibility.ServicePortableRootPath : null;
        int? serviceContractRevision = hasV3Identity ? IpcContractRevision : null;
        Guid? serviceInstanceId = hasV3Identity ? compatibility.ServiceInstanceId : null;
        // Only the version and root mismatches carry identity fields. Every earlier failure throws
        // without them.
        if (!string.Equals(
                NormalizeVersion(compatibility.ServiceVersion),
                NormalizeVersion(_clientVersion),
                StringComparison.OrdinalIgnoreCase))
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                "Desktop and Service versions differ",
                null,
                servicePortableRootPath,
                serviceContractRevision,
                serviceInstanceId,
                compatibilityEndpointAnswered: true);
        }

        if (!PathSafety.PathsEqual(compatibility.ServicePortableRootPath, _portableRoot))
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                "Desktop and Service portable roots differ",
                null,
                servicePortableRootPath,
                serviceContractRevision,
                serviceInstanceId,
                compatibilityEndpointAnswered: true);
        }
    }

    private void ThrowCompatibilityFailure(
        string serviceVersion,
        string detail,
        Exception? innerException = null,
        string? servicePortableRootPath = null,
        int? serviceContractRevision = null,
        Guid? serviceInstanceId = null,
        bool compatibilityEndpointAnswered = false) =>
        throw new PeldedexServiceCompatibilityException(
            _clientVersion,
            serviceVersion,
            detail,
            innerException,
            servicePortableRootPath,
            serviceContractRevision,
            serviceInstanceId,
            compatibilityEndpointAnswered);

    /// <summary>
    /// Timeouts (TimeoutException) and cancellations match none of these types, so they propagate
    /// without probing the Service.
    /// </summary>
    private static bool ShouldProbeLegacyService(Exception exception) =>
        exception is IOException or InvalidDataException or InvalidOperationException or JsonException;

    private static async Task<PipeResponse> ExchangeCoreAsync(
        PipeRequest request,
        string portableRoot,
        Action<NamedPipeClientStream, string>? verifyServer,
        CancellationToken cancellationToken)
    {
        // The timeout follows the effective operation, not the ExecuteCompatible envelope.
        var effectiveOperation = GetEffectiveOperation(request);
        var operationTimeout = GetOperationTimeout(effectiveOperation);
        // A new connection is opened for each request and disposed when it ends. CurrentUserOnly
        // limits the pipe to a server owned by the same user.
        await using var pipe = new NamedPipeClientStream(
            serverName: ".",
            pipeName: ServicePipeName,
            direction: PipeDirection.InOut,
            options: PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
            impersonationLevel: TokenImpersonationLevel.Identification);

        // The linked token ends the connect, write and read on either the operation timeout or the
        // caller's cancellation.
        using var timeout = new CancellationTokenSource(operationTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            await pipe.ConnectAsync(linked.Token).ConfigureAwait(false);
            verifyServer?.Invoke(pipe, portableRoot);
            await PipeJsonProtocol.WriteRequestAsync(pipe, request, linked.Token).ConfigureAwait(false);
            var response = await PipeJsonProtocol.ReadResponseAsync(pipe, linked.Token).ConfigureAwait(false);
            // A reply carrying another request's id becomes InvalidDataException, which
            // ShouldProbeLegacyService treats as a reason to identify the Service.
            if (response.RequestId != request.RequestId)
            {
                throw new InvalidDataException("Peldedex.Service returned a mismatched request ID.");
            }

            return response;
        }
        catch (OperationCanceledException exception) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new PeldedexServiceRequestTimeoutException(effectiveOperation, operationTimeout, exception);
        }
    }

    private static string GetClientVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(PeldedexServiceClient).Assembly;
        return assembly.GetName().Version?.ToString(3) ?? "unknown";
    }

    private static string NormalizePortableRoot(string portableRoot)
    {
        // Null, empty or whitespace roots throw before the qualification check.
        ArgumentException.ThrowIfNullOrWhiteSpace(portableRoot);
        if (!Path.IsPathFullyQualified(portableRoot))
        {
            throw new ArgumentException("The portable root must be fully qualified.", nameof(portableRoot));
        }

        // Example: "C:\Peldedex\sub\..\" becomes "C:\Peldedex". A drive root such as "C:\" keeps its
        // separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRoot));
    }

    /// <summary>
    /// Requires the expected exception to carry this client's revision and a root, and the current
    /// answer to have an exact range, the same schema, instance id, normalized version and root.
    /// </summary>
    private bool CompatibilityIdentityEquals(
        PeldedexServiceCompatibilityException expected,
        PipeCompatibilityResult current) =>
        string.Equals(
            NormalizeVersion(expected.ServiceVersion),
            NormalizeVersion(current.ServiceVersion),
            StringComparison.OrdinalIgnoreCase)
        && expected.ServiceContractRevision == IpcContractRevision
        && expected.ServiceInstanceId == current.ServiceInstanceId
        && expected.ServicePortableRootPath is not null
        && current.PipeSchemaVersion == CurrentPipeSchemaVersion
        && current.MinimumClientContractRevision == IpcContractRevision
        && current.MaximumClientContractRevision == IpcContractRevision
        && PathSafety.PathsEqual(expected.ServicePortableRootPath, current.ServicePortableRootPath);

    /// <summary>
    /// Maps a failed response in order: shutting-down conflict, dashboard read timeout, demo
    /// refusal, then InvalidOperationException with the Service's message or a fixed fallback.
    /// </summary>
    private static void EnsureSuccess(PipeResponse response)
    {
        if (!response.Success)
        {
            // Matched by exact message text, so this becomes the terminal-admission exception
            // instead of a generic failure.
            if (response.Error is { Code: PipeErrorCode.Conflict, Message: "Peldedex.Service is shutting down and cannot begin another operation." })
            {
                throw new PeldedexServiceTerminalAdmissionClosedException();
            }

            if (response.Error is
                {
                    Code: PipeErrorCode.OperationFailed,
                    Message: "Peldedex.Service did not answer this dashboard read in time."
                })
            {
                throw new TimeoutException("Peldedex.Service did not answer this dashboard read in time.");
            }

            // Whether a message counts as a demo refusal is decided by
            // DemoEditionLimits.IsDemoRefusal.
            if (Peldedex.Core.Edition.DemoEditionLimits.IsDemoRefusal(response.Error?.Message))
            {
                throw new Peldedex.Core.Edition.DemoLimitException(response.Error!.Message);
            }

            throw new InvalidOperationException(response.Error?.Message ?? "Peldedex.Service rejected the operation.");
        }
    }
}
