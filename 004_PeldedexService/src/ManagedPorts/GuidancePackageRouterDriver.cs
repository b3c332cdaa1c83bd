using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Drives a router through a downloaded router package that gives guidance: the router is
/// recognised from its own page by <see cref="PackageManagedPortsRouterDriver"/> and never
/// signed in to, so detection passes no password.
/// </summary>
internal sealed class GuidancePackageRouterDriver : IManagedPortsRouterDriver
{
    private readonly PackageManagedPortsRouterDriver recogniser;

    internal GuidancePackageRouterDriver(PackageManagedPortsRouterDriver recogniser)
    {
        ArgumentNullException.ThrowIfNull(recogniser);

        // Only packages that carry guidance are accepted here.
        if (recogniser.Listing.Guidance is null)
        {
            throw new ArgumentException("The router package gives no guidance.", nameof(recogniser));
        }

        this.recogniser = recogniser;

        // Copies the recogniser's descriptor and changes only the authentication description.
        Descriptor = recogniser.Descriptor with { AuthenticationDescription = "Recognised from its own page; never signed in to (Peldedex router package)" };
    }

    internal RouterPackageListing Listing => recogniser.Listing;

    public ManagedPortsRouterDriverDescriptor Descriptor { get; }

    internal Task<bool> IdentifyAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken) =>
        recogniser.IdentifyAsync(configuration, cancellationToken);

    /// <summary>
    /// The password argument is ignored. An empty string is passed instead, so a configured
    /// password never reaches the router. The result names this driver rather than the recogniser.
    /// </summary>
    public async Task<ManagedPortsRouterDetection> DetectAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) =>
        (await recogniser.DetectAsync(configuration, string.Empty, cancellationToken).ConfigureAwait(false)) with { Driver = Descriptor };
}
