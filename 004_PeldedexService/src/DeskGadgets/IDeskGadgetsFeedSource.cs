namespace Peldedex.Service.DeskGadgets;

/// <summary>
/// Service-owned provider for the non-secret Desk Gadgets feed.
/// </summary>
internal interface IDeskGadgetsFeedSource
{
    /// <summary>
    /// May complete with null, so callers must handle a read that has no snapshot.
    /// </summary>
    Task<DeskGadgetsSnapshot?> ReadAsync(bool closing, CancellationToken cancellationToken);
}
