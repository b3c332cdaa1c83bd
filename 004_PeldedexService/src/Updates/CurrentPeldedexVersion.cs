namespace Peldedex.Service.Updates;

/// <summary>
///     The Peldedex version compiled into this service assembly's metadata.
/// </summary>
internal interface ICurrentPeldedexVersion
{
    /// <summary>
    ///     Gets the three-part Peldedex version.
    /// </summary>
    Version Version { get; }
}

/// <summary>
///     Exposes the Peldedex version stamped at build time instead of
///     hard-coding it again in the service.
/// </summary>
internal sealed class CurrentPeldedexVersion : ICurrentPeldedexVersion
{
    private static Version Parse()
    {
        return Version.Parse(typeof(CurrentPeldedexVersion).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
    }

    public Version Version { get; } = Parse();
}
