/*
 * Decides whether pages fetched from a router belong to the supported Arcadyan NH20A port-mapping
 * firmware. Evaluate runs its checks in a fixed order and returns at the first that fails: sign-in
 * redirect, missing pages, another firmware's markers, missing page-structure markers, a
 * port-mapping script the table parser rejects, and missing model or firmware lines. Only a
 * declared model found in the accepted list yields Match; any other yields Unsupported.
 */
using System.Text.RegularExpressions;

namespace Peldedex.Service;

internal static partial class ArcadyanNh20aFingerprint
{
    internal const string SupportedModel = "NH20A";

    /// <summary>
    /// The line may hold nothing but the assignment, and the value is 1–32 characters with no quote
    /// or backslash; Multiline anchors ^ and $ at each line, so a line reading var
    /// hardware_model="NH20A"; puts NH20A in group v.
    /// </summary>
    [GeneratedRegex("^\\s*var hardware_model=\"(?<v>[^\"\\\\]{1,32})\";\\s*$", RegexOptions.Multiline)]
    private static partial Regex ModelLine();
    /// <summary>
    /// Same shape as the model pattern, allowing up to 48 characters for the firmware value.
    /// </summary>
    [GeneratedRegex("^\\s*var runtime_code_version=\"(?<v>[^\"\\\\]{1,48})\";\\s*$", RegexOptions.Multiline)]
    private static partial Regex FirmwareLine();

    private static readonly string[] PortMapPageMarkers =
    [
        "var CGIs=[\"nat_port_map\"]", "js/jquery.arctransform.js", "cmd:subFormNATPortMapping",
        "cmdparam:\"forwarding_mod\"", "id=\"id_table_port_mapping\"",
        "JumpURL(\"nat_port_map_edit.htm?isAdd=0&entry=\"+_index)"
    ];
    /// <summary>
    /// Searched in both the port-mapping page and the status script; one hit is enough to reject.
    /// </summary>
    private static readonly string[] ForeignFirmwareMarkers = ["DD-WRT", "dd-wrt", "Management.asp", "ForwardSpec.asp", "applyuser.cgi"];

    internal static RouterFingerprintResult Evaluate(ArcadyanNh20aEvidence evidence, IReadOnlyList<string>? acceptedModels = null)
    {
        if (evidence.FinalPath.Equals("/login.htm", StringComparison.OrdinalIgnoreCase))
            return new RouterFingerprintResult(RouterFingerprintOutcome.AuthenticationRequired, "The router redirected to its sign-in page; the session is not authenticated.");
        if (evidence.PortMapPage is null || evidence.PortMapScript is null || evidence.RouterStatusScript is null)
            return new RouterFingerprintResult(RouterFingerprintOutcome.NoMatch, "Required NH20A pages were not served.");
        // Turning CRLF into LF leaves the status script with bare \n line breaks for the per-line
        // anchors below.
        var scriptText = evidence.RouterStatusScript.Replace("\r\n", "\n", StringComparison.Ordinal);
        var firmwareText = evidence.PortMapPage + scriptText;
        if (ForeignFirmwareMarkers.Any(marker => firmwareText.Contains(marker, StringComparison.Ordinal)))
            return new RouterFingerprintResult(RouterFingerprintOutcome.NoMatch, "Another firmware's markers are present.");
        if (!PortMapPageMarkers.All(marker => evidence.PortMapPage.Contains(marker, StringComparison.Ordinal)))
            return new RouterFingerprintResult(RouterFingerprintOutcome.NoMatch, "The Arcadyan port-mapping page structure was not found.");
        // Parsing serves only as a schema check: the parsed table is discarded, and only
        // InvalidDataException becomes NoMatch.
        try { ArcadyanPortMapTable.Parse(evidence.PortMapScript); }
        catch (InvalidDataException exception)
        {
            return new RouterFingerprintResult(RouterFingerprintOutcome.NoMatch,
                $"The port-mapping data did not match the supported native schema: {exception.Message}");
        }
        var modelMatch = ModelLine().Match(scriptText);
        var firmwareMatch = FirmwareLine().Match(scriptText);
        if (!modelMatch.Success || !firmwareMatch.Success)
            return new RouterFingerprintResult(RouterFingerprintOutcome.NoMatch, "The router status data did not declare a model and firmware.");
        // A null list accepts only NH20A; the match is exact and case-sensitive, and the firmware
        // value is reported but never checked.
        if (!(acceptedModels ?? [SupportedModel]).Contains(modelMatch.Groups["v"].Value))
            return new RouterFingerprintResult(RouterFingerprintOutcome.Unsupported,
                "Arcadyan port-mapping family detected, but this model/firmware has not been verified. Writes stay disabled.");
        return new RouterFingerprintResult(RouterFingerprintOutcome.Match,
            $"Arcadyan {modelMatch.Groups["v"].Value} firmware {firmwareMatch.Groups["v"].Value} port-mapping table identified.");
    }
}
