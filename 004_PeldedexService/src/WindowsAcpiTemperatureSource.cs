/*
 * Reports the hottest ACPI thermal-zone temperature that Windows exposes through WMI, and caches
 * each result for thirty seconds. Read holds a lock and calls ReadCore only when nothing is cached
 * or the caller's timestamp is at least the refresh interval past the last read. ReadCore
 * late-binds the WMI scripting COM objects, converts each zone reading and releases every COM
 * object it acquired. The listed expected failures become an unavailable capture instead of an
 * exception.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Microsoft.Win32;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Service;

internal sealed class WindowsAcpiTemperatureSource : IWindowsTemperatureSource
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    private TemperatureCapture? _cached;
    private DateTimeOffset _lastReadUtc;

    public TemperatureCapture Read(DateTimeOffset sampledAtUtc)
    {
        lock (_gate)
        {
            // The interval is measured on caller-supplied timestamps, so a timestamp earlier than
            // the last read also returns the cached capture. An unavailable capture is cached just
            // like a real reading.
            if (_cached is not null && sampledAtUtc - _lastReadUtc < RefreshInterval)
                return _cached;

            _lastReadUtc = sampledAtUtc;
            _cached = ReadCore();
            return _cached;
        }
    }

    private static TemperatureCapture ReadCore()
    {
        if (!OperatingSystem.IsWindows())
            return Unavailable("ACPI temperature sampling is available only on Windows.");

        object? locator = null;
        object? services = null;
        object? zones = null;
        try
        {
            // The locator is created from its ProgID and driven through dynamic. Each COM object
            // is kept in an outer variable so that the finally block can release whatever was
            // acquired before an early return or exception.
            var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (locatorType is null) return Unavailable("Windows WMI scripting is unavailable.");
            locator = Activator.CreateInstance(locatorType);
            if (locator is null) return Unavailable("Windows could not initialize the local WMI provider.");
            dynamic dynamicLocator = locator;
            services = dynamicLocator.ConnectServer(".", @"root\WMI");
            dynamic dynamicServices = services!;
            zones = dynamicServices.ExecQuery("SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");

            var readings = new List<double>();
            foreach (object? zoneObject in (System.Collections.IEnumerable)zones!)
            {
                try
                {
                    dynamic zone = zoneObject!;
                    // CurrentTemperature is in tenths of a kelvin: a raw 3032 gives 303.2 − 273.15
                    // = 30.05 °C. Values outside the open range of −100 to 250 °C are dropped.
                    double rawTenths = Convert.ToDouble(zone.CurrentTemperature, System.Globalization.CultureInfo.InvariantCulture);
                    double celsius = rawTenths / 10.0 - 273.15;
                    if (celsius is > -100.0 and < 250.0) readings.Add(celsius);
                }
                finally { ReleaseComObject(zoneObject); }
            }

            if (readings.Count == 0)
                return Unavailable("The firmware did not expose an ACPI thermal-zone reading to Windows.");
            // With several zones the highest value is reported; for example, 30.05 and 41.2 yield
            // 41.2.
            return new(readings.Max(), new(
                true,
                "Windows WMI MSAcpi_ThermalZoneTemperature",
                PerformanceMetricReliability.Firmware,
                "Hottest firmware-exposed ACPI thermal zone. This is not guaranteed to be a CPU-core sensor and may update slowly."));
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or InvalidOperationException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or UnauthorizedAccessException)
        {
            return Unavailable($"Windows did not provide a readable ACPI thermal zone ({ex.GetType().Name}).");
        }
        finally
        {
            // Objects are released in the reverse order of their creation. ReleaseComObject
            // ignores null, so objects that were never created need no special handling.
            ReleaseComObject(zones); ReleaseComObject(services); ReleaseComObject(locator);
        }
    }

    private static TemperatureCapture Unavailable(string detail) => new(
        null,
        new(false, "Windows WMI MSAcpi_ThermalZoneTemperature", PerformanceMetricReliability.Unavailable, detail));

    private static void ReleaseComObject(object? value)
    {
        // FinalReleaseComObject drops the wrapper's reference count to zero. An
        // InvalidComObjectException, raised for a wrapper that is already separated, is swallowed.
        if (value is null || !Marshal.IsComObject(value))
            return;
        try { Marshal.FinalReleaseComObject(value); }
        catch (InvalidComObjectException) { }
    }
}
