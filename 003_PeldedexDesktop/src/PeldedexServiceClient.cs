/*
 * Sends Desktop requests to the per-user Service over a local named pipe and turns failures into
 * typed exceptions. Every public SendAsync overload wraps its operation in an ExecuteCompatible
 * envelope that carries the Desktop version, contract revision and portable root. The envelope is
 * handed to the exchange delegate, which by default opens a fresh pipe connection per request with
 * a timeout chosen by operation. When the envelope fails with a pipe, data, JSON or rejection
 * error, or the Service answers UnsupportedProtocol or InvalidRequest, the client queries the
 * Compatibility operation, falling back to Ping, and raises PeldedexServiceCompatibilityException
 * describing the mismatch. ShutdownIncompatibleServiceAsync takes the identity captured in that
 * exception and checks the Service again before asking it to shut down.
 */
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core;
using Peldedex.Core.Ipc;
using Peldedex.Core.WindowsIntegration;

namespace Peldedex.Desktop;

/// <summary>
/// Client for the per-user Peldedex.Service pipe. Every ordinary operation is wrapped in
/// ExecuteCompatible so the Service can reject a Desktop whose version, contract revision or
/// portable root does not match its own.
/// </summary>
internal sealed class PeldedexServiceClient
{
    /// <summary>
    /// Revision sent in every envelope. ValidateCompatibility requires it to lie inside the
    /// Service's advertised min–max range, and the replacement shutdown path requires both ends of
    /// that range to equal it exactly.
    /// </summary>
    private const int CurrentContractRevision = 20;
    /// <summary>
    /// The Compatibility result must report exactly this schema; any other value is a compatibility
    /// failure.
    /// </summary>
    private const int PipeSchemaVersion = 1;

    /// <summary>
    /// Sends one request and returns its response. The public constructors bind it to
    /// ExchangeCoreAsync, while the internal constructor accepts any delegate, so the compatibility
    /// logic can run without a real pipe.
    /// </summary>
    private readonly Func<PipeRequest, CancellationToken, Task<PipeResponse>> _exchangeAsync;
    private readonly string _desktopVersion;
    private readonly string _portableRoot;

    /// <summary>
    /// Discovers the portable root from the application base directory, then delegates to the
    /// root-taking constructor.
    /// </summary>
    public PeldedexServiceClient()
        : this(Core.Paths.PeldedexPaths.Discover(AppContext.BaseDirectory).RootDirectory)
    {
    }

    /// <summary>
    /// An empty or unqualified root is rejected at construction by the internal constructor's
    /// normalization. The lambda normalizes again on each exchange before passing the root to the
    /// server identity check.
    /// </summary>
    public PeldedexServiceClient(string portableRoot)
        : this(
            (request, cancellationToken) => ExchangeCoreAsync(
                request,
                NormalizePortableRoot(portableRoot),
                cancellationToken),
            GetDesktopVersion(),
            portableRoot)
    {
    }

    internal PeldedexServiceClient(
        Func<PipeRequest, CancellationToken, Task<PipeResponse>> exchangeAsync,
        string desktopVersion,
        string portableRoot)
    {
        _exchangeAsync = exchangeAsync
            ?? throw new ArgumentNullException(nameof(exchangeAsync));
        // The version is compared with the Service's version and sent in every envelope, so an
        // empty or whitespace value is refused up front.
        _desktopVersion = string.IsNullOrWhiteSpace(desktopVersion)
            ? throw new ArgumentException("The Desktop version must not be empty.", nameof(desktopVersion))
            : desktopVersion;
        // Canonical form used by PathsEqual and the envelope, e.g. C:\Peldedex\ is stored as
        // C:\Peldedex.
        _portableRoot = NormalizePortableRoot(portableRoot);
    }

    public Task<PingResult> PingAsync(CancellationToken cancellationToken = default)
    {
        // Ping goes through the compatibility envelope like every other public operation.
        return SendAsync<PingResult>(PipeOperation.Ping, cancellationToken);
    }

