/*
 * Immutable record that pairs a metric name with a severity and a message text.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Web;

internal sealed record WebPerformanceNotice(
    string Metric,
    PerformanceNoticeSeverity Severity,
    string Message);
