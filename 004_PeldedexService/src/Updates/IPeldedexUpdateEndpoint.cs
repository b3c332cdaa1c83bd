using Peldedex.Core.Configuration;
using Peldedex.Core.Edition;
using Peldedex.Core.Updates;

namespace Peldedex.Service.Updates;

/// <summary>
///     Supplies the official Peldedex update endpoint.
/// </summary>
internal interface IPeldedexUpdateEndpoint
{
    /// <summary>
    ///     Gets the resolved update endpoint.
    /// </summary>
    PeldedexUpdateEndpoint Value { get; }

    /// <summary>
    ///     Gets the health-report display value; normally the manifest URI.
    /// </summary>
    string DisplayUri { get; }
}

/// <summary>
///     Adapts the configured official endpoint options to the Peldedex
///     update service. An endpoint the resolver rejects leaves no value and
///     is shown by a fixed display text instead.
/// </summary>
internal sealed class ConfiguredPeldedexUpdateEndpoint : IPeldedexUpdateEndpoint
{
    /// <summary>
    ///     Health-report text shown when the configured endpoint was rejected.
    /// </summary>
    internal const string InvalidDisplayUri = "Configured Peldedex update endpoint";

    /// <summary>
    /// The licence requirement comes from the build rather than from the options.
    /// </summary>
    public ConfiguredPeldedexUpdateEndpoint(OfficialEndpointOptions options)
        : this(options, PeldedexBuild.LicenceRequired)
    {
    }

    /// <summary>
    ///     Resolves the same options as the public constructor under a given
    ///     licence requirement.
    /// </summary>
    internal ConfiguredPeldedexUpdateEndpoint(OfficialEndpointOptions options, bool licenceRequired)
    {
        // Null options throw here. Only InvalidDataException from the resolver is caught below,
        // and any other exception escapes the constructor.
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            Value = PeldedexUpdateEndpoint.ForBuild(
                options.PeldedexUpdateManifestUri,
                options.PeldedexUpdatePackageBaseUri,
                licenceRequired);
            // DisplayUri takes the manifest URI only after ForBuild succeeds, so rejected
            // configured text is never shown.
            DisplayUri = Value.ManifestUri.AbsoluteUri;
        }
        catch (InvalidDataException)
        {
            // A rejected endpoint leaves Value at its default, and only this fixed text reports
            // it.
            DisplayUri = InvalidDisplayUri;
        }
    }

    public PeldedexUpdateEndpoint Value { get; }

    public string DisplayUri { get; }
}
