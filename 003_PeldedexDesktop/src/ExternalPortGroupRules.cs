/*
 * Turns a server's external port test status into display text and colour tones. Game is the entry
 * point: it builds one line per endpoint through Line, picks an overall label and tone through
 * Status, and gathers notes from endpoints that did not fail and grouped failure text from those
 * that did. Messages pass through Shorten first, so the notes, the failure groups and the filters
 * all compare the same trimmed text. Tones are mapped to brush resource keys only at the end,
 * through BrushKey.
 */
using System.Globalization;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Desktop;

internal static class ExternalPortGroupRules
{
    /// <summary>
    /// Shorten matches this prefix with an ordinal comparison and replaces any message that starts
    /// with it with VerifiedBeforeRunNote.
    /// </summary>
    internal const string VerifiedBeforeRunPrefix = "Verified before this server started.";
    internal const string VerifiedBeforeRunNote = "Running: verified before it started, tests again when it stops.";
    /// <summary>
    /// Note leaves this exact message out, so open ports add no repeated note.
    /// </summary>
    internal const string ReachableMessage = "Reachable from the internet.";

    internal const string Explanation =
        "Peldedex sends a one-use challenge to this PC's public address and waits for it to come back. " +
        "Open means the router forwards the port; joining from outside is the final test.";

    internal static string Intro(
        string? publicIpv4,
        ExternalPortTestRoute route = ExternalPortTestRoute.RemotePortal)
    {
        // Only the PeldedexCa route gets the outside-network wording; every other route is
        // described as the Remote Portal. A blank or whitespace address is left out of the
        // sentence.
        var context = route == ExternalPortTestRoute.PeldedexCa
            ? string.IsNullOrWhiteSpace(publicIpv4)
                ? "Tested from outside your network."
                : $"Tested from outside your network against {publicIpv4}."
            : string.IsNullOrWhiteSpace(publicIpv4)
                ? "Tested from your Remote Portal."
                : $"Tested from your Remote Portal against {publicIpv4}.";

        return $"{context} Open means the port is reachable from the internet; joining from outside is the final test.";
    }

    internal static ExternalPortGame Game(ServerExternalPortTestStatus test, DateTimeOffset now)
    {
        var title = string.IsNullOrWhiteSpace(test.ServerName) ? "—" : test.ServerName;
        // With no endpoints there is nothing to test, so the availability flag only decides
        // between "Not needed" and "Unavailable", and the reason text becomes the note.
        if (test.Endpoints.Count == 0)
        {
            var notNeeded = test.Availability == ExternalPortTestAvailability.NoFixedExternalPorts;
            return new ExternalPortGame(
                test.ProfileId,
                title,
                notNeeded ? "Not needed" : "Unavailable",
                ExternalPortTone.Muted,
                test.DisabledReason?.Trim() ?? string.Empty,
                string.Empty,
                Array.Empty<ExternalPortLine>());
        }

        var lines = test.Endpoints.Select(endpoint => Line(endpoint, now)).ToList();
        // The failed endpoints are collected once and passed both to Status as a count and to
        // FailureText.
        var failed = test.Endpoints.Where(endpoint => endpoint.Status == ExternalCheckStatus.Failed).ToList();
        var (label, tone) = Status(test, failed.Count);
        return new ExternalPortGame(
            test.ProfileId,
            title,
            label,
            tone,
            Note(test),
            FailureText(failed),
            lines);
    }

    internal static (string Label, ExternalPortTone Tone) Status(ServerExternalPortTestStatus test, int failed)
    {
        var total = test.Endpoints.Count;
        // The checks run in priority order: a running test hides earlier failures, and failures
        // outrank any open ports. For example, 2 failed out of 3 gives "2 of 3 failed", while a
        // single endpoint that failed gives just "Failed".
        if (test.TestInProgress)
            return ("Testing", ExternalPortTone.Accent);
        if (failed > 0)
            return (total == 1 ? "Failed" : $"{failed} of {total} failed", ExternalPortTone.Bad);
        // "Open" needs every endpoint to be Open; otherwise Stale comes before Unavailable, and
        // anything else counts as not tested.
        if (test.Endpoints.All(endpoint => endpoint.Status == ExternalCheckStatus.Open))
            return ("Open", ExternalPortTone.Good);
        if (test.Endpoints.Any(endpoint => endpoint.Status == ExternalCheckStatus.Stale))
            return ("Stale", ExternalPortTone.Warning);
        if (test.Endpoints.Any(endpoint => endpoint.Status == ExternalCheckStatus.Unavailable))
            return ("Unavailable", ExternalPortTone.Muted);
        return ("Not tested", ExternalPortTone.Warning);
    }

