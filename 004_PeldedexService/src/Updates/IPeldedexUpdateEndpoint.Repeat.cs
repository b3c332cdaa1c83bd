namespace Peldedex.Service.Updates;

using System.Diagnostics.CodeAnalysis;
using Peldedex.Core.Updates;

/// <summary>Service-owned test/repair seam for the immutable product-information URL. Normal catalog resolution is separate.</summary>
[ExcludeFromCodeCoverage(Justification = "Local machine data seam; validation and clearing are covered.")]
internal interface IPeldedexUpdateEndpoint
{
    PeldedexUpdateEndpoint Value { get; }
    /// <summary>
    /// DisplayUri is for showing to users; use Value for requests.
    /// </summary>
    string DisplayUri { get; }
}
