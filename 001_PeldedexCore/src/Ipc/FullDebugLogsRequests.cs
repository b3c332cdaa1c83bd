using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>full debug logs setting result returned by Core.</summary>
/// <param name="Enabled">True when full debug logging is enabled.</param>
public sealed record FullDebugLogsSettingResult(bool Enabled);

/// <summary>Explicit request to change whether Core writes full debug logs.</summary>
/// <remarks>Enabling full logging may expose API keys, paths, and other sensitive diagnostics.</remarks>
/// <param name="Enabled">True to write full debug logs; false to write normal operational logs only.</param>
public sealed record SetFullDebugLogsPayload(
    [property: JsonRequired]
    bool Enabled);
