namespace Peldedex.Core.Activity;

/// <summary>A request for one page of the activity history, newest first.</summary>
public sealed record PeldedexActivityHistoryPagePayload(int PageIndex = 0, bool IncludeRunning = true);
