/*
 * Declares a source that produces a temperature capture for a given sample time.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace Peldedex.Service;

internal interface IWindowsTemperatureSource
{
    TemperatureCapture Read(DateTimeOffset sampledAtUtc);
}
