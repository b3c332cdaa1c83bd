namespace Peldedex.Core.SaveTransfer;

/// <summary>
/// What a Peldedex transfer zip holds: one world of one game, which way it travelled, and every
/// file with its size and SHA-256 digest.
/// </summary>
public sealed record SaveTransferManifest(
    int Format,
    string PackageId,
    string WorldName,
    SaveTransferDirection Direction,
    string? GameBuild,
    string? LeftBehindBuild,
    string? SaveSetSteamId64,
    string? WorldVariant,
    string ToolVersion,
    DateTimeOffset CreatedUtc,
    IReadOnlyList<SaveTransferFile> Files);

/// <summary>One file to put in a transfer zip: its '/'-separated path in the world, and where it is read from.</summary>
public sealed record SaveTransferSource(string RelativePath, string FullPath);
