/*
 * Shows a live host and server performance dashboard that reloads its data from the Peldedex
 * service every five seconds over the service client. Each refresh makes one
 * GetPerformanceDashboard request and passes the result to Render. Render turns the host sample,
 * history, server list, notices, processes, volumes and network interfaces into display strings
 * and brushes. It then rebuilds the observable collections that the window's lists and grids are
 * bound to. A single dispatcher timer drives the refreshes, and three flags coordinate it with the
 * pause button, the manual refresh button and window closing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Peldedex.Core.Ipc;
using Ipc = Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

public partial class LivePerformanceWindow : Window
{
    private readonly PeldedexServiceClient _client;
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Set while a dashboard request is in flight. Timer ticks, the refresh button and resuming can
    /// all start a refresh, and any call that arrives during one is dropped rather than queued.
    /// Because every caller and every await continuation runs on the dispatcher thread, a plain
    /// bool is enough.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Only the pause button toggles this. The Loaded handler reads it so that a pause made during
    /// the first refresh keeps the timer stopped.
    /// </summary>
    private bool _paused;
    /// <summary>
    /// Set by the Closed handler so that a first refresh finishing after the window closes does not
    /// restart the timer.
    /// </summary>
    private bool _closed;

    private readonly ObservableCollection<PerformanceServerView> _servers = [];
    private readonly ObservableCollection<LogicalProcessorView> _logicalProcessors = [];
    private readonly ObservableCollection<PerformanceNoticeView> _notices = [];
    private readonly ObservableCollection<TopProcessView> _topProcesses = [];
    private readonly ObservableCollection<StorageVolumeView> _storage = [];
    private readonly ObservableCollection<NetworkInterfaceView> _networks = [];

    internal LivePerformanceWindow(PeldedexServiceClient client)
    {
        InitializeComponent();
        NativeDialogPlacement.Attach(this);
        _client = client;

        // Each view collection is bound once here. Later refreshes only clear and refill these
        // same instances, so the bindings never need to be reassigned.
        ServerPerformanceItems.ItemsSource = _servers;
        LogicalProcessorItems.ItemsSource = _logicalProcessors;
        NoticesItems.ItemsSource = _notices;
        TopProcessesGrid.ItemsSource = _topProcesses;
        StorageGrid.ItemsSource = _storage;
        NetworkGrid.ItemsSource = _networks;

        // Ticks are posted at Background priority on this window's dispatcher. IsEnabled = false
        // keeps the timer idle until the Loaded handler has completed the first refresh.
        _timer = new DispatcherTimer(
            TimeSpan.FromSeconds(5),
            DispatcherPriority.Background,
            async (_, _) => await RefreshDashboardAsync(),
            Dispatcher)
        {
            IsEnabled = false
        };

        NativeWindowChrome.Attach(this);
        Loaded += async (_, _) =>
        {
            await RefreshDashboardAsync();
            // The first refresh is awaited, so the user may pause or close the window before it
            // returns. Both cases are checked so the timer starts only when the window is still
            // live and unpaused.
            if (!_paused && !_closed)
            {
                _timer.Start();
            }
        };
        Closed += (_, _) =>
        {
            _closed = true;
            _timer.Stop();
        };
    }

    private void PauseButton_Click(object sender, RoutedEventArgs e)
    {
        // Pausing stops only this window's timer and updates the status text. Resuming restarts
        // the timer and fires one refresh immediately without awaiting it, and that refresh's
        // result replaces the paused message.
        _paused = !_paused;
        PauseButton.Content = _paused ? "Resume" : "Pause";
        if (_paused)
        {
            _timer.Stop();
            RefreshStatusText.Text = "Display refresh paused. Peldedex.Service continues sampling every five seconds.";
        }
        else
        {
            _timer.Start();
            _ = RefreshDashboardAsync();
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshDashboardAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private async System.Threading.Tasks.Task RefreshDashboardAsync()
    {
        // Returning early means a click during an in-flight request does nothing. It does not
        // trigger a second round trip afterwards.
        if (_refreshing)
        {
            return;
        }

        _refreshing = true;
        try
        {
            var dashboard = await _client.SendAsync<Ipc.PerformanceDashboardResult>(Ipc.PipeOperation.GetPerformanceDashboard);
            Render(dashboard);
            // On success the status line shows the generation time in local time, for example
            // "2024-05-01 3:04:05 PM", alongside the interval and history length reported by the
            // service.
            RefreshStatusText.Text = $"Updated {dashboard.GeneratedAtUtc.ToLocalTime():yyyy-MM-dd h:mm:ss tt} · {dashboard.RefreshSeconds}-second shared samples · {dashboard.HistoryMinutes}-minute history";
        }
        catch (Exception exception)
        {
            // Any exception becomes a status message in the bad brush while the previous data
            // stays on screen. The next successful Render resets the colour to the muted brush.
            RefreshStatusText.Text = "Performance data is temporarily unavailable. Peldedex will retry without overlapping requests. " + exception.Message;
            RefreshStatusText.Foreground = (Brush)FindResource("BadBrush");
        }
        finally
        {
            // Cleared in finally so a failed request cannot leave refreshing permanently blocked.
            _refreshing = false;
        }
    }

    private void Render(Ipc.PerformanceDashboardResult dashboard)
    {
        RefreshStatusText.Foreground = (Brush)FindResource("MutedBrush");

        var host = dashboard.Host;
        var current = host.Current;
        CpuValueText.Text = FormatPercent(current?.CpuPercent);
        CpuDetailText.Text = current is null
            ? AvailabilityText(host.Sources.Cpu)
            : $"Hottest logical processor {FormatPercent(current.HottestLogicalProcessorPercent)} · " +
              $"frequency {FormatFrequency(current.CurrentProcessorFrequencyMegahertz, current.MaximumProcessorFrequencyMegahertz)}";

        // Used memory is computed only when both totals are present. A negative difference, when
        // available memory exceeds the total, is clamped to zero. For example, 16 GB total and 6
        // GB available gives 10 GB used.
        var usedMemoryBytes = current?.TotalPhysicalMemoryBytes is { } totalMemoryBytes &&
                               current.AvailablePhysicalMemoryBytes is { } availableMemoryBytes
            ? Math.Max(0L, totalMemoryBytes - availableMemoryBytes)
            : (long?)null;
        var memoryPercent = GetMemoryPercent(current);
        MemoryValueText.Text = FormatPercent(memoryPercent);
        MemoryDetailText.Text = usedMemoryBytes is null
            ? AvailabilityText(host.Sources.Memory)
            : $"{PerformanceUnitFormatter.FormatDataBytes(usedMemoryBytes)} used · {PerformanceUnitFormatter.FormatDataBytes(current.AvailablePhysicalMemoryBytes)} available · {PerformanceUnitFormatter.FormatDataBytes(current.TotalPhysicalMemoryBytes)} total";

        DiskValueText.Text = FormatPercent(current?.DiskBusyPercent);
        DiskDetailText.Text = AvailabilityText(host.Sources.DiskActivity);
        DiskLatencyValueText.Text = $"{FormatMilliseconds(current?.DiskAverageLatencyMilliseconds)} · queue {FormatNumber(current?.DiskQueueLength)}";
        DiskThroughputText.Text = $"Read {PerformanceUnitFormatter.FormatByteRateAsBits(current?.DiskReadBytesPerSecond)} · " +
                                  $"write {PerformanceUnitFormatter.FormatByteRateAsBits(current?.DiskWriteBytesPerSecond)}";

        // The headline network rate is either the full sum over all listed interfaces or
        // unavailable. It is never a partial total.
        var visibleNetworkRates = SumVisibleNetworkRates(dashboard.NetworkInterfaces);
        NetworkValueText.Text = $"↓ {PerformanceUnitFormatter.FormatByteRateAsBits(visibleNetworkRates.ReceiveBytesPerSecond)} · " +
                                $"↑ {PerformanceUnitFormatter.FormatByteRateAsBits(visibleNetworkRates.SendBytesPerSecond)}";
        NetworkDetailText.Text = dashboard.NetworkInterfaces.Count == 0
            ? AvailabilityText(host.Sources.Network)
            : $"{dashboard.NetworkInterfaces.Count} active routed physical Ethernet/Wi-Fi " +
              $"connection{(dashboard.NetworkInterfaces.Count == 1 ? string.Empty : "s")}";

        // "0.#" keeps at most one decimal, so 47.25 is shown as "47.3 °C" and 50 as "50 °C".
        TemperatureValueText.Text = current?.TemperatureCelsius is { } temperature
            ? $"{temperature:0.#} °C"
            : "Unavailable";
        TemperatureDetailText.Text = AvailabilityText(host.Sources.Temperature);
        HostUptimeValueText.Text = current is null ? "Unavailable" : FormatDuration(current.Uptime);
        HostIdentityText.Text = $"{host.ComputerName} · {host.OperatingSystem}";
        SamplingValueText.Text = $"{dashboard.RefreshSeconds} seconds";
        SourceSummaryText.Text = $"{host.LogicalProcessorCount} logical processors · history {dashboard.HistoryMinutes} minutes · " +
                                 $"temperature reliability {host.Sources.Temperature.Reliability}";

        // The three series and the label list are all projected from the same history sequence, so
        // point i of every series lines up with label i.
        var historySamples = host.History;
        HostHistoryChart.SetData(
        [
            new DsmChartSeries(
                "CPU %",
                (Brush)FindResource("AccentBrush"),
                [.. historySamples.Select(sample => sample.CpuPercent)]),
            new DsmChartSeries(
                "Memory %",
                (Brush)FindResource("GoodBrush"),
                [.. historySamples.Select(GetMemoryPercent)]),
            new DsmChartSeries(
                "Disk active %",
                (Brush)FindResource("WarningBrush"),
                [.. historySamples.Select(sample => sample.DiskBusyPercent)])
        ], [.. historySamples.Select(sample => sample.SampledAtUtc.ToLocalTime().ToString("h:mm:ss tt"))]);

        Replace(_servers, dashboard.Servers.Select(server =>
        {
            var sample = server.Current;
            // Each server gets its own brush built from its projected accent RGB. Freezing it
            // makes it unmodifiable, which avoids change tracking on a brush that is never
            // changed.
            var accent = new SolidColorBrush(GetPackageColor(server.AccentColor));
            accent.Freeze();
            var process = sample?.ProcessId is { } pid
                ? $"PID {pid} · uptime {FormatDuration(sample.Uptime)}"
                : "No managed process";
            var resources = $"CPU {FormatPercent(sample?.CpuPercent)} · memory {PerformanceUnitFormatter.FormatDataBytes(sample?.WorkingSetBytes)} · threads {sample?.ThreadCount?.ToString() ?? "—"}";
            var activity = $"Players {sample?.OnlinePlayers?.ToString() ?? "—"} · " +
                            $"evidence {(sample?.PlayersReliable == true ? "reliable" : "limited/unavailable")} · " +
                            $"world {server.WorldName ?? "—"}";
            return new PerformanceServerView(
                server.DisplayName,
                sample?.State.ToString() ?? "Unavailable",
                process,
                resources,
                activity,
                accent);
        }));

        // When there is no current host sample, the processor list is emptied instead of keeping
        // stale rows.
        Replace(_logicalProcessors, current?.LogicalProcessors.Select(processor => new LogicalProcessorView(
            $"Logical CPU {processor.ProcessorIndex}",
            FormatPercent(processor.CpuPercent),
            FormatFrequency(processor.CurrentFrequencyMegahertz, processor.MaximumFrequencyMegahertz))) ?? []);

        Replace(_notices, dashboard.Notices.Select(notice => new PerformanceNoticeView(
            notice.Metric,
            notice.Message,
            notice.Severity switch
            {
                Ipc.PerformanceNoticeSeverity.Critical => (Brush)FindResource("BadBrush"),
                Ipc.PerformanceNoticeSeverity.Warning => (Brush)FindResource("WarningBrush"),
                _ => (Brush)FindResource("AccentBrush")
            })));
        // The visibility check has to run after the notices collection is refilled so that it
        // reflects this refresh's count.
        NoticesCard.Visibility = _notices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        Replace(_topProcesses, dashboard.TopProcesses.Select(process => new TopProcessView(
            process.ProcessId,
            process.ProcessName,
            FormatPercent(process.CpuPercent),
            PerformanceUnitFormatter.FormatDataBytes(process.WorkingSetBytes),
            process.ThreadCount?.ToString() ?? "—",
            process.IsManagedServer ? "Yes" : "No")));

        Replace(_storage, dashboard.StorageVolumes.Select(volume =>
        {
            // Storage uses the same clamp-at-zero used-space rule as host memory. A missing total
            // or missing free value shows used space as unavailable.
            var used = volume.TotalBytes is { } total && volume.AvailableBytes is { } free
                ? Math.Max(0L, total - free)
                : (long?)null;
            return new StorageVolumeView(
                volume.Name,
                volume.DriveType,
                volume.IsReady ? "Ready" : "Unavailable",
                volume.FileSystem ?? "—",
                PerformanceUnitFormatter.FormatDataBytes(used),
                PerformanceUnitFormatter.FormatDataBytes(volume.AvailableBytes),
                PerformanceUnitFormatter.FormatDataBytes(volume.TotalBytes));
        }));

        Replace(_networks, dashboard.NetworkInterfaces.Select(network => new NetworkInterfaceView(
            string.IsNullOrWhiteSpace(network.Description) ? network.Name : $"{network.Name} · {network.Description}",
            network.InterfaceType,
            network.OperationalStatus,
            PerformanceUnitFormatter.FormatBitsPerSecond(network.SpeedBitsPerSecond),
            PerformanceUnitFormatter.FormatByteRateAsBits(network.ReceiveBytesPerSecond),
            PerformanceUnitFormatter.FormatByteRateAsBits(network.SendBytesPerSecond))));
    }

    private static double? GetMemoryPercent(Ipc.HostPerformanceSample? sample)
    {
        // The "is not > 0" pattern rejects both a null sample or total and a zero or negative
        // total, which keeps the division below from dividing by zero. For example, 16,000,000,000
        // total and 4,000,000,000 available gives 75. The clamp keeps odd inputs within 0 to 100.
        if (sample?.TotalPhysicalMemoryBytes is not > 0 ||
            sample.AvailablePhysicalMemoryBytes is not { } availableMemoryBytes)
        {
            return null;
        }

        var usedMemoryBytes = sample.TotalPhysicalMemoryBytes.Value - availableMemoryBytes;
        return Math.Clamp(usedMemoryBytes * 100d / sample.TotalPhysicalMemoryBytes.Value, 0d, 100d);
    }

    internal static (double? ReceiveBytesPerSecond, double? SendBytesPerSecond) SumVisibleNetworkRates(
        IReadOnlyList<Ipc.NetworkInterfaceSnapshot> networks)
    {
        ArgumentNullException.ThrowIfNull(networks);
        // Empty input, or a single interface missing either rate, yields (null, null) for both
        // directions. For example, receive rates of 1,000 and 2,500 B/s sum to 3,500 only if every
        // send rate is also present.
        if (networks.Count == 0 ||
            networks.Any(network => network.ReceiveBytesPerSecond is null) ||
            networks.Any(network => network.SendBytesPerSecond is null))
        {
            return (null, null);
        }

        return (
            networks.Sum(network => network.ReceiveBytesPerSecond!.Value),
            networks.Sum(network => network.SendBytesPerSecond!.Value));
    }

    private static void Replace<T>(ObservableCollection<T> collection, IEnumerable<T> values)
    {
        // The collection is rebuilt from scratch on every refresh, with a reset notification from
        // Clear followed by one add notification per item. Items are recreated rather than matched
        // against the old ones.
        collection.Clear();
        foreach (var value in values)
        {
            collection.Add(value);
        }
    }

    private static string AvailabilityText(Ipc.PerformanceMetricAvailability availability)
    {
        // Available sources show source, reliability and detail. Unavailable ones lead with
        // "Unavailable" and omit reliability.
        return availability.IsAvailable
            ? $"{availability.Source} · {availability.Reliability} · {availability.Detail}"
            : $"Unavailable · {availability.Source} · {availability.Detail}";
    }

    /// <summary>
    /// For example, 12.345 becomes "12.3%" and 40.0 becomes "40%". A null value reads "Unavailable"
    /// rather than a dash.
    /// </summary>
    private static string FormatPercent(double? value) => value is { } percent
        ? $"{percent:0.#}%"
        : "Unavailable";

    private static string FormatNumber(double? value) => value is { } number
        ? number.ToString("0.##")
        : "—";

    private static string FormatMilliseconds(double? value) => value is { } number
        ? $"{number:0.##} ms"
        : "—";

    /// <summary>
    /// A missing current frequency makes the whole value unavailable, even if a maximum is known.
    /// N0 adds culture group separators, for example "2,400 / 3,600 MHz".
    /// </summary>
    private static string FormatFrequency(int? current, int? maximum)
    {
        return current is null
            ? "Unavailable"
            : maximum is null
                ? $"{current:N0} MHz"
                : $"{current:N0} / {maximum:N0} MHz";
    }

    private static string FormatDuration(TimeSpan? value)
    {
        if (value is not { } duration)
        {
            return "—";
        }

        // For durations of a day or more, the days are shown separately and the hour field uses
        // Hours, so one day, two hours, three minutes and four seconds reads "1d 02:03:04".
        // Shorter spans use TotalHours, so five hours and seven minutes reads "05:07:00".
        return duration.TotalDays >= 1
            ? $"{(int)duration.TotalDays}d {duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}"
            : $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
    }

    private static Color GetPackageColor(string accentColor)
    {
        // The server's accent string goes through the shared presentation rules to get RGB bytes,
        // and the resulting colour is always fully opaque.
        var (red, green, blue) = NativePresentationRules.GetProjectedPackageAccentRgb(accentColor);
        return Color.FromRgb(red, green, blue);
    }

    /// <summary>
    /// These records hold preformatted strings and brushes for display. Any binding that refers to
    /// one of their property names by path depends on that name staying the same.
    /// </summary>
    private sealed record PerformanceServerView(
        string DisplayName,
        string State,
        string ProcessLine,
        string ResourceLine,
        string ActivityLine,
        Brush Accent);

    private sealed record LogicalProcessorView(
        string Name,
        string Usage,
        string Frequency);

    private sealed record PerformanceNoticeView(
        string Metric,
        string Message,
        Brush Accent);

    /// <summary>
    /// Unlike the other text columns, ProcessId stays numeric. Threads and Managed are already
    /// converted to "—" or "Yes"/"No" by Render.
    /// </summary>
    private sealed record TopProcessView(
        int ProcessId,
        string ProcessName,
        string Cpu,
        string Memory,
        string Threads,
        string Managed);

    /// <summary>
    /// Status is derived from IsReady, and the three size columns are already formatted. A missing
    /// value arrives as whatever the unit formatter returns for null.
    /// </summary>
    private sealed record StorageVolumeView(
        string Name,
        string DriveType,
        string Status,
        string FileSystem,
        string Used,
        string Free,
        string Total);

    /// <summary>
    /// Speed is formatted from bits per second, while Receive and Send are byte rates shown as
    /// bits.
    /// </summary>
    private sealed record NetworkInterfaceView(
        string Name,
        string Type,
        string Status,
        string Speed,
        string Receive,
        string Send);
}
