/*
 * The status record reports capture progress, staleness and clipping, leaving fields null when
 * absent; the image record pairs a capture id with JPEG bytes.
 */
namespace Peldedex.Core.ManagedPorts;

public sealed record ManagedPortsScreenshotStatus(
    Guid? CaptureId,
    DateTimeOffset? CapturedAtUtc,
    string? RouterAddress,
    bool IsCapturing,
    bool IsStale,
    string? Detail,
    bool IsClipped = false);

public sealed record ManagedPortsScreenshotImage(
    Guid CaptureId,
    byte[] JpegBytes)
{
    /// <summary>
    /// 512 × 1024 = 524,288 bytes.
    /// </summary>
    public const int MaximumImageBytes = 512 * 1024;
}
