namespace Peldedex.Desktop;

/// <summary>
/// One driver in the dashboard's router strip: what it shows, how it looks, and what it says to a
/// tool tip and a screen reader.
/// </summary>
internal sealed record RouterChip(
    string DriverId,
    string Name,
    string Glyph,
    RouterChipLook Look,
    string ToolTip,
    string AutomationName);

/// <summary>The router strip: its leading label and one chip per driver.</summary>
internal sealed record RouterStripPresentation(string Label, IReadOnlyList<RouterChip> Chips);
