namespace Peldedex.Desktop;

/// <summary>Desktop-owned restore state for the main dashboard window.</summary>
internal sealed record DesktopWindowPlacement(
    int SchemaVersion,
    double Left,
    double Top,
    double Width,
    double Height,
    bool Maximized,
    bool Open = false);
