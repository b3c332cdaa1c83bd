/*
 * Builds the fixed ledger of verification rows and optionally overlays author-supplied evidence
 * onto it. Every row starts as Not Verified. When evidence bytes are given, they are parsed
 * strictly, checked against the caller's input digest, and then validated row by row before being
 * merged in and marked as author-attested. Any rule violation throws SdkInputException with a
 * short code, which aborts the whole build.
 */
namespace Peldedex.GameAdapterSdk;

internal static class VerificationLedger
{
    /// <summary>
    /// Array order fixes the row IDs, so index 0 becomes V01 and the 22nd title becomes V22. The
    /// length also caps how many evidence rows are accepted.
    /// </summary>
    private static readonly string[] Titles =
    [
        "Signed Gallery, compatibility, Add and installed identity",
        "Official install, resource estimates, automatic library check/download/install/post-check and recovery",
        "Settings, RandomName/RandomPassword defaults, round-trip, unknown fields and secret isolation",
        "Start, approved Stop policy and saved-file preservation",
        "Current-run readiness and failure evidence",
        "World folder/ZIP import, export and file integrity",
        "Backup catalog, create, restore, safety backup and file integrity",
        "Ten-backup retention, writer exclusion and publication recovery",
        "Nightly backup of observed-running servers and retention",
        "Configured ports and executable-scoped Windows firewall",
        "Managed Ports conflicts, apply, takeover and refresh",
        "Remote Portal stopped tests and supported live queries",
        "Game-binary update and preservation",
        "Signed adapter-package update and profile preservation",
        "Operations Center notices, Portal updates, removed-game cleanup and durable Activity",
        "Native logging discovery, persistent diagnostics and retention",
        "Reliable player snapshots, events and history",
        "Discord commands, reports, heartbeat and authorization",
        "Reopen, adoption, maintenance and post-wake recovery",
        "Desktop, Local Web and Portal consistency and secrets",
        "Stopped permanent removal and recovery",
        "Source, artifacts, signatures, regressions and publication"
    ];

    internal static IReadOnlyList<LedgerRow> Build(string digest, byte[]? evidence)
    {
        // The "00" format pads the number, so index 8 yields "V09". Each default row has empty
        // evidence and is not operator-reviewed.
        var rows = Titles.Select((title, index) => new LedgerRow($"V{index + 1:00}", title, "Not Verified", "No input-bound author evidence supplied.", [], false, "NotVerified")).ToArray();
        if (evidence is null)
        {
            // With no evidence supplied, every row keeps its Not Verified default.
            return rows;
        }

        // The parse is given a limit of 65,536 bytes.
        var input = SdkCommand.ParseStrict<LedgerInput>(evidence, 64 * 1024);
        // Requiring the same digest binds the evidence to this exact input. Evidence produced for
        // other input, or carrying more rows than there are titles, is rejected.
        if (input.SchemaVersion != 1 || input.InputSha256 != digest || input.Rows is null ||
            input.Rows.Count > Titles.Length)
        {
            throw new SdkInputException("EvidenceBinding");
        }

        // Ordinal comparison means a repeated ID is rejected. "v01" counts as distinct from "V01"
        // but then fails the ID lookup below.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in input.Rows)
        {
            if (row is null || row.Id is null || !seen.Add(row.Id))
            {
                throw new SdkInputException("EvidenceRow");
            }

            var index = Array.FindIndex(rows, existing => existing.Id == row.Id);
            // An index of -1 means the ID is unknown. A Verified row needs one to eight valid
            // references. An NA row needs OperatorReviewed. Every row needs a reason of at most
            // 384 characters.
            if (index < 0 || row.Status is not "Verified" and not "Not Verified" and not "NA" and not "N/A" ||
                !PublicText(row.Reason, 384) || row.Evidence is null || row.Evidence.Count > 8 ||
                row.Evidence.Any(reference => !EvidenceReference(reference)) ||
                (row.Status == "Verified" && row.Evidence.Count == 0) ||
                ((row.Status is "NA" or "N/A") && !row.OperatorReviewed))
            {
                throw new SdkInputException("EvidenceRow");
            }

            // "N/A" is stored as "NA". Rows absent from the evidence keep their defaults.
            rows[index] = rows[index] with
            {
                Status = row.Status == "N/A" ? "NA" : row.Status,
                Reason = row.Reason,
                Evidence = row.Evidence.ToArray(),
                OperatorReviewed = row.OperatorReviewed,
                Assurance = "AuthorAttestedNotIndependentlyVerified"
            };
        }

        return rows;
    }

    /// <summary>
    /// Null, blank, over-length values and values with any control character, such as a newline,
    /// fail.
    /// </summary>
    private static bool PublicText(string? value, int maximum)
    {
        return !string.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl);
    }

    /// <summary>
    /// Accepts relative slash-separated paths of ASCII letters, digits, '-', '.' and '_'. For
    /// example, "logs/run-1.txt" passes, while "/x", "a\b", "C:x", "a//b" and "../x" fail.
    /// </summary>
    private static bool EvidenceReference(string? value)
    {
        return PublicText(value, 128) && value![0] is not '/' and not '\\' &&
            !value.Contains('\\') && !value.Contains(':') &&
            value.Split('/').All(part => part.Length > 0 && part is not "." and not ".." &&
                part.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'));
    }
}
