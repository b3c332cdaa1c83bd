/*
 * Tracks unsaved edits with a counter, so a save or response counts only if nothing changed since
 * it was requested.
 */
namespace Peldedex.Desktop;

internal sealed class ManagedPortsEditorState
{
    internal bool IsDirty { get; private set; }

    internal long Revision { get; private set; }

    internal void MarkChanged()
    {
        IsDirty = true;
        Revision++;
    }

    /// <summary>
    /// A successful save also bumps Revision, so responses requested before it go stale: a save
    /// submitted at 3 moves Revision to 4.
    /// </summary>
    internal bool AcceptSaved(long submittedRevision)
    {
        if (submittedRevision != Revision)
        {
            return false;
        }

        IsDirty = false;
        Revision++;
        return true;
    }

    internal bool CanUseSavedRules(bool enabled) => enabled && !IsDirty;

    internal bool IsCurrentResponse(long requestedRevision) => requestedRevision == Revision;
}
