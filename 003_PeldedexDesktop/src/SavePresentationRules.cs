/*
 * Turns a save provider's presentation into the wording of the Backups and operation screens.
 * ResolvePresentationKind is the pivot: most label and instruction methods switch on it, and it
 * reads a StandardWorlds presentation from the SignedPlanSaveData provider as SignedPlanSaveData.
 * ResolveProvider and UsesGenericPresentation validate with PipeContractValidator first and turn
 * an InvalidDataException into "no provider" or "not generic". The label and instruction methods
 * do not validate.
 */
using System.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>
/// Stable wording contract between adapter identity and the generic Backups and
/// operation screens.  Core validates the presentation; this class deliberately
/// does not interpret native archive bytes.
/// </summary>
internal static class SavePresentationRules
{
    /// <summary>
    /// Used for signed-plan save data when the presentation supports directory import.
    /// </summary>
    internal const string NativePortableInstruction = "Stop the server before transferring save data. Choose a native save folder, a supported native-save ZIP, or a Peldedex export ZIP. The installed signed save plan controls file membership and world selection. Source files stay unchanged, and existing supported data receives a safety backup before publication. Server settings are not automatically imported.";
    /// <summary>
    /// Used for signed-plan save data without directory import; this text alone says only ZIP
    /// exports are accepted.
    /// </summary>
    internal const string PortableInstruction = "Use a Peldedex export ZIP with save/ at its root. Only files allowed by the installed signed save plan are transferred; directory import and individual world selection are not supported. Stop the server before backup, import or restore. Existing supported data receives a safety backup before publication.";

    internal static GameAdapterSaveProviderKind? ResolveProvider(
        SaveProviderPresentation? presentation, string legacyPackageId)
    {
        // A presentation that fails validation gives no provider.
        if (presentation is not null)
        {
            try
            {
                // Only InvalidDataException is caught here; any other exception from validation
                // propagates to the caller.
                PipeContractValidator.Validate(presentation);
                return presentation.Provider;
            }
            catch (InvalidDataException)
            {
                return null;
            }
        }

        // A missing presentation also gives no provider.
        return null;
    }

    internal static string WorldCount(int count, SaveProviderPresentation? presentation)
    {
        // Only an explicit false hides the number. A null presentation or a true flag shows it, so
        // 1234 reads "1,234" in cultures that group digits with commas.
        return presentation?.WorldCountsKnown == false
            ? "Not enumerated by this save provider"
            : count.ToString("N0");
    }

    internal static string RestoreDescription(SaveProviderPresentation? presentation)
    {
        // Only AtomicDirectorySwap gets the native description; every other kind, and a null
        // presentation, gets the generic one.
        return presentation?.RestoreKind == GameAdapterSaveRestoreKind.AtomicDirectorySwap
            ? ServerInventoryText.RestoreDescriptionNative
            : ServerInventoryText.RestoreDescriptionGeneric;
    }

    /// <summary>
    /// Every other combination passes PresentationKind through unchanged.
    /// </summary>
    internal static SaveProviderPresentationKind ResolvePresentationKind(SaveProviderPresentation presentation)
    {
        // A generic presentation from the built-in native provider reads as native save data.
        return presentation.PresentationKind == SaveProviderPresentationKind.StandardWorlds
            && presentation.Provider == GameAdapterSaveProviderKind.SignedPlanSaveData
                ? SaveProviderPresentationKind.SignedPlanSaveData
                : presentation.PresentationKind;
    }

