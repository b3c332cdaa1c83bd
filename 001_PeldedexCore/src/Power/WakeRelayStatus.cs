namespace Peldedex.Core.Power;

/// <summary>What the panel knows about the phone being able to wake this PC.</summary>
public sealed record WakeRelayStatus(
    bool Paired,
    DateTimeOffset? PairedAtUtc,
    bool PortalConnected,
    bool PortalSupportsWake,
    string? PortalVersion,
    bool PortalHasPairing,
    string? WakerName,
    int? WakerLastHeardSeconds,
    string? AdapterName,
    string? HardwareAddress,
    bool AdapterIsWireless,
    NetworkWakeState NetworkWake,
    bool DiscordWakeIncluded,
    bool DiscordWakeAvailable,
    string? Problem = null);
