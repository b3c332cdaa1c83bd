/*
 * Record holding whether full debug logging is switched on.
 */
namespace Peldedex.Core.Persistence;

public sealed record FullDebugLogsSettings
{
    public bool Enabled { get; init; }
}
