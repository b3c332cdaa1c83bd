/*
 * Turns a compiled adapter package's save declaration into a SaveProviderPresentation, or null
 * when the package declares nothing it can present. All roots must share one provider, and
 * StarRupture world sets are the only kind that may have several roots.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Backups;

internal static class SaveProviderPresentationFactory
{
    internal static SaveProviderPresentation? Create(CompiledGameAdapterPackageV2? compiled)
    {
        // A missing package, or a declaration with no roots, yields no presentation.
        if(compiled is null||compiled.Manifest.SaveData.Roots.Count==0)return null;
        var definition=compiled.Manifest.SaveData;
        // The presentation is only produced when at least one of backup, restore or import is
        // supported.
        if(!definition.SupportsBackup&&!definition.SupportsRestore&&!definition.SupportsImport)return null;
        var provider=definition.Roots[0].Provider;
        // Mixed providers across roots are not presentable, so the result is null.
        if(definition.Roots.Any(root=>root.Provider!=provider))return null;
        // StarRupture world sets take any number of roots and always pass true, then false, with
        // the session-slot kind.
        if(provider==GameAdapterSaveProviderKind.StarRuptureWorldSet)
        {
            return new(
                provider,
                true,
                false,
                "Zip",
                definition.RestoreKind,
                SaveProviderPresentationKind.SessionSlotWorldSet);
        }
        // Every other provider needs exactly one root.
        if(definition.Roots.Count!=1)return null;
        // For SignedPlanSaveData the second argument is false, and the third is true only when
        // import is supported and the manifest's minimum version is at least 0.9.120; "0.9.119"
        // gives false. Version.Parse throws on a malformed version string.
        return new SaveProviderPresentation(
            provider,
            provider!=GameAdapterSaveProviderKind.SignedPlanSaveData,
            provider!=GameAdapterSaveProviderKind.SignedPlanSaveData||
                (definition.SupportsImport&&
                    Version.Parse(compiled.Manifest.MinimumPeldedexVersion)>=new Version(0,9,120)),
            "Zip",
            definition.RestoreKind,
            provider==GameAdapterSaveProviderKind.SignedPlanSaveData
                ? SaveProviderPresentationKind.SignedPlanSaveData
                : SaveProviderPresentationKind.StandardWorlds);
    }
}
