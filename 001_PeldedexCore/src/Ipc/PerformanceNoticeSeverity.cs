/*
 * Severity of a performance notice, ordered Information, Warning, Critical.
 */
namespace Peldedex.Core.Ipc;

public enum PerformanceNoticeSeverity
{
    Information = 0,
    Warning = 1,
    Critical = 2
}
