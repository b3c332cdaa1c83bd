using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http.Features;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Web;

public partial class Program
{
    private static async Task<int> Main(string[] args)
    {
#if DEBUG
        if (args is [Peldedex.Core.WebUi.EmbeddedWebUiContractGenerator.ArgumentName, var contractOut])
        {
            return await Peldedex.Core.WebUi.EmbeddedWebUiContractGenerator.WriteAsync(contractOut);
        }
#endif
        var parsedOptions = ParseOptions(args);
        var logPath = parsedOptions.Paths.SafeLogPath("web-phase1d", ".log");
        using var traceListener = new TextWriterTraceListener(logPath);
        Trace.Listeners.Add(traceListener);
        Trace.AutoFlush = true;
        ApplicationExceptionBoundary.Handle(ex => Trace.WriteLine(ex));
        ApplicationExceptionBoundary.HandleUnobservedTask(ex => Trace.WriteLine(ex));

        if (args is ["--request", { Length: > 0 } requestOperation, { Length: > 0 } requestSubject, { Length: 32 } requestCallback])
        {
            return await WebUiPrivilegedRequest.RunAsync(parsedOptions.Paths, requestOperation, requestSubject, requestCallback);
        }

        var options = parsedOptions.Options;
        var host = Host.CreateDefaultBuilder(args)
            .ConfigureWebHostDefaults(builder => builder
                .UseContentRoot(parsedOptions.ContentRoot)
                .UseKestrel(kestrel =>
                {
                    kestrel.Limits.MaxRequestLineSize = 8 * 1024;
                    kestrel.Limits.MaxRequestHeaderCount = 64;
                    kestrel.Limits.MaxRequestBufferSize = 1024 * 1024;
                    kestrel.Limits.MaxRequestBodySize = 2 * 1024 * 1024;
                    kestrel.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
                })
                .ConfigureServices(services =>
                {
                    services.AddSingleton(parsedOptions.Paths);
                    services.AddPeldedexWebUi(parsedOptions.ContentRoot);
                })
                .Configure(app =>
                {
                    app.UseMiddleware<RequestSizeLimitMiddleware>();
                    app.UseMiddleware<AntiForgeryMiddleware>();
                    app.UseMiddleware<CloudflareAccessMiddleware>();
                    app.Use(WebUiRouter.CreateIndexMiddleware(parsedOptions.Paths, parsedOptions.ContentRoot));
                    app.UseStaticFiles();
                    app.UseRouting();
                    app.UseEndpoints(routes => ConfigureEndpoints(routes, options));
                    app.Run(context =>
                    {
                        context.Response.StatusCode = StatusCodes.Status404NotFound;
                        return Task.CompletedTask;
                    });
                })
                .UseUrls("http://127.0.0.1:0"))
            .Build();

        try
        {
            await host.StartAsync();
            var loopbackUrl = host.Services.GetRequiredService<IServer>().Features.GetRequiredFeature<IServerAddressesFeature>().Addresses
                .Select(value => SensitiveLoopbackUrl.TryCreate(value, parsedOptions.Paths)).OfType<SensitiveLoopbackUrl>().First();
            await File.WriteAllTextAsync(options.PortFile, $"{loopbackUrl.Port}\n");
            File.SetUnixFileMode(options.PortFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            Console.WriteLine(loopbackUrl.Url);
            while (true)
            {
                var line = await Console.In.ReadLineAsync();
                if (string.Equals(line, "stop", StringComparison.OrdinalIgnoreCase) ||
                    line is null)
                {
                    break;
                }
            }
            await host.StopAsync();
            return 0;
        }
        catch (Exception exception) when (ApplicationExceptionBoundary.IsExpected(exception))
        {
            Trace.WriteLine(exception);
            return 75;
        }
        catch (Exception exception) when (ApplicationExceptionBoundary.IsFatal(exception))
        {
            Trace.WriteLine(exception);
            return 70;
        }
        finally
        {
            Trace.Flush();
            Trace.Listeners.Remove(traceListener);
        }
    }

    internal static async Task<IResult> ExecuteSteamConsoleAsync(
        PeldedexServiceClient service,
        SteamConsolePayload payload,
        CancellationToken token)
    {
        try
        {
            var result = await service.SendAsync<SteamConsolePayload, SteamConsoleResult>(
                PipeOperation.SteamConsole,
                payload,
                token);
            return Results.Ok(new
            {
                success = true,
                available = result.Available,
                session = result.Available ? result.SessionId : (Guid?)null,
                running = result.Running,
                firstSequence = result.FirstSequence,
                lastSequence = result.LastSequence,
                lines = result.Lines
            });
        }
        catch (Exception exception) when (IsOperatorFailure(exception))
        {
            return WebApiOperatorFailure(exception);
        }
    }

    internal static void AllowImportedSettingsBody(HttpRequest request)
    {
        var feature = request.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (feature is not null && !feature.IsReadOnly)
        {
            feature.MaxRequestBodySize = 1024L * 1024L * 1024L;
        }
    }

    internal static void AllowSettingsPathBody(HttpRequest request)
    {
        var feature = request.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (feature is not null && !feature.IsReadOnly)
        {
            feature.MaxRequestBodySize = 1600 * 1024;
        }
    }

    internal static IResult SensitiveLocalCredentialUnavailable() =>
        Results.Json(new { success = false, message = "The restore phrase is shown and accepted only on the Peldedex PC itself (Peldedex Desktop, or Web Control opened on that PC). It never crosses the network." },
            statusCode: StatusCodes.Status403Forbidden);

    internal static void MarkSensitiveResponse(HttpContext context)
    {
        context.Response.Headers.CacheControl = "no-store";
        context.Response.Headers.Pragma = "no-cache";
    }

    internal static Guid NewIdempotencyToken(Guid? requested) =>
        requested is { } value && value != Guid.Empty ? value : Guid.NewGuid();

    internal static string ApplicationVersion() =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown";

    internal static async Task<IResult> ExecuteMutationAsync<T>(
        Func<Task<T>> call)
    {
        try
        {
            var result = await call();
            return Results.Ok(new { ok = true, message = "Applied.", result });
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or InvalidOperationException or IOException or HttpRequestException or TimeoutException or UnauthorizedAccessException)
        {
            return WebApiOperatorFailure(exception);
        }
    }

    internal static bool IsOperatorFailure(Exception exception) => exception is
        ArgumentException or InvalidDataException or InvalidOperationException or IOException or
        HttpRequestException or TimeoutException or UnauthorizedAccessException;

    internal static IResult WebApiOperatorFailure(Exception exception)
    {
        var value = WebApiPresentation.CreateOperatorFailure(exception);
        return Results.Json(
            value,
            statusCode: value.StatusCode);
    }

    internal static (string? Token, IReadOnlyList<string> Fields) ReadImportedSettingsIntent(HttpRequest request)
    {
        var tokenPresent = request.Headers.TryGetValue("X-Peldedex-Import-Settings-Token", out var tokenValues);
        var fieldsPresent = request.Headers.TryGetValue("X-Peldedex-Import-Settings", out var fieldValues);
        if (!tokenPresent && !fieldsPresent)
        {
            return (null, []);
        }
        if (!tokenPresent || !fieldsPresent || tokenValues.Count != 1 || fieldValues.Count != 1)
        {
            throw new InvalidDataException("Imported settings require one exact preview token and one explicit field list.");
        }
        var token = tokenValues[0];
        var rawFields = fieldValues[0];
        if (token is null || rawFields is null || rawFields.Length == 0)
        {
            throw new InvalidDataException("Imported settings require a non-empty preview token and field list.");
        }
        var fields = rawFields.Split(',');
        string[] allowed = ["server-name", "world-name", "password", "max-players", "use-direct-connection", "direct-connection-port"];
        if (token.Length != 64 || token.Any(character => !(character is >= '0' and <= '9' or >= 'A' and <= 'F')) ||
            fields.Length is < 1 or > 6 || fields.Any(string.IsNullOrEmpty) ||
            fields.Distinct(StringComparer.Ordinal).Count() != fields.Length ||
            fields.Any(field => !allowed.Contains(field, StringComparer.Ordinal)))
        {
            throw new InvalidDataException("The imported-settings preview token or field list is invalid.");
        }
        return (token, fields);
    }

    internal static async Task<IResult> CreateFileDownloadResultAsync(
        PeldedexPaths paths,
        FileDownloadDescriptor download,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(download.FileName) ||
            !string.Equals(Path.GetFileName(download.FileName), download.FileName, StringComparison.Ordinal) ||
            download.FileName.Any(char.IsControl) ||
            !download.FileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(download.ContentType, "application/zip", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(download.Sha256) ||
            download.Sha256.Length != 64 ||
            download.Sha256.Any(character => !Uri.IsHexDigit(character)) ||
            download.SizeBytes < 0)
        {
            throw new InvalidDataException("Peldedex Service returned an invalid download descriptor.");
        }
        var path = paths.ResolveRootRelative(download.PortableRelativePath);
        var file = new FileInfo(path);
        if (!file.Exists || file.Length != download.SizeBytes)
        {
            throw new IOException("The prepared diagnostic or backup download is no longer available.");
        }
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        try
        {
            var actual = await System.Security.Cryptography.SHA256.HashDataAsync(stream, cancellationToken);
            var expected = Convert.FromHexString(download.Sha256);
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(actual, expected))
            {
                throw new IOException("The prepared diagnostic or backup download changed before it could be served.");
            }
            stream.Position = 0;
            return Results.File(stream, download.ContentType, download.FileName, file.LastWriteTimeUtc, enableRangeProcessing: true);
        }
        catch
        {
            await stream.DisposeAsync();
            throw;
        }
    }

    internal static object ExternalConnectivity(ExternalConnectivityState state) =>
        ExternalConnectivityView.Create(state);
}