    internal static bool UsesGenericPresentation(SaveProviderPresentation? presentation)
    {
        if (presentation is null)
        {
            return false;
        }

        try
        {
            PipeContractValidator.Validate(presentation);
            var kind = ResolvePresentationKind(presentation);
            // StandardWorlds from any other provider is not generic, so this returns false for it.
            return kind is SaveProviderPresentationKind.SignedPlanSaveData or SaveProviderPresentationKind.SessionSlotWorldSet;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    internal static string DataLabel(SaveProviderPresentation presentation, string gameDisplayName)
    {
        // Any kind other than the two named ones is labelled as world data.
        return ResolvePresentationKind(presentation) switch
        {
            SaveProviderPresentationKind.SignedPlanSaveData => gameDisplayName + " save data",
            SaveProviderPresentationKind.SessionSlotWorldSet => gameDisplayName + " session/save-slot world data",
            _ => gameDisplayName + " world data"
        };
    }

    internal static string CountLabel(SaveProviderPresentation presentation)
    {
        // Session sets always read "Sessions", whether or not counts are known. The other kinds
        // choose on WorldCountsKnown.
        return ResolvePresentationKind(presentation) == SaveProviderPresentationKind.SessionSlotWorldSet
            ? "Sessions"
            : presentation.WorldCountsKnown
                ? "Worlds"
                : "World count";
    }

    internal static string SelectionLabel(SaveProviderPresentation presentation)
    {
        return ResolvePresentationKind(presentation) == SaveProviderPresentationKind.SessionSlotWorldSet
            ? "Selected session / save slot"
            : "Selected world";
    }

    internal static string ImportInstruction(
        SaveProviderPresentation presentation, string gameDisplayName)
    {
        // Signed-plan data picks its instruction by directory-import support. Session sets
        // describe both the export and the native ZIP layout.
        return ResolvePresentationKind(presentation) switch
        {
            SaveProviderPresentationKind.SignedPlanSaveData =>
                presentation.SupportsDirectoryImport ? NativePortableInstruction : PortableInstruction,
            SaveProviderPresentationKind.SessionSlotWorldSet =>
                "Use a Peldedex " + gameDisplayName + " export, or a normal stopped-source ZIP containing one SaveGames session with matched .sav/.met save slots and optional SaveData.dat. Peldedex validates the native index, shows the selected session/save slot before import, creates a safety backup, and publishes only the stopped world-save set. Local server settings and credentials remain unchanged.",
            _ => "Use a reviewed Peldedex world export ZIP."
        };
    }

    internal static string RestoreInstruction(
        SaveProviderPresentation presentation, string gameDisplayName)
    {
        // For signed-plan data, the import instruction is followed by the restore description
        // chosen by RestoreKind.
        return ResolvePresentationKind(presentation) switch
        {
            SaveProviderPresentationKind.SignedPlanSaveData =>
                (presentation.SupportsDirectoryImport ? NativePortableInstruction : PortableInstruction)
                + " " + RestoreDescription(presentation),
            SaveProviderPresentationKind.SessionSlotWorldSet =>
                "Peldedex validates the complete " + gameDisplayName + " session/save-slot set, creates a catalogued safety backup when current world data exists, and replaces only the stopped native save roots through recoverable publication. Local server settings and credentials are never restored.",
            _ => RestoreDescription(presentation)
        };
    }

    internal static string ArchiveLayout(SaveProviderPresentation presentation)
    {
        // Session sets list two layouts: the export paths and the native SaveGames paths.
        if (ResolvePresentationKind(presentation) == SaveProviderPresentationKind.SessionSlotWorldSet)
        {
            return "Peldedex export:\nsave/worlds/<session>/<slot>.sav\nsave/metadata/<session>/<slot>.met\nsave/metadata/SaveData.dat (when present)\n\n"
                + "Normal stopped-source ZIP:\nSaved/SaveGames/<session>/<slot>.sav\nSaved/SaveGames/<session>/<slot>.met\nSaved/SaveGames/SaveData.dat (when present)";
        }

        // Without directory import, only the save folder layout of an export is described.
        return presentation.SupportsDirectoryImport
            ? "Peldedex export: peldedex-collection-v1.json and save/<declared files>\nNative folder or ZIP: complete selected stopped save-data directory"
            : "save/<files selected by the installed signed save plan>";
    }
}
