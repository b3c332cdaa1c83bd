using System.Collections.Immutable;

namespace Peldedex.Service.GameAdapters;

/// <summary>The signer a Windows system prerequisite file was verified against.</summary>
internal sealed record GameAdapterV2SystemFileTrust(
    string PublisherOrganization,
    string SignerThumbprint);

/// <summary>One declared prerequisite and how it was found.</summary>
internal sealed record GameAdapterV2PrerequisiteItemResult(
    string Id,
    string DisplayName,
    GameAdapterV2PrerequisiteState State,
    string Message)
{
    public bool IsSatisfied => State == GameAdapterV2PrerequisiteState.Available;
}

/// <summary>Every declared prerequisite of a package; it is satisfied when each item is.</summary>
internal sealed record GameAdapterV2PrerequisiteEvaluation(
    ImmutableArray<GameAdapterV2PrerequisiteItemResult> Items)
{
    public bool IsSatisfied => Items.All(static item => item.IsSatisfied);
}
