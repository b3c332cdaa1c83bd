namespace Peldedex.Core.Packages;

/// <summary>
/// Normal is member zero, so an unset window state means Normal.
/// </summary>
public enum GameAdapterWindowState
{
    Normal,
    Minimized,
    /// <summary>Started normally; its window is minimized once it appears.</summary>
    MinimizeLate,
}
