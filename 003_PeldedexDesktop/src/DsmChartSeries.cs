/*
 * Names one chart line, its legend and stroke brush, and nullable values.
 */
using System.Windows.Media;

namespace Peldedex.Desktop;

internal sealed record DsmChartSeries(string Name, Brush Brush, IReadOnlyList<double?> Values);
