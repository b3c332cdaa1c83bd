using System;
using System.Collections.Generic;

namespace Peldedex.Desktop;

/// <summary>
/// Which startup the caller asked for: the packaged-startup smoke or the ordinary user.
/// </summary>
internal sealed record DesktopCommandLine(bool PackagedStartupSmoke)
{
    /// <summary>
    /// Accepts no arguments or only the exact, solitary switch; anything else throws.
    /// </summary>
    public static DesktopCommandLine Parse(IReadOnlyList<string> arguments)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        // With no arguments, this is the ordinary user start.
        if (arguments.Count == 0)
        {
            return new DesktopCommandLine(false);
        }

        // The match is ordinal and case-sensitive. The switch alongside any other argument, or
        // given twice, falls through to the throw.
        if (arguments.Count == 1 && string.Equals(arguments[0], "--packaged-startup-smoke", StringComparison.Ordinal))
        {
            return new DesktopCommandLine(true);
        }

        throw new ArgumentException("Peldedex Desktop accepts only the exact packaged-startup smoke switch.");
    }
}
