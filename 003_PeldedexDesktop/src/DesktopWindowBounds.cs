namespace Peldedex.Desktop;

/// <summary>Window position and size.</summary>
internal sealed record DesktopWindowBounds(double Left, double Top, double Width, double Height);
