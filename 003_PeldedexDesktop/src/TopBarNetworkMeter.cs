/*
 * Turns host performance samples into the top bar's network download and upload text, its hover
 * text, and two sparkline point lists. Every member reads rates through Measured, which yields a
 * pair only when both receive and send rates are present, clamping negatives to zero.
 * SparklinePoints keeps the measured samples, sorts them by time, and keeps the minute ending at
 * the newest one. It then draws received traffic above the middle line and sent traffic below it,
 * both scaled to the busiest visible sample.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>Formats the desktop-local traffic hover and its rolling in/out lines.</summary>
internal static class TopBarNetworkMeter
{
    internal const string UnavailableToolTip = "Network traffic on this PC is not available yet.";
    internal const string ToolTipTemplate =
        "Network traffic on this PC's active adapters. Received ↓ {0} · Sent ↑ {1}. The lines show the last minute: received above the middle line, sent below it.";

    internal static readonly TimeSpan SparklineWindow = TimeSpan.FromSeconds(60);

    internal static string DownloadValue(HostPerformanceSample? current) =>
        PerformanceUnitFormatter.FormatByteRateAsBits(Measured(current)?.receive);

    internal static string UploadValue(HostPerformanceSample? current) =>
        PerformanceUnitFormatter.FormatByteRateAsBits(Measured(current)?.send);

    internal static string ToolTip(HostPerformanceSample? current)
    {
        // If either rate is missing, the hover shows the unavailable text rather than a
        // half-filled template.
        if (Measured(current) is not { } measured)
        {
            return UnavailableToolTip;
        }

        // InvariantCulture keeps formatting of the template independent of the user's locale.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            ToolTipTemplate,
            PerformanceUnitFormatter.FormatByteRateAsBits(measured.receive),
            PerformanceUnitFormatter.FormatByteRateAsBits(measured.send));
    }

    internal static (IReadOnlyList<Point> receive, IReadOnlyList<Point> send) SparklinePoints(
        IEnumerable<HostPerformanceSample> history,
        double width,
        double height)
    {
        var samples = (history ?? [])
            .Select(sample => (at: sample.SampledAtUtc, values: Measured(sample)))
            .Where(item => item.values is not null)
            .Select(item => (item.at, item.values!.Value.receive, item.values.Value.send))
            .OrderBy(item => item.at)
            .ToList();
        if (samples.Count == 0 || width <= 0 || height <= 0)
        {
            return ([], []);
        }

        // The window is anchored to the newest sample rather than DateTime.UtcNow: between polls the chart
        // freezes at its last frame instead of visibly sliding out from under the reader.
        var end = samples[^1].at;
        var start = end - SparklineWindow;
        var visible = samples.Where(item => item.at >= start).ToList();
        // A single point cannot form a line, so fewer than two visible samples draw nothing.
        if (visible.Count < 2)
        {
            return ([], []);
        }

        // The scale follows the busiest sample in the visible window, with a floor of one byte per second.
        var peak = Math.Max(1, visible.Max(item => Math.Max(item.receive, item.send)));
        var span = SparklineWindow.TotalSeconds;
        var middle = height / 2;
        // Leaves a 0.75 gap at the middle and a 0.75 margin at each edge; with height 20, middle
        // is 10 and reach is 8.5, so a peak receive lands at y 0.75 and a peak send at 19.25.
        var reach = Math.Max(0.0, middle - 0.75 - 0.75);
        // A sample 30 seconds after start on a 120-wide chart gets X = 30 / 60 × 120 = 60.
        double X(DateTimeOffset at) => Math.Round((at - start).TotalSeconds / span * width, 2);
        Point Receive((DateTimeOffset at, double receive, double send) item) => new Point(X(item.at), Math.Round(middle - 0.75 - item.receive / peak * reach, 2));
        Point Send((DateTimeOffset at, double receive, double send) item) => new Point(X(item.at), Math.Round(middle + 0.75 + item.send / peak * reach, 2));
        return (visible.Select(Receive).ToArray(), visible.Select(Send).ToArray());
    }

    private static (double receive, double send)? Measured(HostPerformanceSample? sample)
    {
        // Negative rates become zero so no point crosses the middle line.
        return sample is { NetworkReceiveBytesPerSecond: { } receive, NetworkSendBytesPerSecond: { } send }
            ? (Math.Max(0, receive), Math.Max(0, send))
            : null;
    }
}
