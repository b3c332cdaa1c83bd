/*
 * Holds two error texts for one server tile, the server's runtime cause and the cause from the
 * last user action, and merges them into one display message. An action error clears only through
 * a resolve call naming the same kind, or through a runtime update that reports a successful
 * lifecycle with no error state and no cause.
 */
namespace Peldedex.Desktop
{
    internal sealed class ServerTileErrorState
    {
        private ServerTileActionErrorKind _actionKind;

        internal string RuntimeCause
        {
            get;
            private set;
        } = string.Empty;

        internal string ActionCause
        {
            get;
            private set;
        } = string.Empty;

        internal void UpdateRuntimeCause(string cause, bool isErrorState = false, bool lifecycleSucceeded = false)
        {
            // A blank cause in error state gets a placeholder so the tile still shows text; a
            // blank cause otherwise clears the runtime text.
            RuntimeCause = !string.IsNullOrWhiteSpace(cause) ? cause.Trim() : isErrorState ? "Peldedex reports a server error, but its detailed cause is not available yet." : string.Empty;
            if (lifecycleSucceeded && !isErrorState && string.IsNullOrEmpty(RuntimeCause))
            {
                ResolveActionError(ServerTileActionErrorKind.Lifecycle);
            }
        }

        internal void ReportActionError(string cause, ServerTileActionErrorKind kind)
        {
            ActionCause = cause.Trim();
            _actionKind = kind;
        }

        internal void ResolveActionError(ServerTileActionErrorKind kind)
        {
            // A resolve for another kind leaves the stored action text in place.
            if (_actionKind == kind)
            {
                ActionCause = string.Empty;
            }
        }

        internal string Message
        {
            get
            {
                if (string.IsNullOrEmpty(RuntimeCause))
                {
                    return ActionCause;
                }

                // Identical texts show once; otherwise runtime comes first, e.g. "Crash" and
                // "Start failed" give "Crash", a blank line, then "Last action: Start failed".
                return string.IsNullOrEmpty(ActionCause) || string.Equals(RuntimeCause, ActionCause, StringComparison.Ordinal)
                    ? RuntimeCause
                    : RuntimeCause + "\n\nLast action: " + ActionCause;
            }
        }

        internal string NextStep => "Review this server's Details and recent log, or open Diagnostics. Resolve the reported cause, then retry the normal action. Other servers remain available.";
    }
}
