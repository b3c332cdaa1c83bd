/*
 * Immutable record holding a schedule override's on/off flag and optional UTC times, serialized by
 * System.Text.Json under fixed property names.
 */
using System;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Only Enabled is required; constructing with just that leaves every timestamp null and AllNight
/// false.
/// </summary>
public sealed record RemotePortalScheduleOverrideSnapshot(
    [property: JsonPropertyName("Enabled")] bool Enabled,
    [property: JsonPropertyName("EnabledAtUtc")] DateTimeOffset? EnabledAtUtc = null,
    [property: JsonPropertyName("ExpiresAtUtc")] DateTimeOffset? ExpiresAtUtc = null,
    [property: JsonPropertyName("AllNight")] bool AllNight = false,
    [property: JsonPropertyName("DeferredSleepAtUtc")] DateTimeOffset? DeferredSleepAtUtc = null);
