/*
 * Supplies loopback endpoint addresses, refresh and feedback timings, and helpers that turn core
 * health and router data into brushes, glyphs and display records for the main window. It also
 * defines small display records and a scope object whose dispose callback runs at most once.
 */
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Shell;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using MessageBox = System.Windows.MessageBox;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Application = System.Windows.Application;
using Size = System.Windows.Size;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using System.Net.NetworkInformation;
using Peldedex.Core;

namespace Peldedex.Desktop;

public partial class MainWindow : Window
{
    private static readonly Uri LocalWebHealthUri = new("http://127.0.0.1:8080/api/health");
    private static readonly Uri LocalSatelliteStatusUri = new(new Uri("http://127.0.0.1:8080"), "/api/satellites/status");
    private static readonly TimeSpan TransientFeedbackLifetime = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan NormalRefreshInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// This is 2 seconds, faster than the 5-second normal interval.
    /// </summary>
    private static readonly TimeSpan SteamCmdInstallRefreshInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Copies the chip's identity, glyph and text fields, and takes its colours and opacity from
    /// the caller. UseInstead defaults to Collapsed.
    /// </summary>
    private static RouterChipEntry CreateRouterChip(RouterChip chip, Brush foreground, Brush background, Brush border, double opacity, Visibility useInstead = Visibility.Collapsed)
        => new(chip.DriverId, chip.Name, chip.Glyph, foreground, background, border, opacity, chip.ToolTip, chip.AutomationName, useInstead);
    /// <summary>
    /// Parses a colour string such as "#FF0000" into a new solid brush. A string the converter
    /// cannot parse throws.
    /// </summary>
    internal static Brush Brush(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// A signal that is not applicable always gets "—" and MutedBrush, whatever IsHealthy holds. An
    /// applicable one maps true to ✓/GoodBrush, false to ✕/BadBrush and null to ?/WarningBrush.
    /// FindResource throws if a brush key is missing.
    /// </summary>
    private HealthSignalEntry HealthSignal(ServerHealthEvidence item)
    {
        var name = item.Name;
        // Null means genuinely unknown; emit ? rather than a fake ✓.
        var icon = item.IsApplicable ? item.IsHealthy switch { true => "✓", false => "✕", _ => "?" } : "—";
        var detail = item.Detail;
        var brush = item.IsApplicable
            ? item.IsHealthy switch
            {
                true => (Brush)FindResource("GoodBrush"),
                false => (Brush)FindResource("BadBrush"),
                _ => (Brush)FindResource("WarningBrush")
            }
            : (Brush)FindResource("MutedBrush");
        return new HealthSignalEntry(name, icon, detail, brush);
    }

    private sealed record ScheduleOverrideSelection(int? DurationHours, bool AllNight);
    private sealed record RouterChipEntry(
        string DriverId,
        string Name,
        string Glyph,
        Brush Foreground,
        Brush Background,
        Brush Border,
        double Opacity,
        string ToolTip,
        string AutomationName,
        Visibility UseInstead);

    private sealed class WatchScope(Action onDispose) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            // Exchange returns the previous flag, so only the first Dispose call sees 0 and runs
            // the callback. Repeated or concurrent calls do nothing.
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                onDispose();
        }
    }

    private sealed record ExternalPortBadgePresentation(string Text, ExternalPortBadgeKind Kind, string HelpText);
}
