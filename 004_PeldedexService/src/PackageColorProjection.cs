using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// Converts a v1 or v2 profile into its accent color. Legacy v1 profiles use the
/// trusted package color. A v2 profile is resolved through the runtime profile
/// resolver; a missing resolver or any failure yields the neutral color.
/// </summary>
internal static class PackageColorProjection
{
    internal static string LegacyOrNeutral(ServerProfile profile)
    {
        // Only schema 1 takes the legacy path; any other version that reaches here gets neutral,
        // never a package lookup.
        if (profile.SchemaVersion != 1)
            return TrustedPackageColors.Neutral.CssHex;
        try
        {
            // Validate throws on an invalid profile, and the catch then yields neutral, so a
            // partly filled v1 profile never produces a colour.
            TrustedServerProfile.Validate(profile);
            var color = TrustedPackageColors.GetOrNeutral(profile.Package!.PackageId);
            return color.CssHex;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return TrustedPackageColors.Neutral.CssHex;
        }
    }

    internal static async Task<string> ResolveAsync(
        ServerProfile profile, GameAdapterRuntimeProfileResolver? resolver, CancellationToken cancellationToken)
    {
        // Checked up front because the non-async branches below would otherwise return normally
        // under a cancelled token.
        cancellationToken.ThrowIfCancellationRequested();
        if (profile.SchemaVersion != 2)
            return LegacyOrNeutral(profile);
        if (resolver is null)
            return TrustedPackageColors.Neutral.CssHex;
        try
        {
            var exact = await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
            return exact.AccentColor;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return TrustedPackageColors.Neutral.CssHex;
        }
    }
}
