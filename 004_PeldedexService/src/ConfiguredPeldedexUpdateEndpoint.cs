/*
 * Builds the Peldedex update endpoint from the configured manifest URI and package base URI, and
 * keeps a display string for both success and failure.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Updates;

namespace Peldedex.Service;

/// <summary>Exact operator-configured Peldedex update endpoint.</summary>
internal sealed class ConfiguredPeldedexUpdateEndpoint : IPeldedexUpdateEndpoint
{
    internal const string InvalidDisplayUri = "Configured Peldedex update endpoint";

    public ConfiguredPeldedexUpdateEndpoint(OfficialEndpointOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        try
        {
            Value = PeldedexUpdateEndpoint.Create(
                options.PeldedexUpdateManifestUri, options.PeldedexUpdatePackageBaseUri);
            DisplayUri = Value.ManifestUri.AbsoluteUri;
        }
        catch (InvalidDataException)
        {
            // On InvalidDataException, Value stays null and the generic text replaces the rejected
            // URI. Other exception types propagate.
            DisplayUri = InvalidDisplayUri;
        }
    }
    public PeldedexUpdateEndpoint? Value { get; }
    public string DisplayUri { get; }
}
