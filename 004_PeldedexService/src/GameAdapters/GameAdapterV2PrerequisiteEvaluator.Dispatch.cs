/*
 * Maps one declared prerequisite to its item result by kind. Root-relative files and both SteamCmd
 * client library kinds share one file check, and Windows system files get their own check. The two
 * Visual C++ kinds ask injected availability probes, and the XNA kind is read only for the
 * reviewed selection.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Service.Games;

namespace Peldedex.Service.GameAdapters;

internal sealed partial class GameAdapterV2PrerequisiteEvaluator
{
    /// <summary>
    /// One result per declared prerequisite, by kind. A kind this runtime does not evaluate, or an
    /// XNA requirement outside the reviewed official selection, is an invalid definition.
    /// </summary>
    private GameAdapterV2PrerequisiteItemResult EvaluateOne(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        GameAdapterPrerequisiteDefinition prerequisite,
        CancellationToken token)
    {
        // Cancellation is checked before this item is evaluated.
        token.ThrowIfCancellationRequested();
        // For XNA, a package or prerequisite outside the reviewed selection is invalid before
        // Windows is read; otherwise only ManagedAvailable counts as available and any other
        // reader state is unavailable. Any kind not listed here falls to InvalidItem.
        return prerequisite.Kind switch
        {
            GameAdapterPrerequisiteKind.RootRelativeFile
                or GameAdapterPrerequisiteKind.SteamCmdClientLibraries32
                or GameAdapterPrerequisiteKind.SteamCmdClientLibraries64 =>
                EvaluateRootRelativeFile(profile, package, prerequisite),
            GameAdapterPrerequisiteKind.WindowsSystemFile => EvaluateWindowsSystemFile(prerequisite),
            GameAdapterPrerequisiteKind.WindowsVisualCppX64 =>
                _visualCppX64Available() ? AvailableItem(prerequisite) : UnavailableItem(prerequisite),
            GameAdapterPrerequisiteKind.WindowsVisualCppX86 =>
                _visualCppX86Available() ? AvailableItem(prerequisite) : UnavailableItem(prerequisite),
            GameAdapterPrerequisiteKind.WindowsXnaFramework40X86 => !IsReviewedXnaSelection(package, prerequisite)
                ? InvalidItem()
                : TerrariaXnaAvailabilityReader.Read(token).State == TerrariaXnaAvailabilityState.ManagedAvailable
                    ? AvailableItem(prerequisite)
                    : UnavailableItem(prerequisite),
            _ => InvalidItem(),
        };
    }
}
