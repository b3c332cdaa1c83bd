using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

/// <summary>Keeps the CPU and memory helper's formatting in one testable place.</summary>
internal static class TopBarUsageMeter
{
    /// <summary>The recent-history window the rolling usage chart draws — the last five minutes.</summary>
    internal static readonly TimeSpan HistoryWindow = TimeSpan.FromMinutes(5);

    internal const double WarningPercent = 80.0;
    internal const double BadPercent = 95.0;

    internal enum Level
    {
        Normal,
        Warning,
        Bad
    }

    internal static double? CpuPercent(HostPerformanceSample? sample)
    {
        return sample?.CpuPercent is { } percent
            ? Math.Clamp(percent, 0, 100)
            : null;
    }

    internal static double? MemoryPercent(HostPerformanceSample? sample)
    {
        // A total of zero or less would divide by zero, so it yields no value. Used memory is
        // total minus available, floored at zero. For example, 16 GiB total with 4 GiB available
        // gives 75.
        return sample is { TotalPhysicalMemoryBytes: > 0L and var total, AvailablePhysicalMemoryBytes: { } available }
            ? Math.Clamp((Math.Max(0L, total - available) * 100.0) / total, 0, 100)
            : null;
    }

    internal static string Value(double? percent)
    {
        return percent is { } value
            ? $"{value:0}%"
            : "—";
    }

    internal static Level LevelOf(double? percent)
    {
        // A null percent matches neither threshold and reads as Normal. Both thresholds are
        // inclusive, so exactly 95 is Bad.
        return percent switch
        {
            >= BadPercent => Level.Bad,
            >= WarningPercent => Level.Warning,
            _ => Level.Normal
        };
    }

    /// <summary>
    /// Builds one metric's rolling-history chart: the last 5 minutes of the metric from the shared history
    /// drawn as a Task-Manager-style area fill (top edge follows the data, filled down to the chart's bottom
    /// edge) rather than the bare polyline the sparkline uses — 5 minutes at this size needs the denser read.
    /// Every point's X is time-derived from the `HistoryWindow` anchored at the newest sample, the same way
    /// `TopBarNetworkMeter.SparklinePoints` derives its X, so a full 5 minutes of history always spans the chart's
    /// full width and the chart only slides at all once more than 5 minutes worth of samples exist. Returns no
    /// points — an empty chart — until at least two samples in the window have this metric.
    /// </summary>
    internal static IReadOnlyList<Point> AreaPoints(
        IEnumerable<HostPerformanceSample> history,
        Func<HostPerformanceSample, double?> percent,
        double width,
        double height)
    {
        var samples = (history ?? [])
            .Select(sample => (at: sample.SampledAtUtc, value: percent(sample)))
            .Where(item => item.value is not null)
            .Select(item => (item.at, value: item.value!.Value))
            .OrderBy(item => item.at)
            .ToList();
        if (samples.Count == 0 || width <= 0 || height <= 0)
        {
            return [];
        }

        // The window is anchored to the newest sample rather than DateTime.UtcNow, matching
        // `TopBarNetworkMeter.SparklinePoints`: between polls the chart freezes at its last frame instead of
        // visibly sliding out from under the reader.
        var end = samples[^1].at;
        var start = end - HistoryWindow;
        var visible = samples.Where(item => item.at >= start).ToList();
        if (visible.Count < 2)
        {
            return [];
        }

        var span = HistoryWindow.TotalSeconds;
        // A 300-second window on width 600 puts samples one second apart two units apart.
        double X(DateTimeOffset at) => Math.Round((at - start).TotalSeconds / span * width, 2);
        // Y is inverted so that 100% reaches the top edge: value 25 on height 40 sits at y 30.
        IEnumerable<Point> dataPoints = visible.Select(item => new Point(
            X(item.at),
            Math.Round(height - (item.value / 100.0) * height, 2)));

        // The fill closes along the bottom edge, going down from the first sample and ending at
        // X(end). X(end) always equals the width, because end is start plus the window.
        var points = new List<Point> { new(X(visible[0].at), height) };
        points.AddRange(dataPoints);
        points.Add(new Point(X(end), height));
        return points;
    }
}
