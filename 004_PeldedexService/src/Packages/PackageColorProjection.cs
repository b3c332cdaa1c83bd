/*
 * Gets a profile's accent color from the runtime resolver, falling back to the neutral color when
 * there is no resolver or resolution fails.
 */
using System.Globalization;using System.Text.RegularExpressions;
using Peldedex.Core.Packages;using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.Packages;

internal static class PackageColorProjection
{
    internal static async Task<string> ResolveAsync(
        Peldedex.Core.Configuration.ServerProfile profile,GameAdapterRuntimeProfileResolver? resolver,CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if(resolver is null) return TrustedPackageColors.Neutral.CssHex;
        // Cancellation is rethrown rather than turned into the neutral color.
        try{return (await resolver.ResolveAsync(profile,cancellationToken).ConfigureAwait(false)).AccentColor;}
        catch(Exception ex) when(ex is not OperationCanceledException)
        {return TrustedPackageColors.Neutral.CssHex;}
    }
}
