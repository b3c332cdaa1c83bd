/*
 * Immutable record of save-provider presentation options; omitted members default to a Zip
 * archive, a file-merging restore and standard-worlds presentation.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public sealed record SaveProviderPresentation(
	GameAdapterSaveProviderKind Provider,
	bool WorldCountsKnown,
	bool SupportsDirectoryImport,
	string ArchiveKind = "Zip",
	GameAdapterSaveRestoreKind RestoreKind = GameAdapterSaveRestoreKind.MergeFiles,
	SaveProviderPresentationKind PresentationKind = SaveProviderPresentationKind.StandardWorlds);
