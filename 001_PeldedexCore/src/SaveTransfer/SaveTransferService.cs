namespace Peldedex.Core.SaveTransfer;

/// <summary>The previewable outcome of an incoming save push.</summary>
/// <param name="Game">The matched client declaration; its Kind selects the concrete player's install contract.</param>
/// <param name="Manifest">The skeleton manifest from the pack, refreshed with the real bytes on commit.</param>
/// <param name="ZipPath">The uploaded zip's working path, passed along to the commit.</param>
/// <param name="Target">The concrete, exclusive save folder the pack would land in.</param>
/// <param name="FinalName">The pack's world name -- also its folder name.</param>
/// <param name="MovedAsidePaths">Existing real-save folders the commit would move aside (user data never deleted). Empty on a new folder.</param>
/// <param name="Warnings">Human-readable notes, e.g. mods in the pack with nothing installed to receive them.</param>
public sealed record SaveTransferPushPlan(
    ClientTransferDeclaration Game,
    SaveTransferManifest Manifest,
    string ZipPath,
    ResolvedSaveFolder Target,
    string FinalName,
    IReadOnlyList<string> MovedAsidePaths,
    IReadOnlyList<string> Warnings);

/// <summary>What a committed push actually did, for the receive dialog's final status.</summary>
/// <param name="WorldName">The pack's world name.</param>
/// <param name="TargetFolder">The folder the pack landed in.</param>
/// <param name="MovedAsideFolder">Where an overwritten real folder now lives, if the commit moved one aside; otherwise null.</param>
public sealed record SaveTransferPushResult(string WorldName, string TargetFolder, string? MovedAsideFolder);
