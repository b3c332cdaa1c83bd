namespace Peldedex.Desktop;

/// <summary>Exact arguments accepted by Peldedex Desktop before WPF starts.</summary>
internal sealed record DesktopCommandLine(bool PackagedStartupSmoke)
{
    /// <summary>Accepts an empty command line or the internal packaging-only smoke mode.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="arguments"/> is null.</exception>
    /// <exception cref="ArgumentException">The process was started with any unsupported argument.</exception>
    public static DesktopCommandLine Parse(IReadOnlyList<string> arguments)
    {
        // Only zero arguments or exactly one ordinal match of the smoke switch is accepted; any
        // other casing, extra argument or unknown switch throws.
        ArgumentNullException.ThrowIfNull(arguments);
        if (arguments.Count == 0) return new(false);
        if (arguments.Count == 1 && string.Equals(arguments[0], "--packaged-startup-smoke", StringComparison.Ordinal)) return new(true);
        throw new ArgumentException("Peldedex Desktop accepts only the exact packaged-startup smoke switch.");
    }
}
