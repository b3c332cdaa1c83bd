using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;

namespace Peldedex.Web;

/// <summary>
/// Outcome of the Peldedex activity read.
/// </summary>
/// <param name="Report">The merged report, or an empty one when the read fails.</param>
/// <param name="Available">Whether the desktop returned a real report.</param>
internal sealed record WebPeldedexActivityReadResult(
    PeldedexActivityReportResult Report,
    bool Available);

/// <summary>
/// Reads the merged Peldedex activity through the pipe client
/// (<see cref="PipeOperation.PeldedexActivityReport" />). A read failure degrades
/// to an unavailable report instead of propagating, exactly as a failed
/// <see cref="WebPlayerActivityReader" /> read does.
/// </summary>
internal static class WebPeldedexActivityReader
{
    /// <summary>
    /// Reads the merged activity report from the desktop service.
    /// </summary>
    /// <param name="service">The configured pipe client.</param>
    /// <param name="cancellationToken">Request cancellation.</param>
    /// <param name="timeProvider">Clock for the empty fallback stamp.</param>
    internal static async Task<WebPeldedexActivityReadResult> ReadAsync(
        PeldedexServiceClient service,
        CancellationToken cancellationToken,
        TimeProvider? timeProvider = null)
    {
        // This check stays outside the try because ArgumentNullException derives from
        // ArgumentException and would otherwise become an unavailable report.
        ArgumentNullException.ThrowIfNull(service);

        try
        {
            PeldedexActivityReportResult report = await service
                .SendAsync<PeldedexActivityReportResult>(
                    PipeOperation.GetPeldedexActivity,
                    cancellationToken)
                .ConfigureAwait(false);
            return new WebPeldedexActivityReadResult(report, Available: true);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidDataException or
            InvalidOperationException or
            IOException or
            TimeoutException or
            UnauthorizedAccessException)
        {
            // Only the listed failures degrade. Cancellation (OperationCanceledException) and any
            // other exception still propagate. The empty report is stamped with the supplied
            // clock, or the system clock when none is given.
            PeldedexActivityReportResult empty = new(
                (timeProvider ?? TimeProvider.System).GetUtcNow(),
                Array.Empty<PeldedexActivityItem>());
            return new WebPeldedexActivityReadResult(empty, Available: false);
        }
    }
}
