using System.Windows;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Desktop;

/// <summary>
/// How the dashboard window treats a text drop read off the clipboard, kept apart from the
/// window itself so the open, fill-only contract is tested without a UI thread.
/// </summary>
internal static class RemotePortalSetupDropRules
{
    internal const string FilledMessage = "Remote Portal details filled in. Choose Save & Test to connect.";

    internal const string BusyMessage =
        "Remote Portal details were not filled in: Peldedex is busy or its local engine is unavailable. Try again in a moment.";

    internal const string UnsupportedVersionMessage =
        "Remote Portal details were not filled in: they come from a newer Remote Portal than this Peldedex can read. " +
        "Update Peldedex, or copy the three values one at a time.";

    internal const string MalformedMessage =
        "Remote Portal details were not filled in: the text is incomplete or is not a Portal address, Site ID and API key Peldedex accepts. " +
        "Use the Portal's handle or Copy all again.";

    // Bounds the text cheaply before any parsing.
    private const int MaximumTextLength = 2_112;

    // Reads text off an OLE data object a drag already holds. The object is whatever source owns
    // the drag, so its formats and accessors are untrusted even though its transfer is settled.
    internal static RemotePortalSetupPayloadKind Read(IDataObject? data, out RemotePortalSetupDetails? details)
    {
        details = null;
        string? text;
        // Only COM, external and out-of-memory failures become a refusal here; any other exception
        // thrown by the data object still propagates to the caller.
        try
        {
            // UnicodeText is tried first, and plain Text only when it is absent or does not read
            // as a string. Data of any other type counts as no text.
            text = (data?.GetDataPresent(DataFormats.UnicodeText) == true ? data.GetData(DataFormats.UnicodeText) as string : null)
                   ?? (data?.GetDataPresent(DataFormats.Text) == true ? data.GetData(DataFormats.Text) as string : null);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                       or System.Runtime.InteropServices.ExternalException
                                       or OutOfMemoryException)
        {
            // A drag source can fail mid-handoff; refuse rather than let the drop crash the window.
            return RemotePortalSetupPayloadKind.NotAPayload;
        }

        return Classify(text, out details);
    }

    internal static RemotePortalSetupPayloadKind Classify(string? text, out RemotePortalSetupDetails? details)
    {
        details = null;
        // A drop with no text format lands here and is never parsed.
        if (text is null)
        {
            return RemotePortalSetupPayloadKind.NotAPayload;
        }

        // Text of exactly 2,112 characters still reaches the parser, while one character more is
        // judged by its head alone. The 64-character slice is always in range here because the
        // text is longer than the limit.
        if (text.Length > MaximumTextLength)
        {
            // Oversized text is called out only when it plainly starts with the payload's prefix.
            // The prefix is checked only at the head of the text, after leading whitespace, which
            // keeps this allocation-free and bounded for every large clipboard item.
            return text.AsSpan(0, 64).TrimStart().StartsWith(RemotePortalSetupPayload.Prefix, StringComparison.Ordinal)
                ? RemotePortalSetupPayloadKind.Malformed
                : RemotePortalSetupPayloadKind.NotAPayload;
        }

        return RemotePortalSetupPayload.Parse(text, out details);
    }

    /// <summary>
    /// The message to show when nothing was filled in, or null when the fill succeeded. A compact
    /// handle that arrived while an operation was in flight says so, because that is the one case
    /// where a retry would succeed and the generic wording would not say why.
    /// </summary>
    internal static string? Refusal(RemotePortalSetupPayloadKind kind, bool canFill) => kind switch
    {
        RemotePortalSetupPayloadKind.Valid => canFill ? null : BusyMessage,
        RemotePortalSetupPayloadKind.UnsupportedVersion => UnsupportedVersionMessage,
        _ => MalformedMessage
    };
}
