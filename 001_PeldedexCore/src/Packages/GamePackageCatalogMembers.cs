namespace Peldedex.Core.Packages;

/// <summary>One package the last catalog read refused, named for the owner, with why.</summary>
public sealed record GamePackageRefusalNotice(string PackageId, string DisplayName, string Message);

public sealed partial record GamePackageCatalogResult
{
    public IReadOnlyList<GamePackageRefusalNotice> PackageRefusals { get; init; } = [];

    public IReadOnlyList<string> ServerNamesInUse { get; init; } = [];
}

public sealed partial record GamePackageCatalogItem
{
    public bool HasArtwork { get; init; }

    public bool NextServerSharesGameFiles { get; init; }

    public string? SuggestedServerName { get; init; }
}