    internal async Task VerifyCurrentServiceIdentityAsync(
        CancellationToken cancellationToken = default)
    {
        // Throws PeldedexServiceCompatibilityException on any mismatch; returns normally only when
        // version, schema, revision range, identity fields and portable root all check out.
        ValidateCompatibility(await QueryCompatibilityAsync(cancellationToken));
    }

    internal async Task ShutdownIncompatibleServiceAsync(
        PeldedexServiceCompatibilityException compatibility,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(compatibility);
        // ServiceContractRevision is set only when the Service's range was exactly the current
        // revision. If the Compatibility endpoint answered and that value is null or different,
        // the Service speaks another explicit contract, and neither shutdown path is tried.
        if (compatibility.CompatibilityEndpointAnswered
            && compatibility.ServiceContractRevision
                != CurrentContractRevision)
        {
            throw new InvalidOperationException(
                "The Service implements a different explicit IPC contract. It cannot be replaced by legacy shutdown or this revision-3 Desktop.");
        }

        // Replacement path: needs the full identity that ValidateCompatibility attaches only for
        // an exact-revision Service.
        if (compatibility.ServiceContractRevision
                == CurrentContractRevision
            && compatibility.ServicePortableRootPath is not null
            && compatibility.ServiceInstanceId.HasValue)
        {
            Guid expectedInstanceId = compatibility.ServiceInstanceId.Value;
            // Only a same-version Service is replaced here. That leaves a differing portable root
            // as the mismatch this path resolves.
            if (!string.Equals(
                    PeldedexCompanionTrust.NormalizeVersion(compatibility.ServiceVersion),
                    PeldedexCompanionTrust.NormalizeVersion(_desktopVersion),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "A different-version revision-3 Service cannot be replaced by this Desktop. Close it from its matching Desktop so Peldedex cannot downgrade portable state.");
            }

            // The Service is queried again right before shutdown. CompatibilityIdentityEquals
            // compares version, instance ID, root, schema and range with the captured values, so a
            // Service swapped in meanwhile is never shut down.
            PipeCompatibilityResult confirmation =
                await QueryCompatibilityAsync(cancellationToken);
            if (!CompatibilityIdentityEquals(compatibility, confirmation))
            {
                throw new InvalidOperationException(
                    "The Service on Peldedex's local pipe changed after the replacement prompt. Peldedex did not send a shutdown request.");
            }

            // Sent without the envelope. The payload names both roots, both versions and the
            // expected instance ID, so the Service receives the exact identity the Desktop
            // confirmed.
            PipeRequest request = PipeRequest.Create(
                PipeOperation.ShutdownForReplacement,
                new ShutdownServiceForReplacementPayload(
                    _desktopVersion,
                    _portableRoot,
                    confirmation.ServiceVersion,
                    confirmation.ServicePortableRootPath!,
                    CurrentContractRevision,
                    expectedInstanceId));
            EnsureSuccess(await _exchangeAsync(request, cancellationToken));
            return;
        }

        // Legacy path: the Compatibility endpoint never answered, so identity rests on the Ping
        // version alone. Ping and Shutdown are sent raw because such a Service is not expected to
        // accept the envelope.
        PipeResponse response = await _exchangeAsync(
            PipeRequest.Create(PipeOperation.Ping),
            cancellationToken);
        EnsureSuccess(response);
        PingResult result = response.GetRequiredResult<PingResult>();
        // compatibility.ServiceVersion came from the Ping taken in
        // IdentifyServiceAfterCompatibleFailureAsync. A different version now means another
        // process owns the pipe.
        if (!string.Equals(
                PeldedexCompanionTrust.NormalizeVersion(result.ServiceVersion),
                PeldedexCompanionTrust.NormalizeVersion(compatibility.ServiceVersion),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The Service on Peldedex's local pipe changed from {compatibility.ServiceVersion} to {result.ServiceVersion}. Peldedex did not send a shutdown request.");
        }

        EnsureSuccess(await _exchangeAsync(
            PipeRequest.Create(PipeOperation.Shutdown),
            cancellationToken));
    }

    /// <summary>
    /// Sends an operation with a payload and ignores any result; a failed response throws through
    /// EnsureSuccess.
    /// </summary>
    public async Task SendAsync<TPayload>(
        PipeOperation operation,
        TPayload payload,
        CancellationToken cancellationToken = default)
    {
        EnsureSuccess(await ExchangeCompatibleAsync(
            PipeRequest.Create(operation, payload),
            cancellationToken));
    }

    /// <summary>
    /// Sends an operation with neither payload nor result.
    /// </summary>
    public async Task SendAsync(
        PipeOperation operation,
        CancellationToken cancellationToken = default)
    {
        EnsureSuccess(await ExchangeCompatibleAsync(PipeRequest.Create(operation), cancellationToken));
    }

    /// <summary>
    /// Sends an operation without a payload and reads the typed result from a successful response.
    /// </summary>
    public async Task<TResult> SendAsync<TResult>(
        PipeOperation operation,
        CancellationToken cancellationToken = default)
    {
        PipeResponse response = await ExchangeCompatibleAsync(
            PipeRequest.Create(operation),
            cancellationToken);
        EnsureSuccess(response);
        return response.GetRequiredResult<TResult>();
    }

    /// <summary>
    /// Sends a payload and reads the typed result from a successful response.
    /// </summary>
    public async Task<TResult> SendAsync<TPayload, TResult>(
        PipeOperation operation,
        TPayload payload,
        CancellationToken cancellationToken = default)
    {
        PipeResponse response = await ExchangeCompatibleAsync(
            PipeRequest.Create(operation, payload),
            cancellationToken);
        EnsureSuccess(response);
        return response.GetRequiredResult<TResult>();
    }

    private async Task<PipeResponse> ExchangeCompatibleAsync(
        PipeRequest request,
        CancellationToken cancellationToken)
    {
        // Passing the inner request ID keeps it on the envelope, so the request-ID check in
        // ExchangeCoreAsync compares against the ID the caller created.
        PipeRequest envelope = PipeRequest.Create(
            PipeOperation.ExecuteCompatible,
            new ExecuteCompatiblePayload(
                _desktopVersion,
                CurrentContractRevision,
                _portableRoot,
                request.Operation,
                request.Payload),
            request.RequestId);
        PipeResponse response;
        try
        {
            response = await _exchangeAsync(envelope, cancellationToken);
        }
        catch (Exception failure) when (ShouldProbeLegacyService(failure))
        {
            // Throws a compatibility exception if the Service is identified as mismatched. If the
            // Service validates, control falls through to the bare rethrow below.
            await IdentifyServiceAfterCompatibleFailureAsync(
                failure,
                cancellationToken);
            // A bare throw rethrows the original exchange failure with its stack intact.
            throw;
        }

        // These codes can mean the Service does not understand the envelope. If identification
        // finds no mismatch, the error response is still returned, and the caller's EnsureSuccess
        // turns it into InvalidOperationException.
        if (response.Error?.Code is PipeErrorCode.UnsupportedProtocol
            or PipeErrorCode.InvalidRequest)
        {
            await IdentifyServiceAfterCompatibleFailureAsync(
                null,
                cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// Throws PeldedexServiceCompatibilityException when the Service is identified as mismatched;
    /// returns normally only when the compatibility query succeeds and validates.
    /// </summary>
    private async Task IdentifyServiceAfterCompatibleFailureAsync(
        Exception? compatibleFailure,
        CancellationToken cancellationToken)
    {
        try
        {
            ValidateCompatibility(
                await QueryCompatibilityAsync(cancellationToken));
        }
        catch (PeldedexServiceCompatibilityException)
        {
            // Mismatches found by ValidateCompatibility pass through unchanged instead of being
            // treated as a failed query.
            throw;
        }
        catch (Exception compatibilityQueryFailure)
            when (ShouldProbeLegacyService(compatibilityQueryFailure))
        {
            // The Compatibility operation itself failed, so the Service is treated as legacy. A
            // bare Ping supplies its version, and the exception carries endpoint-answered false;
            // if the Ping also fails, that failure propagates instead.
            PipeResponse pingResponse = await _exchangeAsync(
                PipeRequest.Create(PipeOperation.Ping),
                cancellationToken);
            EnsureSuccess(pingResponse);
            PingResult pingResult = pingResponse.GetRequiredResult<PingResult>();
            // The inner exception prefers the original envelope failure, falling back to the
            // failed query when identification started from an error response.
            ThrowCompatibilityFailure(
                pingResult.ServiceVersion,
                $"the running Service does not implement IPC contract revision {CurrentContractRevision}",
                compatibleFailure ?? compatibilityQueryFailure);
        }
    }

    private async Task<PipeCompatibilityResult> QueryCompatibilityAsync(
        CancellationToken cancellationToken)
    {
        // Sent unwrapped, so Services that only understand the raw operation can still answer.
        PipeResponse response = await _exchangeAsync(
            PipeRequest.Create(PipeOperation.Compatibility),
            cancellationToken);
        EnsureSuccess(response);
        return response.GetRequiredResult<PipeCompatibilityResult>();
    }

    private void ValidateCompatibility(PipeCompatibilityResult compatibility)
    {
        // A blank, longer-than-64 or control-character version is not echoed; the failure reports
        // "unknown" instead.
        if (string.IsNullOrWhiteSpace(compatibility.ServiceVersion)
            || compatibility.ServiceVersion.Length > 64
            || compatibility.ServiceVersion.Any(char.IsControl))
        {
            ThrowCompatibilityFailure(
                "unknown",
                "the Service returned an invalid compatibility identity",
                compatibilityEndpointAnswered: true);
        }

        if (compatibility.PipeSchemaVersion != PipeSchemaVersion)
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                $"pipe schema {compatibility.PipeSchemaVersion} is not supported",
                compatibilityEndpointAnswered: true);
        }

        // Example with current revision 20: range 18–20 passes, 21–25 fails, 0–20 fails on the
        // lower bound, and 20–19 fails as an inverted range.
        if (compatibility.MinimumClientContractRevision
                <= 0
            || compatibility.MaximumClientContractRevision
                < compatibility.MinimumClientContractRevision
            || CurrentContractRevision
                < compatibility.MinimumClientContractRevision
            || CurrentContractRevision
                > compatibility.MaximumClientContractRevision)
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                $"Desktop IPC contract revision {CurrentContractRevision} is outside "
                    + $"the Service range {compatibility.MinimumClientContractRevision}-"
                    + $"{compatibility.MaximumClientContractRevision}",
                compatibilityEndpointAnswered: true);
        }

        if (string.IsNullOrWhiteSpace(compatibility.ServicePortableRootPath)
            || !Path.IsPathFullyQualified(compatibility.ServicePortableRootPath)
            || compatibility.ServiceInstanceId == Guid.Empty)
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                "the Service returned an invalid portable-root or instance identity",
                compatibilityEndpointAnswered: true);
        }

        // True only when the Service accepts exactly the current revision. Only then are root,
        // revision and instance ID attached to the exception, which
        // ShutdownIncompatibleServiceAsync needs for the replacement path.
        bool revisionThree = compatibility.MinimumClientContractRevision
                == CurrentContractRevision
            && compatibility.MaximumClientContractRevision
                == CurrentContractRevision;
        string? servicePortableRootPath = revisionThree
            ? compatibility.ServicePortableRootPath
            : null;
        int? serviceContractRevision = revisionThree
            ? CurrentContractRevision
            : null;
        Guid? serviceInstanceId = revisionThree
            ? compatibility.ServiceInstanceId
            : null;

        // Versions are normalized by PeldedexCompanionTrust.NormalizeVersion and compared
        // case-insensitively.
        if (!string.Equals(
                PeldedexCompanionTrust.NormalizeVersion(compatibility.ServiceVersion),
                PeldedexCompanionTrust.NormalizeVersion(_desktopVersion),
                StringComparison.OrdinalIgnoreCase))
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                "Desktop and Service versions differ",
                servicePortableRootPath: servicePortableRootPath,
                serviceContractRevision: serviceContractRevision,
                serviceInstanceId: serviceInstanceId,
                compatibilityEndpointAnswered: true);
        }

        // The null-forgiving operator relies on the non-whitespace check above. The portable-root
        // comparison runs only after the versions have matched.
        if (!PathsEqual(
            compatibility.ServicePortableRootPath!,
            _portableRoot))
        {
            ThrowCompatibilityFailure(
                compatibility.ServiceVersion,
                "Desktop and Service portable roots differ",
                servicePortableRootPath: servicePortableRootPath,
                serviceContractRevision: serviceContractRevision,
                serviceInstanceId: serviceInstanceId,
                compatibilityEndpointAnswered: true);
        }
    }

    /// <summary>
    /// Always throws. The optional identity fields default to null and endpoint-answered to false,
    /// the legacy case.
    /// </summary>
    private void ThrowCompatibilityFailure(
        string serviceVersion,
        string detail,
        Exception? innerException = null,
        string? servicePortableRootPath = null,
        int? serviceContractRevision = null,
        Guid? serviceInstanceId = null,
        bool compatibilityEndpointAnswered = false)
    {
        throw new PeldedexServiceCompatibilityException(
            _desktopVersion,
            serviceVersion,
            detail,
            innerException,
            servicePortableRootPath,
            serviceContractRevision,
            serviceInstanceId,
            compatibilityEndpointAnswered);
    }

    /// <summary>
    /// Covers broken or closed pipes, malformed or mismatched responses, EnsureSuccess rejections
    /// and JSON errors. Cancellation and PeldedexServiceRequestTimeoutException are not listed, so
    /// they propagate without probing.
    /// </summary>
    private static bool ShouldProbeLegacyService(Exception exception)
    {
        return exception is IOException or InvalidDataException
            or InvalidOperationException or JsonException;
    }

    private static async Task<PipeResponse> ExchangeCoreAsync(
        PipeRequest request,
        string portableRoot,
        CancellationToken cancellationToken)
    {
        // The timeout follows the wrapped operation, so an envelope carrying UpdateStart gets 15
        // minutes rather than the 5-second default.
        PipeOperation effectiveOperation = GetEffectiveOperation(request);
        TimeSpan operationTimeout = GetOperationTimeout(effectiveOperation);
        // CurrentUserOnly limits the connection to a pipe owned by the current user.
        // Identification lets the server identify this client but not impersonate it.
        NamedPipeClientStream pipe = new NamedPipeClientStream(
            ".",
            "Peldedex.Service.v1",
            PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly,
            TokenImpersonationLevel.Identification);
        try
        {
            using (var timeout = new CancellationTokenSource(operationTimeout))
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(
                       cancellationToken,
                       timeout.Token))
            {
                try
                {
                    await pipe.ConnectAsync(linked.Token);
                    // The server's identity is checked against the portable root before any
                    // request bytes are written.
                    ServicePipeServerIdentity.Verify(pipe, portableRoot);
                    await PipeJsonProtocol
                        .WriteRequestAsync(pipe, request, linked.Token);
                    var response = await PipeJsonProtocol
                        .ReadResponseAsync(pipe, linked.Token);
                    // A reply whose ID differs from the request's is rejected as
                    // InvalidDataException, which ShouldProbeLegacyService treats as a probe
                    // trigger.
                    if (response.RequestId != request.RequestId)
                    {
                        throw new InvalidDataException(
                            "Peldedex.Service returned a mismatched request ID.");
                    }

                    return response;
                }
                catch (OperationCanceledException exception)
                    when (timeout.IsCancellationRequested
                        && !cancellationToken.IsCancellationRequested)
                {
                    // Raised only when the per-operation timeout fired and the caller's own token
                    // was not cancelled; caller cancellation propagates as
                    // OperationCanceledException.
                    throw new PeldedexServiceRequestTimeoutException(
                        effectiveOperation,
                        operationTimeout,
                        exception);
                }
            }
        }
        finally
        {
            if (pipe is not null)
            {
                await pipe.DisposeAsync();
            }
        }
    }

    private static string GetDesktopVersion()
    {
        return typeof(PeldedexServiceClient).Assembly.GetName().Version?.ToString(3)
            ?? "unknown";
    }

    internal static TimeSpan GetOperationTimeout(PipeOperation operation)
    {
        // Operations not listed fall to the 5-second default. Update, migration and replacement
        // operations get up to 15 minutes.
        return operation switch
        {
            PipeOperation.UpdateRetry => TimeSpan.FromSeconds(45),
            PipeOperation.UpdateCheck => TimeSpan.FromSeconds(30),
            PipeOperation.UpdateStatus
                or PipeOperation.UpdateHistory => TimeSpan.FromSeconds(15),
            PipeOperation.UpdateStart
                or PipeOperation.UpdatePrepare
                or PipeOperation.ShutdownForReplacement =>
                TimeSpan.FromMinutes(15),
            PipeOperation.UpdateDownload
                or PipeOperation.UpdateVerify
                or PipeOperation.UpdateApply
                or PipeOperation.UpdateRollback
                or PipeOperation.BeginIsolation
                or PipeOperation.SaveLaunchProfile
                or PipeOperation.SetupRepair => TimeSpan.FromMinutes(5),
            PipeOperation.LaunchAccount
                or PipeOperation.StartAccountWithRoomKey
                or PipeOperation.SetWindowLayout
                or PipeOperation.SetWindowState
                or PipeOperation.CaptureAccountScreenshot
                or PipeOperation.AcknowledgeLaunchCredential
                or PipeOperation.RetargetPortableProfile
                or PipeOperation.StopAccount
                or PipeOperation.FocusAccountWindow
                or PipeOperation.RefreshAccountStatus
                or PipeOperation.ClearLaunchCredential => TimeSpan.FromSeconds(30),
            PipeOperation.CaptureCareerScreenshot => TimeSpan.FromSeconds(130),
            PipeOperation.CaptureRoomScreenshot => TimeSpan.FromSeconds(120),
            PipeOperation.CaptureAllScreenshot => TimeSpan.FromSeconds(160),
            PipeOperation.PrepareClipboard => TimeSpan.FromSeconds(15),
            PipeOperation.PrepareScreenshotLocation => TimeSpan.FromSeconds(15),
            PipeOperation.OpenScreenshotFolder => TimeSpan.FromSeconds(15),
            PipeOperation.RegisterFirewallHarness
                or PipeOperation.RemoveFirewallHarness => ElevatedHelperTiming
                    .FirewallServiceRequest,
            PipeOperation.SmokeTest => TimeSpan.FromSeconds(10),
            PipeOperation.QueryServiceHealth => TimeSpan.FromSeconds(10),
            PipeOperation.RepairChiakiConfiguration
                or PipeOperation.ConnectChiaki
                => TimeSpan.FromSeconds(30),
            PipeOperation.ResetChiakiConfiguration
                or PipeOperation.ImportChiakiConfiguration
                or PipeOperation.ExportChiakiConfiguration => TimeSpan.FromSeconds(35),
            PipeOperation.RepairPsPlusChooser => TimeSpan.FromSeconds(45),
            PipeOperation.RepairPsPlusInstallation => TimeSpan.FromSeconds(45),
            PipeOperation.MigratePortableRoot => TimeSpan.FromMinutes(15),
            PipeOperation.RestartService => TimeSpan.FromSeconds(30),
            PipeOperation.CollectDiagnostics => TimeSpan.FromMinutes(2),
            PipeOperation.PrepareOneDriveShortcut => TimeSpan.FromSeconds(20),
            PipeOperation.PrepareDesktopFolder
                or PipeOperation.AttachDesktopFolder => TimeSpan.FromSeconds(90),
            PipeOperation.DetachDesktopFolder => TimeSpan.FromSeconds(60),
            PipeOperation.FinalizeDesktopFolderDetachment => TimeSpan.FromSeconds(85),
            PipeOperation.QueryFolderProjectionState
                or PipeOperation.RepairFolderProjection => TimeSpan.FromSeconds(35),
            PipeOperation.InspectDesktopFolder
                or PipeOperation.ReportDesktopFolderReadiness
                or PipeOperation.InspectOneDriveShortcut
                or PipeOperation.RemoveOneDriveShortcut => TimeSpan.FromSeconds(20),
            PipeOperation.SelectPortableRoot => TimeSpan.FromSeconds(150),
            _ => TimeSpan.FromSeconds(5),
        };
    }

    internal static PipeOperation GetEffectiveOperation(PipeRequest request)
    {
        // Unwraps an ExecuteCompatible envelope so timeouts and timeout exceptions name the real
        // operation.
        return request.Operation == PipeOperation.ExecuteCompatible
            ? request.GetRequiredPayload<ExecuteCompatiblePayload>()
                .InnerOperation
            : request.Operation;
    }

    private static string NormalizePortableRoot(string portableRoot)
    {
        // Rejects null, empty and whitespace roots before the qualification check.
        ArgumentException.ThrowIfNullOrWhiteSpace(portableRoot);
        if (!Path.IsPathFullyQualified(portableRoot))
        {
            throw new ArgumentException(
                "The portable root must be fully qualified.",
                nameof(portableRoot));
        }

        // GetFullPath resolves segments such as "..", e.g. C:\A\..\Peldedex\ becomes C:\Peldedex.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(portableRoot));
    }

    private static bool PathsEqual(string left, string right)
    {
        // Both sides are canonicalized first, then compared case-insensitively, so C:\Peldedex\
        // equals c:\peldedex.
        return string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
    }

    private bool CompatibilityIdentityEquals(
        PeldedexServiceCompatibilityException expected,
        PipeCompatibilityResult current)
    {
        // Every check must hold. The instance ID, root and version must match the captured
        // identity, and the current answer must still report the exact schema and single-revision
        // range.
        return string.Equals(
                    PeldedexCompanionTrust.NormalizeVersion(expected.ServiceVersion),
                    PeldedexCompanionTrust.NormalizeVersion(current.ServiceVersion),
                    StringComparison.OrdinalIgnoreCase)
                && expected.ServiceContractRevision
                    == CurrentContractRevision
                && expected.ServiceInstanceId == current.ServiceInstanceId
                && expected.ServicePortableRootPath is not null
                && current.PipeSchemaVersion
                    == PipeSchemaVersion
                && current.MinimumClientContractRevision
                    == CurrentContractRevision
                && current.MaximumClientContractRevision
                    == CurrentContractRevision
                && PathsEqual(
                    expected.ServicePortableRootPath,
                    current.ServicePortableRootPath);
    }

    private static void EnsureSuccess(PipeResponse response)
    {
        if (!response.Success)
        {
            PipeError? error = response.Error;
            // Only this exact ShuttingDown message maps to the terminal exception. Other
            // ShuttingDown messages become InvalidOperationException.
            if (error?.Code == PipeErrorCode.ShuttingDown
                && error.Message
                    == "Peldedex.Service is shutting down and cannot begin another operation.")
            {
                throw new PeldedexServiceTerminalAdmissionClosedException();
            }

            throw new InvalidOperationException(
                response.Error?.Message ?? "Peldedex.Service rejected the operation.");
        }
    }
}

/// <summary>
/// Timeout raised by ExchangeCoreAsync, carrying the effective operation for the caller to report.
/// </summary>
internal sealed class PeldedexServiceRequestTimeoutException : TimeoutException
{
    internal PipeOperation Operation { get; }
}
