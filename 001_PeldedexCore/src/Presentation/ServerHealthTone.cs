/*
 * Display tone for a server's health: neutral, good, warning, bad or recovering.
 */
namespace Peldedex.Core.Presentation;

public enum ServerHealthTone
{
    Neutral,
    Good,
    Warning,
    Bad,
    Recovering
}
