using Peldedex.Core.Ipc;

namespace Peldedex.Web;

/// <summary>
/// Outcome of the server-wide player activity read.
/// </summary>
/// <param name="Report">The report, or an empty report when the read fails.</param>
/// <param name="Available">Whether the desktop returned a real report.</param>
internal sealed record WebPlayerActivityReadResult(
    PlayerActivityReportResult Report,
    bool Available);

/// <summary>
/// Reads the server-wide player activity through the pipe client.
/// </summary>
internal static class WebPlayerActivityReader
{
    /// <summary>
    /// Reads the full report from the desktop service.
    /// </summary>
    /// <param name="service">The configured pipe client.</param>
    /// <param name="cancellationToken">Request cancellation.</param>
    /// <param name="timeProvider">Clock for the empty fallback stamp.</param>
    internal static async Task<WebPlayerActivityReadResult> ReadAsync(
        PeldedexServiceClient service,
        CancellationToken cancellationToken,
        TimeProvider? timeProvider = null)
    {
        // This check must stay before the try, since ArgumentNullException is an ArgumentException
        // and the filter below would swallow a null client.
        ArgumentNullException.ThrowIfNull(service);

        try
        {
            PlayerActivityReportResult report = await service
                .SendAsync<PlayerActivityReportResult>(
                    PipeOperation.GetPlayerActivityReport,
                    cancellationToken)
                .ConfigureAwait(false);
            return new WebPlayerActivityReadResult(report, Available: true);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidDataException or
            InvalidOperationException or
            IOException or
            TimeoutException or
            UnauthorizedAccessException)
        {
            // Cancellation and unlisted exceptions still propagate. The fallback carries the
            // current time from the given or system clock, zero, and empty date and server lists,
            // and is flagged unavailable.
            PlayerActivityReportResult empty = new(
                (timeProvider ?? TimeProvider.System).GetUtcNow(),
                0,
                Array.Empty<PlayerActivityDate>(),
                Array.Empty<ServerPlayerActivityReport>());
            return new WebPlayerActivityReadResult(empty, Available: false);
        }
    }
}
