namespace Peldedex.Desktop;

/// <summary>One row of an update-all batch.</summary>
internal sealed record UpdateAllItem(
    UpdateAllKind Kind,
    string Name,
    bool CanUpdate,
    ServerCardViewModel? Card = null);

/// <summary>The outcome of one portal update.</summary>
internal sealed record PortalUpdateOutcome(bool Updated, string Detail);