    internal static string Note(ServerExternalPortTestStatus test)
    {
        // Failed endpoints are skipped here because their messages already appear in FailureText.
        // Ordinal Distinct then joins identical shortened messages into one note.
        var notes = test.Endpoints
            .Where(endpoint => endpoint.Status != ExternalCheckStatus.Failed)
            .Select(endpoint => Shorten(endpoint.Message))
            .Where(message => message.Length > 0 && !string.Equals(message, ReachableMessage, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return string.Join(" ", notes);
    }

    internal static string FailureText(IReadOnlyList<ServerExternalPortTestEndpoint> failed)
    {
        // Failed endpoints that share a shortened message are grouped onto one line, for example
        // "TCP 7777, 27015: message". A blank message becomes "no reply.", and the lines are
        // separated by newlines.
        return string.Join(
            "\n",
            failed
                .GroupBy(endpoint => Shorten(endpoint.Message), StringComparer.Ordinal)
                .Select(group =>
                {
                    var targets = Targets(group);
                    return group.Key.Length == 0 ? $"{targets}: no reply." : $"{targets}: {group.Key}";
                }));
    }

    internal static ExternalPortLine Line(ServerExternalPortTestEndpoint endpoint, DateTimeOffset now)
    {
        var label = string.IsNullOrWhiteSpace(endpoint.DisplayName) ? "Port" : endpoint.DisplayName;
        var target = Target(endpoint.Protocol, endpoint.Port);
        // A missing check time shows "Not checked" rather than a time.
        var checkedAt = endpoint.CheckedAtUtc is { } instant ? Checked(instant, now) : "Not checked";
        return new ExternalPortLine(
            label,
            target,
            checkedAt,
            endpoint.Status == ExternalCheckStatus.Open ? null : PortStatus(endpoint.Status),
            PortTone(endpoint.Status),
            endpoint.Port);
    }

    internal static string Targets(IEnumerable<ServerExternalPortTestEndpoint> endpoints)
    {
        return string.Join(
            "; ",
            endpoints
                .GroupBy(endpoint => endpoint.Protocol)
                .Select(group =>
                    $"{group.Key.ToString().ToUpperInvariant()} {string.Join(", ", group.Select(endpoint => endpoint.Port).Distinct().Order().Select(port => port.ToString(CultureInfo.InvariantCulture)))}"));
    }

    internal static string Target(NetworkProtocol protocol, int port) =>
        $"{protocol.ToString().ToUpperInvariant()} {port.ToString(CultureInfo.InvariantCulture)}";

    internal static string Checked(DateTimeOffset checkedAtUtc, DateTimeOffset now)
    {
        var local = checkedAtUtc.ToLocalTime();
        // Both instants are changed to local time before their dates are compared, so "today"
        // follows the user's clock. A check from another day shows the month abbreviation and day
        // before the short time.
        return local.Date == now.ToLocalTime().Date
            ? local.ToString("t", CultureInfo.CurrentCulture)
            : $"{local.ToString("MMM d", CultureInfo.CurrentCulture)}, {local.ToString("t", CultureInfo.CurrentCulture)}";
    }

    internal static string PortStatus(ExternalCheckStatus status) => status switch
    {
        ExternalCheckStatus.Open => "Open",
        ExternalCheckStatus.Failed => "Failed",
        ExternalCheckStatus.Stale => "Stale",
        ExternalCheckStatus.Unavailable => "Unavailable",
        ExternalCheckStatus.NotApplicable => "Not needed",
        _ => "Not tested",
    };

    internal static ExternalPortTone PortTone(ExternalCheckStatus status) => status switch
    {
        ExternalCheckStatus.Open => ExternalPortTone.Good,
        ExternalCheckStatus.Failed => ExternalPortTone.Bad,
        ExternalCheckStatus.NotApplicable or ExternalCheckStatus.Unavailable => ExternalPortTone.Muted,
        _ => ExternalPortTone.Warning,
    };

    internal static string FailureBanner(IReadOnlyList<(string Server, ServerExternalPortTestEndpoint Endpoint)> failed) =>
        failed.Count switch
        {
            0 => string.Empty,
            1 => "1 port failed its external test.",
            _ => $"{failed.Count} ports failed their external test.",
        };

    internal static string BrushKey(ExternalPortTone tone) => tone switch
    {
        ExternalPortTone.Good => "GoodBrush",
        ExternalPortTone.Bad => "BadBrush",
        ExternalPortTone.Warning => "WarningBrush",
        ExternalPortTone.Accent => "AccentBrush",
        _ => "MutedBrush",
    };

    private static string Shorten(string? message)
    {
        // A null message becomes empty, which callers treat as "no message".
        var text = message?.Trim() ?? string.Empty;
        return text.StartsWith(VerifiedBeforeRunPrefix, StringComparison.Ordinal)
            ? VerifiedBeforeRunNote
            : text;
    }
}
