namespace Peldedex.Service.RemotePortal;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Null means no adapter was read; the flag reports whether sleep wake was proven.
/// </summary>
internal interface IWakeAdapterReader
{
    /// <summary>Returns network-wake power/disabled flags; false when unavailable or a wake-armed configuration cannot be proven sleep-enabled, never guessed.</summary>
    (string Name, string Description, string HardwareAddress, bool IsWireless)? Read();
}
