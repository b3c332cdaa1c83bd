namespace Peldedex.Core.Persistence;

/// <summary>Persists whether Peldedex can open DeskGadgets management windows.</summary>
public sealed record DesktopGadgetsSettings
{
    /// <summary>Whether DeskGadgets management is enabled.</summary>
    public bool Enabled { get; init; }

    /// <summary>Explicit DeskGadgets.exe path chosen by the user.</summary>
    public string? TrustedDeskGadgetsPath { get; init; }

    /// <summary>Confirmed DeskGadgets path that differs from the default location.</summary>
    public string? DifferentDeskGadgetsPath { get; init; }
}
