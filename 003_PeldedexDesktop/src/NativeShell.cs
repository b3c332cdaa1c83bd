/*
 * Tracks whether a scrolling log view should stay pinned to its bottom and keeps a scroll offset
 * across content replacement. Callers wrap each content change in BeginContentUpdate and
 * CompleteContentUpdate, and ObserveViewport ignores scroll reports in between.
 */
using System;

namespace Peldedex.Desktop;

internal sealed record NativeActivityMessagePresentation(string Summary, bool HasDetails);

internal sealed record NativeServerReadinessPresentation(
    string Label,
    string Detail,
    bool IsReady);

internal sealed class NativeLogViewportState
{
    private double _preservedOffset;

    internal bool IsFollowingTail { get; private set; }

    internal bool IsApplyingContentUpdate { get; private set; }

    internal void Open() =>
        IsFollowingTail = true;

    internal void Close()
    {
        IsFollowingTail = false;
        IsApplyingContentUpdate = false;
        _preservedOffset = 0;
    }

    internal void BeginContentUpdate(double verticalOffset)
    {
        IsApplyingContentUpdate = true;
        _preservedOffset = Math.Max(0, verticalOffset);
    }

    internal (bool FollowTail, double PreservedOffset) CompleteContentUpdate()
    {
        IsApplyingContentUpdate = false;
        return (IsFollowingTail, _preservedOffset);
    }

    internal void ObserveViewport(double verticalOffset, double maximumOffset)
    {
        // Scroll events raised by the content swap itself must not change tail-following.
        if (IsApplyingContentUpdate)
        {
            return;
        }

        // Example: with maximum 200 and offset 199.6 the gap is 0.4, within the 0.5 tolerance, so
        // following resumes; at offset 190 it stops.
        IsFollowingTail = Math.Max(0, maximumOffset) - Math.Max(0, verticalOffset) <= 0.5;
    }
}
