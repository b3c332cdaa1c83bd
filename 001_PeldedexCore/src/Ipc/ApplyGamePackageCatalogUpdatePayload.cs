namespace Peldedex.Core.Ipc;

/// <summary>
/// Confirms application of game-package metadata presented by a prior update check.
/// </summary>
/// <param name="ExpectedUpdateToken">Opaque content digest returned as <see cref="Packages.GamePackageCatalogResult.ExpectedUpdateToken"/>.</param>
public sealed record ApplyGamePackageCatalogUpdatePayload(string ExpectedUpdateToken);
