namespace Peldedex.Core.Ipc;

/// <summary>Private Web Access password status returned by Core.</summary>
/// <param name="State">Current banner state for the fixed private password reservations.</param>
public sealed record WebAccessPasswordStatusResult(WebAccessPasswordState State);
