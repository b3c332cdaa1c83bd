/*
 * Reads, checks and writes router packages, and builds and checks the listings that commit to
 * them. Parse caps the size, deserializes with strict options and runs Validate. Validate's
 * ValidateCore checks identity and evidence, the session, detection, the port-forward and
 * reservation tables, then the request shapes each session kind demands. Each broken rule leaves
 * through Require as an InvalidDataException. Serialize and the listing methods validate before
 * producing output, and ParseListed ties bytes to a listing by length, SHA-256 and a byte-for-byte
 * comparison of the rebuilt listing. Compiled row patterns are shared through a bounded
 * process-wide cache.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Reads a router package and refuses anything that is not one: the format, every character of it, and
/// the rules that keep a package to talking to the router it says it talks to.
/// </summary>
/// <remarks>
/// A package is bytes the person importing it did not write, so everything here is deliberately strict.
/// Names are compared ordinally, request paths are plain paths, headers cannot replace Host, Cookie,
/// Content-Length or connection handling, and templates use only the tokens each request may use.
/// </remarks>
public static partial class RouterPackageCodec
{
    /// <summary>A package loads within 32 KiB.</summary>
    public const int MaximumBytes = 32_768;
    /// <summary>A delay never waits longer than half a minute.</summary>
    public const int MaximumWaitMilliseconds = 30_000;
    /// <summary>A request gives up after at least a second and at most two minutes.</summary>
    public const int MaximumTimeoutMilliseconds = 120_000;
    /// <summary>A gap between two signing-ins is at most half a minute.</summary>
    public const int MaximumSignInSpacingMilliseconds = 30_000;
    /// <summary>At most 256 compiled row patterns are kept for reuse.</summary>
    public const int MaximumRowsLimit = 256;

    /// <summary>
    /// Parse, Serialize and Describe share these options. Disallowing unmapped members turns a
    /// property the model lacks into a JsonException, which Parse reports as an unsupported format.
    /// Because names are case-sensitive, a misspelt or re-cased property is refused rather than
    /// matched. Null properties are left out when writing, so an absent optional value round-trips
    /// as absent.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    // Where Arista (Untangle) serves its JSON-RPC.
    public const string UntangleRpcPath = "/admin/JSON-RPC";
    // Where OpenWrt serves ubus over HTTP.
    public const string LuciUbusPath = "/ubus/";
    // Where NethSecurity serves its API: login for a token, logout to let it go,
    // ubus calls with the token.
    public const string NethSecurityLoginPath = "/api/login";
    public const string NethSecurityLogoutPath = "/api/logout";
    /// <summary>
    /// Every table request of the session kind that ValidateNethSecurityCall checks must POST to
    /// exactly this path; the comparison is ordinal.
    /// </summary>
    public const string NethSecurityCallPath = "/api/ubus/call";
    // Where Sophos serves its firewall API.
    public const string SophosApiPath = "/webconsole/APIController";
    /// <summary>
    /// These are the action methods of a /cgi/json-req table: ValidateXmoAction requires getValue
    /// for reads, addChild for row inserts and deleteChild for row removals.
    /// </summary>
    public static IReadOnlySet<string> XmoMethods { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "getValue", "addChild", "deleteChild" };
    // The configurations Peldedex asks OpenWrt to read, add to, delete from and commit.
    public static IReadOnlySet<string> LuciConfigs { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "firewall", "dhcp", "network" };
    // The fields a NethSecurity redirect or static lease may set.
    public static IReadOnlySet<string> NethSecurityRedirectFields { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "name", "dest_ip", "proto", "src_dport", "dest_port", "dest", "enabled"
        };
    /// <summary>
    /// Every argument of an add-static-lease call must be one of these keys with a string value,
    /// and at least two are needed. A key outside the set is refused.
    /// </summary>
    public static IReadOnlySet<string> NethSecurityLeaseFields { get; } =
        new HashSet<string>(StringComparer.Ordinal)
        {"ipaddr", "macaddr", "hostname", "description"};
    // The Sophos API operations a package may send.
    public static IReadOnlySet<string> SophosOperations { get; } =
        new HashSet<string>(StringComparer.Ordinal) { "Get", "Set", "Remove" };
    /// <summary>
    /// Matches 2 to 40 characters: a lower-case letter or digit, then 1 to 39 lower-case letters,
    /// digits or hyphens. It checks both the package ID and the family, so a one-character ID such
    /// as "a" fails.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{1,39}$", RegexOptions.CultureInvariant)]
    private static partial Regex PackageIdText();
    /// <summary>
    /// Matches exactly three dot-separated digit runs, such as 0.9.323. IsUsableBy later hands the
    /// same text to Version.TryParse, which reads it as major, minor and build.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+\.\d+$", RegexOptions.CultureInvariant)]
    private static partial Regex HostVersion();
    /// <summary>
    /// Matches 1 to 48 characters starting with a letter or digit; the rest may add spaces and . _
    /// ( ) + ! -. Display names, short names and the evidence model and firmware all use it.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9 ._()+!-]{0,47}$", RegexOptions.CultureInvariant)]
    private static partial Regex Label();
    /// <summary>
    /// Matches a leading slash and at most 255 more characters from the URL path and query set,
    /// percent escapes included. Braces are not in the set, so template tokens must be replaced
    /// before a path is matched against it.
    /// </summary>
    [GeneratedRegex(@"^/[A-Za-z0-9._~!$&'()*+,;=:@%/?-]{0,255}$", RegexOptions.CultureInvariant)]
    private static partial Regex RouterPath();
    /// <summary>
    /// Matches 1 to 64 characters, starting with a letter, followed by letters, digits or hyphens.
    /// It is used for session, CSRF and request header names.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex HeaderName();
    /// <summary>
    /// Matches 1 to 64 characters and may include dots, brackets and hyphens, so one name can reach
    /// a nested value such as status.items[0]. It checks field, cookie, query and form names and
    /// JSON check paths.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_.\[\]-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex FieldName();
    /// <summary>
    /// Matches a lower-case letter and up to 31 more lower-case letters, digits or dots inside
    /// braces. So {choice.wan} and {credentials.base64} are tokens, while {Name}, {row_id} and {}
    /// are not; a stray brace like those is caught separately wherever a brace is forbidden
    /// outright.
    /// </summary>
    [GeneratedRegex(@"\{[a-z][a-z0-9.]{0,31}\}", RegexOptions.CultureInvariant)]
    private static partial Regex Token();

    // The fixed tokens a template may use where its request allows them. A package may also
    // name its choices as {choice.name} and a row's fields as {row.field}.
    public static IReadOnlySet<string> Tokens { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "{username}", "{password}", "{credentials.base64}", "{list}", "{rows}", "{document}", "{row}",
        "{key}", "{index}", "{newkey}", "{server}", "{subnet}", "{number}"
    };

    /// <summary>
    /// Matches 1 to 120 characters: a letter or digit, then letters, digits or . _ : # -.
    /// ChoiceTokens also refuses ".." and anything ContainsIpv4 matches, both of which this pattern
    /// alone would let through.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._:#-]{0,119}$", RegexOptions.CultureInvariant)]
    private static partial Regex ChoiceValue();
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex XmlName();
    /// <summary>
    /// Works like FieldName but allows up to 160 characters and no brackets; a request's own
    /// ResultPath must match it.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_.-]{0,159}$", RegexOptions.CultureInvariant)]
    private static partial Regex FieldPath();
    /// <summary>
    /// Matches a first name, then up to eight steps, each either .name or a selector .[key=value],
    /// for example servers.[name=lan].enabled. DhcpEnabledPath may match either this or FieldName.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_-]{0,63}(\.([A-Za-z0-9_-]{1,64}|\[[A-Za-z_][A-Za-z0-9_]{0,31}=[A-Za-z0-9_-]{1,32}\])){0,8}$", RegexOptions.CultureInvariant)]
    private static partial Regex AnswerPath();
    /// <summary>
    /// Matches a lower-case letter followed by up to 15 lower-case letters or digits. Each key
    /// becomes {choice.key}, at most 23 characters inside the braces, which keeps the result within
    /// what Token matches.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9]{0,15}$", RegexOptions.CultureInvariant)]
    private static partial Regex ChoiceKey();
    /// <summary>
    /// Returns true when the map is present and has at most `fields` keys, each a FieldName. Each
    /// key must also hold between 1 and `values` strings of up to 64 characters, with no address
    /// and no token. A null map gives false but an empty one gives true. Example with limits 4 and
    /// 4: {"type": ["wan", "lan"]} passes, while {"type": []} fails on the empty list.
    /// </summary>
    private static bool PlainValueSets(
        IReadOnlyDictionary<string, IReadOnlyList<string>>? sets, int fields, int values) =>
        sets is not null && sets.Count <= fields && sets.All(pair => FieldName().IsMatch(pair.Key) &&
            pair.Value is { Count: >= 1 } list && list.Count <= values && list.All(value =>
                value is not null && value.Length <= 64 &&
                !RouterPackageCodec.ContainsAddress(value) &&
                Token().Matches(value).Count == 0));
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex JsName();
    [GeneratedRegex(@"^\.?[A-Za-z_][A-Za-z0-9_-]{0,63}$", RegexOptions.CultureInvariant)]
    private static partial Regex KeyName();
    internal static bool IsPlainShortValue(string value) => value is { Length: <= 16 } &&
        !value.Any(char.IsControl) && !value.Contains('{') &&
            (value == "0.0.0.0" || !ContainsAddress(value));

    /// <summary>
    /// Shared by every caller and thread for the life of the process. RowPattern fills it, and
    /// IsRowPattern adds to it while validating because it compiles through RowPattern. Keys
    /// compare ordinally, so patterns that differ only in case are cached separately.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> RowPatterns =
        new(StringComparer.Ordinal);

    /// <summary>Reads a package's bytes.</summary>
    /// <exception cref="InvalidDataException">The bytes are not a router package.</exception>
    public static RouterPackage Parse(ReadOnlySpan<byte> utf8)
    {
        // Checked before any parsing, so the deserializer never sees more than MaximumBytes. An
        // empty span fails here rather than as a JSON error.
        if (utf8.Length is > MaximumBytes or 0)
        {
            throw new InvalidDataException("A router package must be between 1 byte and 32 KiB.");
        }
        RouterPackage? package;
        try
        {
            package = JsonSerializer.Deserialize<RouterPackage>(utf8, Options);
        }
        catch (JsonException exception)
        {
            // Wrapping keeps the JsonException as the inner exception, while callers catch one
            // exception type for every refusal.
            throw new InvalidDataException(
                $"A router package is not in the supported format: {exception.Message}", exception);
        }
        // Deserialize returns null when the document is the JSON literal null; that case is
        // reported as empty before Validate would throw ArgumentNullException.
        Validate(package ?? throw new InvalidDataException("A router package is empty."));
        return package;
    }

    /// <summary>Writes a package as the bytes Peldedex keeps it as.</summary>
    /// <exception cref="InvalidDataException">The package is not valid.</exception>
    public static byte[] Serialize(RouterPackage package)
    {
        // Validates first, so a package Parse could not read back is never written.
        Validate(package);
        // Writes UTF-8 without a byte-order mark, forces line endings to \n and adds one trailing
        // newline, so the same package gives the same bytes whatever the platform's newline.
        return new UTF8Encoding(false).GetBytes(
            JsonSerializer.Serialize(package, Options)
                .ReplaceLineEndings("\n") + "\n");
    }

    /// <summary>
    /// Only major, minor and build are compared. An unset Build is -1 and is clamped to 0, and the
    /// revision is dropped, so a host of 1.2 compares as 1.2.0. Against a minimum of 1.2.0 that
    /// host is usable; against 1.2.1 it is not. A minimum that Version.TryParse cannot read makes
    /// the package unusable.
    /// </summary>
    public static bool IsUsableBy(RouterPackage package, Version peldedex) =>
        Version.TryParse(package.MinimumPeldedexVersion, out var minimum) &&
        new Version(peldedex.Major, peldedex.Minor, Math.Max(0, peldedex.Build)) >= minimum;

    /// <summary>Checks a deserialized package against every rule the file format has.</summary>
    public static void Validate(RouterPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        try
        {
            // ValidateCore throws InvalidDataException itself for every rule it checks; only the
            // null-dereference family of exceptions below is translated.
            ValidateCore(package);
        }
        // A hand-written file may leave properties out, which deserialize as null; that is
        // reported as this reader's error instead of a crash.
        catch (Exception exception) when (exception is NullReferenceException
            or ArgumentNullException or InvalidOperationException or KeyNotFoundException)
        {
            throw new InvalidDataException("A router package is missing a required value.", exception);
        }
    }

    /// <summary>
    /// Runs in a fixed order: identity and evidence, the session, the choose step's tokens,
    /// detection, then either the guidance exit or the tables, and last the rules each session kind
    /// adds. Later checks rely on earlier ones; for example, the table loops assume Forwards is
    /// non-null because the count check has already run.
    /// </summary>
    private static void ValidateCore(RouterPackage package)
    {
        Require(package.SchemaVersion == 1,
            "This Peldedex reads router package schema 1 only.");
        Require(package.PackageId is not null && PackageIdText().IsMatch(package.PackageId),
            "A router package ID is lower-case letters, digits and hyphens.");
        // The ID must be absent from both maps, so a package cannot take the identity of a driver
        // that is built in or retired.
        Require(!RouterDefinitionCodec.KnownRouters.ContainsKey(package.PackageId) &&
            !RouterDefinitionCodec.RetiredRouters.ContainsKey(package.PackageId),
            "A router package may not reuse the ID of a driver that is or was compiled in.");
        // Family is optional here. Describe fills it from the package ID when it is null, which is
        // why ValidateListingCore requires it.
        Require(package.Family is null || PackageIdText().IsMatch(package.Family),
            "A router package's family is lower-case letters, digits and hyphens.");
        Require(package.Revision >= 1, "A router package revision starts at 1.");
        Require(package.MinimumPeldedexVersion is not null &&
            HostVersion().IsMatch(package.MinimumPeldedexVersion),
            "A router package's minimum Peldedex version must look like 0.9.323.");
        Require(package.DisplayName is not null && Label().IsMatch(package.DisplayName),
            "A router package's display name is short plain text.");
        // Label allows 48 characters; the short name is held to 24 on top of that.
        Require(package.ShortName is not null && Label().IsMatch(package.ShortName) &&
            package.ShortName.Length <= 24,
            "A router package's short name is at most 24 plain characters.");
        Require(package.Scheme is "http" or "https", "A router package reaches the router over http or https.");
        // Null means the scheme's usual port; an explicit port must be 1 to 65535.
        Require(package.Port is null or >= 1 and <= 65535,
            "A router package's port is between 1 and 65535.");
        // Falling back to http is allowed only for https on the usual port. Scheme https with Port
        // null may fall back, but https with Port 8443 and the fallback flag set is refused.
        Require(!package.HttpFallback || (package.Scheme == "https" && package.Port is null),
            "Only a package reached over https on its usual port falls back to http.");
        // Enum.IsDefined is needed because the deserializer also accepts a number for an enum, so
        // a value such as 99 would otherwise get through.
        Require(Enum.IsDefined(package.Level), "A router package's level is Recorded, Emulated, Lab or Field.");
        Require(package.Evidence is { Count: >= 1 and <= 64 },
            "A router package lists between 1 and 64 pieces of evidence.");
        foreach (var evidence in package.Evidence)
        {
            // A null model or firmware becomes an empty string, which Label refuses, so both must
            // be present. Source is length-checked first, so ContainsAddress never sees null. A
            // source holding an IPv4 address or a URL is refused.
            Require(evidence is not null && Label().IsMatch(evidence.Model ?? "") &&
                Label().IsMatch(evidence.Firmware ?? "") && Enum.IsDefined(evidence.Level) &&
                evidence.Date.Year is >= 2000 and <= 2100 &&
                (evidence.Source ?? "").Length is >= 1 and <= 200 &&
                !ContainsAddress(evidence.Source),
                "A router package's evidence entry is incomplete or malformed.");
        }
        // Max compares by the enum's underlying value, so the package level must equal the highest
        // level among all its evidence entries, not just any one of them.
        Require(package.Evidence.Max(evidence => evidence.Level) == package.Level,
            "A router package's level is the highest level its evidence reached.");
        ValidateSession(package.Session);
        // Guidance and the None session kind go together in both directions: a package with
        // guidance must never sign in, and a package that never signs in must carry guidance.
        Require((package.Guidance is null) == (package.Session.Kind != RouterPackageSessionKind.None),
            "Only a guidance package has no sign-in, and a guidance package never signs in.");
        // ChoiceTokens also validates the choose step. The tokens it returns are the only
        // {choice.…} tokens table requests may use, so it must run before any table is checked.
        var choices = ChoiceTokens(package.Session);
        Require(package.Detect is not null, "A router package needs a read-only detection request.");
        // The detection request is validated as a read with no choices and no row tokens. Any
        // token in its headers, query, form or body therefore fails ValidateTemplate, and any
        // token in its path fails the path check.
        ValidateRequest(package.Detect.Request, false);
        Require(package.Detect.Request.Method is "GET" or "POST", "Detection is a GET or POST.");
        // Needs at least one marker or JSON check in total; NoneOfMarkers entries alone do not
        // count.
        Require(package.Detect.AllMarkers.Count + package.Detect.JsonEquals.Count >= 1,
            "Detection needs at least one marker.");
        Require(package.Detect.AllMarkers.Concat(package.Detect.NoneOfMarkers)
            .All(marker => marker is { Length: >= 3 and <= 120 }),
            "A detection marker is 3 to 120 characters.");
        // RefusedPageCounts needs a GET and at least one AllMarkers entry.
        Require(!package.Detect.RefusedPageCounts ||
            (package.Detect.AllMarkers.Count >= 1 && package.Detect.Request.Method == "GET"),
            "Only a GET with markers counts a sign-in page served as refused.");
        foreach (var (path, value) in package.Detect.JsonEquals)
        {
            Require(FieldName().IsMatch(path) && value is { Length: >= 1 and <= 120 },
                "A detection JSON check names a path and a value.");
        }
        // Token().IsMatch matches any token, not only credentials, across the path, headers,
        // query, form and body, so detection is sent exactly as written.
        Require(!DetectUsesSecrets(package.Detect.Request),
            "Detection never sends the user name or password.");
        // A guidance package stops here: none of the table or session-kind rules below run for it.
        if (package.Guidance is not null)
        {
            Require(Enum.IsDefined(package.Guidance.Kind),
                "A guidance package says which guidance Peldedex gives.");
            // Forwards must be present and empty rather than null, and Reservations must be null.
            Require(package.Forwards is { Count: 0 } && package.Reservations is null,
                "A guidance package has no tables.");
            Require(package.Detect.Request.Form.Count == 0 && package.Detect.Request.Json is null &&
                package.Detect.Request.Xml is null,
                "A guidance package recognises the router with a request that sends nothing.");
            return;
        }
        // A non-guidance package needs 1 to 4 port-forward tables; a null list fails this pattern,
        // so the loops below can iterate safely.
        Require(package.Forwards is { Count: >= 1 and <= 4 },
            "A router package has between 1 and 4 port-forward tables.");
        foreach (var forward in package.Forwards)
        {
            ValidateForwards(forward, choices);
        }
        // Mixing tables that keep one port per forward with tables that do not is refused.
        Require(package.Forwards.All(forward => forward.OnePortPerRow) ||
            package.Forwards.All(forward => !forward.OnePortPerRow),
            "Either every port-forward table of a package keeps one port per forward or none does.");
        // Gathers every request of every forward table for the result check below; absent requests
        // are included as null.
        var forwardRequests = package.Forwards.SelectMany<RouterPackageForwardTable,
            RouterPackageRequest>(forward =>
            [
                forward.Table.Read, forward.Table.Write, forward.Table.RowInsert,
                forward.Table.RowRemove, forward.Table.CountRead
            ]);
        // Reservations add their update and DHCP-read requests as well; without reservations
        // nothing is added.
        var reservationRequests = package.Reservations
            is { } resRequests
            ? new[]
            {
                resRequests.Table.Read, resRequests.Table.Write, resRequests.Table.RowInsert,
                resRequests.Table.RowRemove, resRequests.Table.CountRead,
                resRequests.Update, resRequests.DhcpRead
            }
            : [];
        // Passes when every gathered request, including the choose step's request, either has no
        // ResultPath or carries its own ResultOk. It also passes when the session names a ResultOk
        // of 1 to 60 characters. Example: a Write with ResultPath "status" and no ResultOk is
        // accepted only if the session's ResultOk is set, say "ok". Null requests pass through the
        // null-conditional.
        Require(forwardRequests.Concat(reservationRequests)
            .Append(package.Session.Choose?.Request)
            .All(request => request?.ResultPath is null || request.ResultOk is not null) ||
            (package.Session.ResultOk is { Length: >= 1 and <= 60 }),
            "A request that checks its result needs the session's success value.");
        if (package.Reservations is { } reservations)
        {
            // The serving routine decides which extra tokens reservation requests may use: one
            // routine adds {server}, another adds {server} and {subnet}, and any other value, or
            // none, leaves only the choice tokens.
            var table = reservations.ServingRoutine switch
            {
                RouterPackageServingRoutine.PfSenseDhcp =>
                    choices.Append("{server}").ToArray(),
                RouterPackageServingRoutine.VyosDhcp =>
                    choices.Append("{server}").Append("{subnet}").ToArray(),
                _ => choices.ToArray()
            };
            // The reservation table is checked with this widened token set, so a server token is
            // accepted only where its routine supplies it.
            ValidateReservations(reservations, table);
        }
        // A restart period, when one is given, must be 5 to 300 seconds.
        Require(package.AfterSave is null ||
            (package.AfterSave.RestartSeconds is >= 5 and <= 300 && package.Guidance is null),
            "A router's restart after a save lasts 5 to 300 seconds, on a router Peldedex changes.");
        // A second reservation table is checked against the plain choice tokens only, and the two
        // tables must name serving routines that differ.
        if (package.AlternativeReservations is { } alternative)
        {
            ValidateReservations(alternative, choices);
            Require(package.Reservations?.ServingRoutine is { } first &&
                alternative.ServingRoutine is { } second && first != second,
                "A second reservation table is for a router with two DHCP services: " +
                "both tables name a different serving routine.");
        }
        // Tables of the /cgi/json-req kind are read with one action and changed row by row, so a
        // whole-table Write or a CountRead is refused. The appended reservation table is null when
        // there is none and is skipped.
        if (package.Session.Kind == RouterPackageSessionKind.SagemcomXmo)
        {
            foreach (var table in package.Forwards.Select(forward => forward.Table)
                .Append(package.Reservations?.Table))
            {
                if (table is null)
                {
                    continue;
                }
                Require(table.Write is null && table.CountRead is null,
                    "A Sagemcom table is read with one getValue and changed row by row.");
                ValidateXmoAction(table.Read, "getValue");
                if (table.RowInsert is not null)
                {
                    ValidateXmoAction(table.RowInsert, "addChild");
                }
                if (table.RowRemove is not null)
                {
                    ValidateXmoAction(table.RowRemove, "deleteChild");
                }
            }
            Require(package.Detect.Request.Method == "GET",
                "A Sagemcom package detects the router with a GET of its own page.");
        }
        // Entered whenever the XML API session kind or an XmlObjects table appears anywhere, so
        // having one without the other is refused inside.
        if (package.Session.Kind == RouterPackageSessionKind.SophosXmlApi ||
            package.Forwards.Any(forward => forward.Table.Format == RouterPackageTableFormat.XmlObjects) ||
            package.Reservations?.Table.Format == RouterPackageTableFormat.XmlObjects)
        {
            Require(package.Session.Kind == RouterPackageSessionKind.SophosXmlApi &&
                package.Forwards.All(forward => forward.Table.Format == RouterPackageTableFormat.XmlObjects) &&
                (package.Reservations is null ||
                    package.Reservations.Table.Format == RouterPackageTableFormat.XmlObjects),
                "A Sophos package reads every table as XML objects, and only a Sophos package does.");
            foreach (var table in package.Forwards.Select(forward => forward.Table)
                .Append(package.Reservations?.Table))
            {
                if (table is null)
                {
                    continue;
                }
                // A table read may contain only Get operations. Writes, inserts, removals and the
                // after-change request may use any allowed operation.
                ValidateSophosRequest(table.Read, true);
                foreach (var request in new[]
                {
                    table.Write, table.RowInsert, table.RowRemove, table.AfterChange
                })
                {
                    if (request is not null)
                    {
                        ValidateSophosRequest(request);
                    }
                }
            }
            if (package.Session.Choose is { } chosenSophos)
            {
                // A choose step under this kind is also an XML API read, so it holds only Get
                // operations.
                ValidateSophosRequest(chosenSophos.Request, true);
            }
            Require(package.Detect.Request.Method == "GET",
                "A Sophos package recognises the firewall with a GET of its own page.");
            // Returns early, so the generic XML rule and the other session-kind rules below never
            // run for these packages.
            return;
        }
        if (package.Session.Kind == RouterPackageSessionKind.UntangleRpc)
        {
            foreach (var table in package.Forwards.Select(forward => forward.Table)
                .Append(package.Reservations?.Table))
            {
                if (table is null)
                {
                    continue;
                }
                // These tables are read and written as one JSON document, so row inserts, counts
                // and after-change requests are refused; a write sends the whole settings back.
                Require(table.Format == RouterPackageTableFormat.JsonArray &&
                    table.RowInsert is null && table.CountRead is null && table.AfterChange is null,
                    "An Arista table is a JSON table read and written whole.");
                // The read must call getNetworkSettingsV2 with no parameters; a write, when
                // present, must call setNetworkSettingsV2 with one parameter.
                ValidateUntangleCall(table.Read, "getNetworkSettingsV2");
                if (table.Write is not null)
                {
                    ValidateUntangleCall(table.Write, "setNetworkSettingsV2");
                }
            }
            Require(package.Reservations?.DhcpRead is null,
                "An Arista package reads its DHCP setting from the settings it already read.");
        }
        if (package.Session.Kind == RouterPackageSessionKind.LuciUbus)
        {
            foreach (var table in package.Forwards.Select(forward => forward.Table)
                .Append(package.Reservations?.Table))
            {
                if (table is not null)
                {
                    // Unlike the JSON-RPC kind, these tables must be a JsonMap and need both a row
                    // insert and an after-change request.
                    Require(table.Format == RouterPackageTableFormat.JsonMap &&
                        table.RowInsert is not null && table.AfterChange is not null &&
                        table.CountRead is null,
                        "An OpenWrt table is a uci config read as a map of sections and changed " +
                        "section by section, then committed.");
                    var config = ValidateLuciCall(table.Read, "uci", "get");
                    // ValidateLuciCall accepts any config in LuciConfigs, network included. This
                    // check narrows a table to firewall or dhcp and requires the same config
                    // across the read, add, delete and commit calls.
                    Require(ValidateLuciCall(table.RowInsert, "uci", "add") == config &&
                        ValidateLuciCall(table.RowRemove, "uci", "delete") == config &&
                        ValidateLuciCall(table.AfterChange, "uci", "commit") == config &&
                        config is "firewall" or "dhcp",
                        "An OpenWrt table reads, adds to, deletes from and commits one config: " +
                        "firewall or dhcp.");
                }
            }
            // Detection for this kind is a GET.
            Require(package.Detect.Request.Method == "GET",
                "An OpenWrt package recognises the router with a GET of its own page.");
        }
        if (package.Session.Kind == RouterPackageSessionKind.NethSecurityApi)
        {
            foreach (var table in package.Forwards.Select(forward => forward.Table)
                .Append(package.Reservations?.Table))
            {
                if (table is not null)
                {
                    // RowRemove is required here along with RowInsert and AfterChange, and the
                    // table must be a JsonMap.
                    Require(table.Format == RouterPackageTableFormat.JsonMap &&
                        table.RowInsert is not null && table.RowRemove is not null &&
                        table.AfterChange is not null && table.CountRead is null,
                        "A NethSecurity table is a uci config read as a map of sections, changed " +
                        "row by row through its own API, then committed.");
                    var config = ValidateNethSecurityCall(table.Read, "uci", "get");
                    // Takes the config name from the read call's args; a missing or non-string
                    // value gives an empty name, which the next check refuses.
                    var name = config["config"] is JsonValue configValue &&
                        configValue.TryGetValue<string>(out var configName) ? configName : "";
                    // The args hold config alone, or config plus a type value. For example,
                    // {"config":"dhcp","type":"host"} passes, while a third key fails the count.
                    Require(config.Count is 1 or 2 && name is "firewall" or "dhcp" &&
                        (config.Count == 1 || config["type"] is JsonValue),
                        "A NethSecurity table reads one config: firewall or dhcp.");
                    // The config picks the allowed fields and the call names. Firewall uses the
                    // redirect fields, with add-redirect and delete-redirect keyed by id. Dhcp
                    // uses the lease fields, with add-static-lease and delete-static-lease keyed
                    // by lease.
                    var fields = name == "firewall" ? NethSecurityRedirectFields : NethSecurityLeaseFields;
                    var (adding, section) = name == "firewall"
                        ? ("ns.redirects", "add-redirect") : ("ns.dhcp", "add-static-lease");
                    var (removing, delete, key) = name == "firewall"
                        ? ("ns.redirects", "delete-redirect", "id") : ("ns.dhcp", "delete-static-lease", "lease");
                    var row = ValidateNethSecurityCall(table.RowInsert, adding, section);
                    // The call JSON is parsed without filling tokens, so each token has to sit
                    // inside a string, and every field value must be a JSON string. At least two
                    // fields are required.
                    Require(row.Count >= 2 &&
                        row.All(pair => fields.Contains(pair.Key) &&
                            pair.Value is JsonValue value && value.TryGetValue<string>(out _)),
                        $"A NethSecurity row is added with {adding}.{section} and only the fields " +
                        "Peldedex sets.");
                    var drop = ValidateNethSecurityCall(table.RowRemove, removing, delete);
                    // The delete call carries exactly one argument: the config's key name, whose
                    // value is the literal token {key}. For a firewall table that is
                    // {"id":"{key}"}.
                    Require(drop.Count == 1 && drop[key] is JsonValue dropKey &&
                        dropKey.TryGetValue<string>(out var dropKeyValue) && dropKeyValue == "{key}",
                        $"A NethSecurity row is deleted with {removing}.{delete} naming only the row.");
                    var commit = ValidateNethSecurityCall(table.AfterChange, "ns.commit", "commit");
                    // The commit names exactly the changed config with an empty array, for example
                    // {"changes":{"dhcp":[]}} for a dhcp table.
                    Require(commit.Count == 1 && commit["changes"] is JsonObject changes &&
                        changes.Count == 1 && changes[name] is JsonArray recorded && recorded.Count == 0,
                        "A NethSecurity table commits the one config it changed with ns.commit.");
                }
            }
            // Detection for this kind is a GET, and the package is reached over https.
            Require(package.Detect.Request.Method == "GET" && package.Scheme == "https",
                "A NethSecurity package recognises the firewall with a GET of its own https page.");
        }
        // Entered for the HNAP session kind, or whenever any table is Xml. Once entered, every
        // forward table and any reservation table must be Xml.
        if (package.Session.Kind == RouterPackageSessionKind.DLinkHnapLogin ||
            package.Forwards.Any(forward => forward.Table.Format == RouterPackageTableFormat.Xml) ||
            package.Reservations?.Table.Format == RouterPackageTableFormat.Xml)
        {
            Require(package.Forwards.All(forward => forward.Table.Format == RouterPackageTableFormat.Xml) &&
                (package.Reservations is null ||
                    package.Reservations.Table.Format == RouterPackageTableFormat.Xml),
                "A router package whose answers are XML reads every table as XML.");
        }
    }

    /// <summary>
    /// Checks one /cgi/json-req action. It must POST a JSON body, with no form, XML, headers or
    /// result path, and its parsed form must name the expected method on an XPath under Device/.
    /// </summary>
    private static void ValidateXmoAction(RouterPackageRequest request, string expectedMethod)
    {
        Require(request.Method == "POST" && request.Path == "/cgi/json-req" &&
            request.Json is not null && request.Form.Count == 0 && request.Xml is null &&
            request.Headers.Count == 0 && request.ResultPath is null,
            "A Sagemcom request is a POST of one JSON action to /cgi/json-req.");
        JsonNode? action;
        try
        {
            // Replacing each token with null lets a bare token stand in as a value: "parameters":
            // {row} parses as "parameters": null, while a token inside a string becomes the text
            // null. ArgumentException is caught alongside JsonException.
            action = JsonNode.Parse(Token().Replace(request.Json!, "null"));
            if (action is JsonObject parsed)
            {
                _ = parsed.Count;
            }
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            throw new InvalidDataException("A Sagemcom action is not JSON once its tokens are filled.");
        }
        // The action must be an object without an id. Its method must be the expected one, and its
        // xpath a string of at most 200 characters beginning with Device/. Any key other than
        // method, xpath, parameters and options is refused.
        Require(action is JsonObject { } named && !named.ContainsKey("id") &&
            named["method"] is JsonValue method && method.TryGetValue<string>(out var name) &&
            name == expectedMethod &&
            named["xpath"] is JsonValue path && path.TryGetValue<string>(out var xpath) &&
            xpath.StartsWith("Device/", StringComparison.Ordinal) && xpath.Length <= 200 &&
            named.All(pair => pair.Key is "method" or "xpath" or "parameters" or "options"),
            "A Sagemcom table is read with getValue, adds with addChild and removes with " +
            "deleteChild, each on an XPath under Device/ and with no id.");
    }

    /// <summary>Whether any of a package's tables is read as an NVRAM object.</summary>
    public static bool AnswersInNvramObject(RouterPackage package) =>
        package.Forwards.Any(forward => forward.Table.NvramObject) ||
        package.Reservations?.Table?.NvramObject == true;
    /// <summary>
    /// Whether a router package's answers are XML: a D-Link HNAP or Sophos sign-in, or a
    /// port-forward table read as XML.
    /// </summary>
    public static bool AnswersInXml(RouterPackage package)
    {
        var kind = package.Session.Kind;
        // For a validated package that has forward tables, checking the forwards is enough,
        // because ValidateCore makes every table Xml as soon as any one is.
        return kind is RouterPackageSessionKind.DLinkHnapLogin
            or RouterPackageSessionKind.SophosXmlApi ||
            package.Forwards.Any(forward => forward.Table.Format == RouterPackageTableFormat.Xml);
    }

    /// <summary>
    /// Checks one JSON-RPC call: a POST to the JSON-RPC path carrying a JSON body and nothing else.
    /// Once tokens become null, the object must have exactly method and params. Params is empty for
    /// a read and holds one element for a method starting with set. Example:
    /// {"method":"setNetworkSettingsV2","params":[{document}]} parses to a params array of one.
    /// </summary>
    private static void ValidateUntangleCall(RouterPackageRequest request, string expectedMethod)
    {
        Require(request.Method == "POST" && request.Path == UntangleRpcPath &&
            request.Json is not null && request.Form.Count == 0 && request.Xml is null &&
            request.Query.Count == 0 && request.Headers.Count == 0 && request.ResultPath is null,
            "An Arista request is a POST of one call to the firewall's JSON-RPC.");
        JsonNode? call;
        try
        {
            call = JsonNode.Parse(Token().Replace(request.Json!, "null"));
        }
        catch (JsonException)
        {
            throw new InvalidDataException("An Arista call is not JSON once its tokens are filled.");
        }
        Require(call is JsonObject { Count: 2 } named &&
            named["method"] is JsonValue method && method.TryGetValue<string>(out var name) &&
            name == expectedMethod &&
            named["params"] is JsonArray parameters &&
            parameters.Count == (expectedMethod.StartsWith("set", StringComparison.Ordinal) ? 1 : 0),
            "An Arista table is read with getNetworkSettingsV2 and written with " +
            "setNetworkSettingsV2 and the one document.");
    }

    /// <summary>
    /// Checks one ubus call and returns the config it names. Tokens are replaced by the letter x,
    /// which is not valid JSON alone, so a token outside a string makes the body fail to parse;
    /// "section":"{key}" becomes "section":"x". The object needs exactly object, method and args.
    /// Args names a config from LuciConfigs and uses only config, type, name, section and values.
    /// </summary>
    private static string ValidateLuciCall(RouterPackageRequest request, string expectedObject,
        string expectedMethod)
    {
        Require(request.Method == "POST" && request.Path == LuciUbusPath &&
            request.Json is not null && request.Form.Count == 0 && request.Xml is null &&
            request.Query.Count == 0 && request.Headers.Count == 0 &&
            request.ResultPath is null && request.FormPage is null,
            "An OpenWrt request is a POST of one ubus call.");
        JsonNode? call;
        try
        {
            call = JsonNode.Parse(Token().Replace(request.Json!, "x"));
        }
        catch (JsonException)
        {
            throw new InvalidDataException("An OpenWrt call is not JSON once its tokens are filled.");
        }
        Require(call is JsonObject { Count: 3 } named &&
            named["object"] is JsonValue objectName && objectName.TryGetValue<string>(out var objectValue) &&
            objectValue == expectedObject &&
            named["method"] is JsonValue methodName && methodName.TryGetValue<string>(out var methodValue) &&
            methodValue == expectedMethod &&
            named["args"] is JsonObject args && args["config"] is JsonValue configName &&
            configName.TryGetValue<string>(out var config) && LuciConfigs.Contains(config) &&
            args.All(pair => pair.Key is "config" or "type" or "name" or "section" or "values"),
            $"An OpenWrt table's request is the ubus call {expectedObject}.{expectedMethod} on one config.");
        // The Require above has shown that args.config is a string, so this cast reads that value.
        return (string) call!["args"]!["config"]!;
    }

    /// <summary>
    /// Checks one call to the /api/ubus/call path and returns its args for the caller's own rules.
    /// The body is parsed exactly as written, so every token must already sit inside a JSON string.
    /// The object has exactly object, method and args, and args is an object.
    /// </summary>
    private static JsonObject ValidateNethSecurityCall(RouterPackageRequest request,
        string expectedObject, string expectedMethod)
    {
        Require(request.Method == "POST" && request.Path == NethSecurityCallPath &&
            request.Json is not null && request.Form.Count == 0 && request.Xml is null &&
            request.Query.Count == 0 && request.Headers.Count == 0 &&
            request.ResultPath is null && request.FormPage is null,
            "A NethSecurity request is a POST of one API call.");
        JsonNode? call;
        try
        {
            call = JsonNode.Parse(request.Json);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("A NethSecurity call is not JSON with its tokens inside strings.");
        }
        Require(call is JsonObject { Count: 3 } named &&
            named["object"] is JsonValue objectName && objectName.TryGetValue<string>(out var objectValue) &&
            objectValue == expectedObject &&
            named["method"] is JsonValue methodName && methodName.TryGetValue<string>(out var methodValue) &&
            methodValue == expectedMethod &&
            named["args"] is JsonObject,
            $"A NethSecurity table's request is the call {expectedObject}.{expectedMethod}.");
        return (JsonObject) call!["args"]!;
    }

    /// <summary>
    /// Checks one XML API request: a POST of an XML body, with no other body and no headers, query
    /// or result path. At least one operation must exist. A read may hold only Get; other requests
    /// may use Get, Set or Remove. No element at any depth may be named Login, Request, Password or
    /// Username.
    /// </summary>
    private static void ValidateSophosRequest(RouterPackageRequest request,
        bool read = false)
    {
        Require(request.Method == "POST" && request.Path == SophosApiPath &&
            request.Xml is not null && request.Form.Count == 0 && request.Json is null &&
            request.Query.Count == 0 && request.Headers.Count == 0 && request.ResultPath is null,
            "A Sophos request is a POST of XML operations to the firewall's API.");
        // The tokens stand for plain text, so they are removed and the operations wrapped in
        // one root element before the body is parsed.
        var body = "<r>" + Token().Replace(request.Xml!, string.Empty) + "</r>";
        XElement xml;
        try
        {
            xml = XElement.Parse(body);
        }
        catch (XmlException)
        {
            throw new InvalidDataException("A Sophos request is not XML once its tokens are filled.");
        }
        Require(xml.Elements().Any() && xml.Elements().All(operation => read
                ? operation.Name.LocalName == "Get"
                : SophosOperations.Contains(operation.Name.LocalName)) &&
            !xml.Descendants().Any(element =>
                element.Name.LocalName is "Login" or "Request" or "Password" or "Username"),
            "A Sophos request names only Get, Set and Remove operations (a read only Get); Peldedex adds the sign-in.");
    }

    // A choose step's values become {choice.name} tokens its package's requests may use.
    private static IReadOnlyCollection<string> ChoiceTokens(RouterPackageSession session)
    {
        // With no choose step there are no choice tokens, and every later {choice.…} token is
        // refused.
        var choose = session.Choose;
        if (choose is null)
        {
            return [];
        }
        ValidateRequest(choose.Request, false);
        Require(choose.Choices is { Count: >= 1 and <= 8 },
            "A choose step offers between 1 and 8 choices.");
        // Value names come from the first choice, sorted ordinally. A null first choice or null
        // Values gives no names, which the count check then refuses.
        var names = (choose.Choices[0]?.Values?.Keys.Order(StringComparer.Ordinal).ToArray()) ??
            [];
        Require(names.Length is >= 1 and <= 4, "A choice sets between 1 and 4 values.");
        foreach (var choice in choose.Choices)
        {
            Require(choice?.Markers is { Count: >= 1 and <= 4 } &&
                choice.Markers.All(marker => marker is { Length: >= 3 and <= 120 }),
                "A choice names between 1 and 4 markers of 3 to 120 characters.");
            // Every choice must set exactly the same keys, compared after sorting. Each value is a
            // plain word with no ".." and no IPv4 address.
            Require(choice.Values.Keys.Order(StringComparer.Ordinal)
                    .SequenceEqual(names, StringComparer.Ordinal) &&
                choice.Values.All(pair => ChoiceKey().IsMatch(pair.Key) &&
                    pair.Value is { } id && ChoiceValue().IsMatch(id) &&
                    !id.Contains("..", StringComparison.Ordinal) && !ContainsIpv4(id)),
                "Every choice sets the same plainly named values, each a short plain word.");
        }
        // Example: keys wan and lan give {choice.lan} and {choice.wan}.
        return names.Select(key => "{choice." + key + "}").ToArray();
    }

    /// <summary>
    /// Checks the session by kind first, then applies the rules every kind shares: refused and
    /// other-user markers, the CSRF token, the result check and sign-in spacing. Kinds with a
    /// built-in sign-in must leave the sign-in requests null.
    /// </summary>
    private static void ValidateSession(RouterPackageSession session)
    {
        Require(session is not null && Enum.IsDefined(session.Kind),
            "A router package needs a sign-in kind.");
        // Parsed as (KeyProperty is null) == (...), so KeyProperty is set exactly for JsonBodyKey
        // sessions.
        Require(session.KeyProperty is null == (session.Kind != RouterPackageSessionKind.JsonBodyKey),
            "Only a JSON-body key names its property.");
        switch (session.Kind)
        {
            case RouterPackageSessionKind.JsonBodyKey:
                // The key path may not contain a dot, so only a top-level property carries the
                // key, even though FieldName allows dots.
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null && session.Csrf is null &&
                    session.Choose is null &&
                    session.KeyProperty is { } keyPath && FieldName().IsMatch(keyPath) &&
                    !keyPath.Contains('.'),
                    "A JSON-body key names one plain property and nothing about signing in.");
                break;
            case RouterPackageSessionKind.FormCookie:
                Require(session.Login is not null && session.Login.Method == "POST",
                    "A form sign-in is a POST.");
                // The login may use only the credential tokens; choice and row tokens are refused
                // in it.
                ValidateRequest(session.Login, false,
                    ["{username}", "{password}", "{credentials.base64}"]);
                // At least one form value, or the JSON body, must carry the password or the base64
                // credentials.
                Require((session.Login.Form.Values.Append(session.Login.Json ?? "")).Any(value =>
                    value.Contains("{password}", StringComparison.Ordinal) ||
                    value.Contains("{credentials.base64}", StringComparison.Ordinal)),
                    "A form sign-in carries the password.");
                if (session.Login.Json is not null)
                {
                    // Counts all tokens and, separately, credential tokens written inside quotes;
                    // the two counts must match. {"u":"{username}","p":"{password}"} gives 2 and
                    // 2, while {"p":{password}} gives 1 and 0 and is refused.
                    Require(Token().Matches(session.Login.Json).Count == Regex.Matches(session.Login.Json,
                        "\"\\{(username|password|credentials\\.base64)\\}\"",
                        RegexOptions.CultureInvariant).Count,
                        "A JSON sign-in places the user name and password inside JSON strings.");
                }
                Require(session.SessionCookie is not null && FieldName().IsMatch(session.SessionCookie),
                    "A form sign-in names the session cookie it expects.");
                if (session.LoginPage is not null)
                {
                    ValidateRequest(session.LoginPage, false);
                    Require(session.LoginPage.Method == "GET",
                        "A sign-in page is read with a GET.");
                }
                Require(session.Header is null, "A form sign-in adds no authorization header.");
                if (session.Logout is not null)
                {
                    ValidateRequest(session.Logout, false);
                }
                break;
            case RouterPackageSessionKind.AuthorizationHeader:
                // The header value must be at most 120 characters and contain
                // {credentials.base64}; a null value falls to false.
                Require(session.Header is not null && HeaderName().IsMatch(session.Header.Name) &&
                    (session.Header.Value?.Contains("{credentials.base64}", StringComparison.Ordinal) ??
                     false) && session.Header.Value.Length <= 120,
                    "An authorization header carries the credentials.");
                // Only {credentials.base64} may appear in the header value, and no address.
                ValidateTemplate(session.Header.Value, ["{credentials.base64}"]);
                Require(session.Login is null && session.SessionCookie is null,
                    "A header session has no sign-in request.");
                if (session.Logout is not null)
                {
                    ValidateRequest(session.Logout, false);
                }
                if (session.LoginPage is not null)
                {
                    ValidateRequest(session.LoginPage, false);
                    Require(session.LoginPage.Method == "GET",
                        "A sign-in page is read with a GET.");
                }
                break;
            case RouterPackageSessionKind.AsusNonceLogin:
                Require(session.Login is null && session.Header is null &&
                    session.SessionCookie is { } nonceCookie && FieldName().IsMatch(nonceCookie),
                    "The ASUS login_v2 sign-in is built into Peldedex; the package names only the " +
                    "session cookie.");
                if (session.Logout is not null)
                {
                    ValidateRequest(session.Logout, false);
                }
                break;
            case RouterPackageSessionKind.TpLinkLuciEncrypted:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null,
                    "The TP-Link sign-in is built into Peldedex; the package names no sign-in request.");
                break;
            case RouterPackageSessionKind.HttpDigest:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null,
                    "HTTP Digest is answered by Peldedex on every request; the package names no sign-in request.");
                break;
            case RouterPackageSessionKind.DLinkHnapLogin:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null,
                    "The D-Link HNAP sign-in is built into Peldedex; the package names no sign-in request.");
                break;
            case RouterPackageSessionKind.TpLinkClassic:
                Require(session.Login is null && session.SessionCookie is null &&
                    session.Header is null && session.Csrf is null && session.Choose is null,
                    "The TP-Link classic sign-in is built into Peldedex; the package names at most a sign-out.");
                if (session.Logout is not null)
                {
                    ValidateRequest(session.Logout, false);
                }
                break;
            // A package that never signs in leaves every sign-in setting empty and its spacing
            // zero; this is the kind guidance packages use.
            case RouterPackageSessionKind.None:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null &&
                    session.ResultPath is null && session.ResultOk is null &&
                    session.ResultSignInRejected is null && session.Csrf is null &&
                    session.Choose is null && session.SignInSpacingMilliseconds == 0,
                    "A package that never signs in names nothing about signing in.");
                break;
            case RouterPackageSessionKind.SophosXmlApi:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null &&
                    session.ResultPath is null && session.ResultOk is null &&
                    session.ResultSignInRejected is null && session.Csrf is null,
                    "The Sophos sign-in and result checks are built into Peldedex; the package names no " +
                    "sign-in request.");
                break;
            case RouterPackageSessionKind.LuciUbus:
            case RouterPackageSessionKind.NethSecurityApi:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null &&
                    session.LoginPage is null && session.ResultPath is null &&
                    session.ResultOk is null && session.ResultSignInRejected is null &&
                    session.Csrf is null && session.Choose is null,
                    "The OpenWrt sign-in, session id and call checks are built into Peldedex; the " +
                    "package names no sign-in request.");
                break;
            case RouterPackageSessionKind.UntangleRpc:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null &&
                    session.ResultPath is null && session.ResultOk is null &&
                    session.ResultSignInRejected is null && session.Csrf is null &&
                    session.Choose is null,
                    "The Arista sign-in, nonce and result checks are built into Peldedex; the package " +
                    "names no sign-in request.");
                break;
            case RouterPackageSessionKind.SagemcomXmo:
                Require(session.Login is null && session.Logout is null &&
                    session.SessionCookie is null && session.Header is null &&
                    session.ResultPath is null && session.Csrf is null &&
                    session.Choose is null,
                    "The Sagemcom sign-in, signing and result checks are built into Peldedex; the package names no sign-in request.");
                break;
        }
        // The list must exist, though it may be empty, and hold at most 4 markers of 4 to 80
        // characters with no control characters or tokens. Only FormCookie sessions may name any.
        // The same check allows a login page only for FormCookie or AuthorizationHeader.
        var refused = session.SignInRefusedMarkers;
        Require(refused is { Count: <= 4 } && refused.All(marker => marker is { Length: >= 4 and <= 80 } &&
            !marker.Any(char.IsControl) && Token().Matches(marker).Count == 0) &&
            (refused.Count == 0 || session.Kind == RouterPackageSessionKind.FormCookie) &&
            (session.LoginPage is null || session.Kind is
                RouterPackageSessionKind.FormCookie or RouterPackageSessionKind.AuthorizationHeader),
            "Only a form or header sign-in names a sign-in page, and only a form sign-in up to 4 plain " +
            "markers of a refused password.");
        // Optional; when present it holds 1 or 2 markers under the same text rules.
        var otherUser = session.OtherUserMarkers;
        Require(otherUser is null || (otherUser.Count is >= 1 and <= 2 &&
            otherUser.All(marker => marker is { Length: >= 4 and <= 80 } &&
                !marker.Any(char.IsControl) && Token().Matches(marker).Count == 0)),
            "A package names at most 2 plain markers of another user's session.");
        // The CSRF token has two exclusive modes. In pattern mode, From is an empty list, To is
        // null, Pattern is a row pattern with one capture, and Field names the form field. In
        // header mode, Field is null, From lists 1 to 4 header names, and To names a header that
        // IsReservedHeader does not refuse.
        if (session.Csrf is { } csrf)
        {
            Require(csrf.Pattern is not null
                ? csrf.From is { Count: 0 } && csrf.To is null &&
                    IsRowPattern(csrf.Pattern) && csrf.Field is not null && FieldName().IsMatch(csrf.Field)
                : csrf.Field is null && csrf.From is { Count: >= 1 and <= 4 } &&
                    csrf.From.All(name => name is not null && HeaderName().IsMatch(name)) &&
                    csrf.To is not null && HeaderName().IsMatch(csrf.To) && !IsReservedHeader(csrf.To),
                "A CSRF token names the answer headers it comes from and the plain request header it " +
                "goes back in, or the pattern that finds it on a page and the form field it goes back " +
                "in.");
        }
        // A session-wide result path needs a success value of 1 to 60 characters.
        if (session.ResultPath is not null)
        {
            Require(FieldName().IsMatch(session.ResultPath) && session.ResultOk is { Length: >= 1 and <= 60 },
                "A result check names its path and its success value.");
        }
        // Spacing is 0 to 30000 milliseconds, and a non-zero spacing is refused for
        // AuthorizationHeader and HttpDigest sessions.
        Require(
            session.SignInSpacingMilliseconds is >= 0 and <= MaximumSignInSpacingMilliseconds &&
            (session.SignInSpacingMilliseconds == 0 ||
                session.Kind is not (RouterPackageSessionKind.AuthorizationHeader
                    or RouterPackageSessionKind.HttpDigest)),
            "A sign-in spacing is at most 30 seconds, for a router that is signed in to.");
    }

    /// <summary>
    /// Checks one port-forward table against the allowed choice tokens. It covers the field names,
    /// protocol words and numbers, port layout, enabled words, rows to keep or skip, the add
    /// requirement and how rows are addressed.
    /// </summary>
    private static void ValidateForwards(
        RouterPackageForwardTable forward, IReadOnlyCollection<string> choices)
    {
        Require(forward?.Table is not null && forward.Fields is not null && forward.Protocols is not null,
            "A port-forward table is incomplete.");
        var fieldNames = forward.Fields;
        Require(fieldNames.Name is not null && fieldNames.Protocol is not null &&
            fieldNames.Target is not null,
            "A port-forward table names its Name, Protocol and Target fields.");
        // Hands the table, the choice tokens and every field this forward uses to ValidateTable;
        // optional fields are included as null.
        ValidateTable(forward.Table, choices,
        [
            fieldNames.Name, fieldNames.Protocol, fieldNames.Target, fieldNames.Enabled,
            fieldNames.Ports, fieldNames.ExternalStart, fieldNames.ExternalEnd, fieldNames.InternalPort,
            fieldNames.InternalStart, fieldNames.InternalEnd, forward.ProtocolNumberField
        ], false);
        // ProtocolNumberField and ProtocolNumbers come as a pair: both set or both null.
        Require(forward.ProtocolNumberField is null == (forward.ProtocolNumbers is null),
            "A protocol number field names its numbers, and numbers name their field.");
        if (forward.ProtocolNumbers is { } numbers)
        {
            // Each number is 1 to 3 ASCII digits, the numbers are distinct, and the keys match
            // Protocols. Tcp "1" with Udp "2" passes; Tcp "1" with Udp "1" does not.
            Require(numbers.Keys.Order(StringComparer.Ordinal).SequenceEqual(
                    forward.Protocols.Keys.Order(StringComparer.Ordinal), StringComparer.Ordinal) &&
                numbers.Values.All(number => number is { Length: >= 1 and <= 3 } &&
                    number.All(char.IsAsciiDigit)) &&
                numbers.Values.Distinct(StringComparer.Ordinal).Count() == numbers.Count,
                "Protocol numbers are distinct numbers for the same protocols as the words.");
        }
        // Exactly one of Ports and ExternalStart is named.
        Require((fieldNames.Ports is null) != (fieldNames.ExternalStart is null),
            "A port-forward table uses either one Ports field or ExternalStart.");
        if (fieldNames.Ports is not null)
        {
            // A single character such as '-' splits the start and end held in the one Ports field.
            Require(forward.RangeSeparator is { Length: 1 },
                "A Ports field names its one-character range separator.");
        }
        Require(fieldNames.InternalStart is null || fieldNames.InternalPort is null,
            "A port-forward table uses InternalPort or InternalStart, not both.");
        Require(forward.RangeInternalPort is "Start" or "Same" or "Empty",
            "A range's internal port is Start, Same or Empty.");
        // Parsed as !UniqueNames || (!OnePortPerRow && !PercentEncodedNames && RowInsert != null),
        // so UniqueNames needs ranges kept in one row, names left as they are, and row-by-row
        // inserts.
        Require(!forward.UniqueNames || !forward.OnePortPerRow && !forward.PercentEncodedNames &&
            forward.Table?.RowInsert is not null,
            "Only a table changed row by row, with names as they are and ranges in one row, " +
            "numbers Peldedex's names apart.");

        // Sorted ordinally, the protocol keys must be Both, Tcp and Udp. Tcp and Udp alone are
        // accepted only when each row holds one protocol, through OnePortPerRow, an HtmlRows or
        // XmlObjects format, or an OnlyRows filter keeping just those two words.
        var keptProtocols = forward.Protocols.Keys.Order(StringComparer.Ordinal).ToArray();
        var keepsProtocolTriple = ((ReadOnlySpan<string>)keptProtocols).SequenceEqual(["Both",
            "Tcp", "Udp"], StringComparer.Ordinal);
        if (!keepsProtocolTriple)
        {
            var oneProtocolPerRow = forward.OnePortPerRow ||
                forward.Table?.Format is RouterPackageTableFormat.HtmlRows or
                    RouterPackageTableFormat.XmlObjects;
            keepsProtocolTriple = (oneProtocolPerRow || KeepsOnlyTcpAndUdpRows(forward)) &&
                ((ReadOnlySpan<string>)keptProtocols).SequenceEqual(["Tcp", "Udp"],
                    StringComparer.Ordinal);
        }
        // Words are 1 to 16 characters and distinct: the Distinct count must equal the key count.
        Require(keepsProtocolTriple && forward.Protocols.Values.All(word =>
            word is { Length: >= 1 and <= 16 }) &&
            forward.Protocols.Values.Distinct(StringComparer.Ordinal).Count() == keptProtocols.Length,
            "A port-forward table names its distinct words for Tcp, Udp and, unless it keeps one " +
            "protocol per forward, Both.");
        if (forward.OnePortPerRow)
        {
            // Such a table has one external port field and no end or internal-start fields.
            Require(fieldNames.ExternalStart is not null && fieldNames.ExternalEnd is null &&
                fieldNames.InternalStart is null && fieldNames.InternalEnd is null,
                "A one-port-per-row table names one external port field (ExternalStart) and no end fields.");
        }
        // Up to 8 fields, each with 1 to 4 values of at most 64 characters and no address.
        Require(forward.KeepUnless.Count <= 8 && forward.KeepUnless.All(pair =>
            FieldName().IsMatch(pair.Key) && pair.Value is { Count: >= 1 and <= 4 } &&
            pair.Value.All(value => value is { Length: <= 64 } && !ContainsAddress(value))),
            "A keep-unless rule names up to 8 fields, each with 1 to 4 plain values.");
        if (forward.VolatileField is { } volatileField)
        {
            // The volatile field needs row-by-row inserts, must be in the table's Fields when the
            // format is Xml, and must differ from every field the forward sets.
            Require(FieldName().IsMatch(volatileField) && forward.Table.RowInsert is not null &&
                (forward.Table.Format != RouterPackageTableFormat.Xml ||
                    forward.Table.Fields.Contains(volatileField)) &&
                volatileField != fieldNames.Name && volatileField != fieldNames.Protocol &&
                volatileField != fieldNames.Target && volatileField != fieldNames.Enabled &&
                volatileField != fieldNames.ExternalStart && volatileField != fieldNames.InternalPort,
                "A short-lived-row field is a field Peldedex does not set, " +
                "in a table changed row by row.");
        }
        var enabledValues = forward.EnabledValues;
        if (enabledValues is not null)
        {
            // Keys are exactly True and False, compared after sorting, and their words differ. The
            // key check runs first, so the indexing cannot miss.
            Require(fieldNames.Enabled is not null && enabledValues
                .Keys.Order(StringComparer.Ordinal).SequenceEqual(["False", "True"], StringComparer.Ordinal) &&
                enabledValues["True"] != enabledValues["False"],
                "Enabled words are given for True and False.");
        }
        if (forward.SinglePortEnd is { } singleEnd)
        {
            // A 1 to 5 digit end value written for single ports, allowed only with ExternalEnd and
            // never with OnePortPerRow.
            Require(fieldNames.ExternalEnd is not null && singleEnd is { Length: >= 1 and <= 5 } &&
                singleEnd.All(char.IsAsciiDigit) && !forward.OnePortPerRow,
                "A single-port end value is a number for a table with an ExternalEnd field.");
        }
        // Up to 4 fields, each with 1 to 4 values of 1 to 64 characters and no address. Any system
        // row needs row-by-row inserts.
        Require(forward.SystemRows.Count <= 4 &&
            forward.SystemRows.All(pair => FieldName().IsMatch(pair.Key) &&
                pair.Value is { Count: >= 1 and <= 4 } && pair.Value.All(value =>
                    value is { Length: >= 1 and <= 64 } && !ContainsAddress(value))) &&
            (forward.SystemRows.Count == 0 || forward.Table.RowInsert is not null),
            "System rows are named by up to 4 fields with 1 to 4 values each, " +
            "in a table changed row by row.");
        Require(!forward.EnabledWhenUnset || forward.EnabledValues is not null,
            "Only a rule with Enabled words may leave its Enabled field out.");
        // DisabledWhen must be non-null, because PlainValueSets refuses null.
        Require(PlainValueSets(forward.DisabledWhen, 4, 4),
            "Not-enabled values name up to 4 fields with 1 to 4 plain values each.");
        Require(!forward.UnreadableRowsLeftOut || forward.Table.RowInsert is not null,
            "Only a table changed row by row leaves unreadable rules out.");
        // The requirement is read with a GET that may use choice tokens. ArrayPath is optional,
        // and Match holds 1 to 4 field-value pairs with no address or token.
        if (forward.AddRequires is { } requirement)
        {
            Require(Enum.IsDefined(requirement.Kind) && requirement.Request is not null,
                "A requirement names what it is and how it is read.");
            ValidateRequest(requirement.Request, false, choices: choices);
            Require(requirement.Request.Method == "GET" && (requirement.ArrayPath is null ||
                FieldName().IsMatch(requirement.ArrayPath)) &&
                requirement.Match is { Count: >= 1 and <= 4 } && requirement.Match.All(pair =>
                    FieldName().IsMatch(pair.Key) && pair.Value is { Length: >= 1 and <= 64 } &&
                    !ContainsAddress(pair.Value) && Token().Matches(pair.Value).Count == 0),
                "A requirement is a GET whose list must hold an item with 1 to 4 plain values.");
        }
        // Parsed as (nothing left out) || (no position tokens). Either no VolatileField, no
        // SystemRows and UnreadableRowsLeftOut false, or neither RowInsert nor RowRemove uses
        // {index} or {number} in its body, query or path. With rows hidden, a position counted
        // over the rows read need not match the row's position on the router.
        Require(forward.VolatileField is null && forward.SystemRows.Count == 0 &&
                !forward.UnreadableRowsLeftOut ||
                !new[] { forward.Table.RowInsert, forward.Table.RowRemove }.Any(request =>
                    request is not null && (BodyTokens(request).Overlaps((string[])["{index}", "{number}"]) ||
                    request.Path.Contains("{index}", StringComparison.Ordinal) ||
                    request.Path.Contains("{number}", StringComparison.Ordinal))),
                "A table that leaves rows out names rows by key, never by position.");
    }

    /// <summary>
    /// True only when the table's OnlyRows filter on the protocol field lists exactly the two
    /// protocol words. Example: Protocols {Tcp: tcp, Udp: udp} with OnlyRows[proto] = [udp, tcp]
    /// matches after sorting. A third word or a missing filter gives false.
    /// </summary>
    private static bool KeepsOnlyTcpAndUdpRows(RouterPackageForwardTable forward)
    {
        if (forward.Table?.OnlyRows is { } onlyRows && forward.Fields?.Protocol is { } protocol &&
            onlyRows.TryGetValue(protocol, out var kept) &&
            forward.Protocols is { Count: 2 } protocols)
        {
            return kept.Order(StringComparer.Ordinal).SequenceEqual(
                protocols.Values.Order(StringComparer.Ordinal), StringComparer.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// Checks one reservation table against the tokens it may use. The DHCP server is found in one
    /// of three mutually exclusive ways: a serving routine, a ServingServer lookup, or a plain
    /// DhcpEnabledPath setting. Naming, identity, reserved-field and client-row rules follow.
    /// </summary>
    private static void ValidateReservations(
        RouterPackageReservationTable reservations, IReadOnlyCollection<string> choices)
    {
        Require(reservations.Table is not null, "A reservation table is incomplete.");
        ValidateTable(reservations.Table, choices,
        [
            reservations.NameField, reservations.HardwareAddressField, reservations.Ipv4Field,
            reservations.ReservedField, reservations.ServingServer?.ServerField, reservations.ServingField,
            reservations.HostNameField
        ], reservations.ClientRows);
        // A host name field is allowed only with the comment name style. It must differ from the
        // name, hardware-address and IPv4 fields and be absent from the table defaults.
        Require(reservations.HostNameField is null ||
            (FieldName().IsMatch(reservations.HostNameField) &&
            reservations.NameStyle == RouterPackageReservationNameStyle.PeldedexComment &&
            !new[] { reservations.NameField, reservations.HardwareAddressField, reservations.Ipv4Field }
                 .Contains(reservations.HostNameField) &&
            !reservations.Table!.Defaults.ContainsKey(reservations.HostNameField)),
            "A host name field sits beside a comment-style name, in a field of its own.");
        if (reservations.ServingRoutine is { } routine)
        {
            // A serving routine excludes every other DHCP setting and client rows, and needs
            // row-by-row inserts or an IndexedForm table.
            Require(Enum.IsDefined(routine) &&
                reservations.ServingServer is null &&
                reservations.DhcpEnabledPath is null && reservations.DhcpEnabledValue is null &&
                reservations.DhcpRead is null && !reservations.DhcpOnWhenUnset &&
                !reservations.ClientRows && reservations.ActiveRows.Count == 0 &&
                (reservations.Table!.RowInsert is not null ||
                    reservations.Table.Format == RouterPackageTableFormat.IndexedForm),
                "A table with a serving routine names no other DHCP setting and is changed row by row " +
                "or as a numbered form.");
            // ServingField is named for exactly one routine value. Then it is a plain field of its
            // own, distinct from the name, address and host-name fields and absent from the
            // defaults.
            Require(((routine == RouterPackageServingRoutine.OpnSenseKea) ==
                (reservations.ServingField is not null)) &&
                (reservations.ServingField is null || (FieldName().IsMatch(reservations.ServingField) &&
                !new[] { reservations.NameField, reservations.HardwareAddressField, reservations.Ipv4Field, reservations.HostNameField }
                     .Contains(reservations.ServingField) && !reservations.Table!.Defaults.ContainsKey(reservations.ServingField))),
                "A serving routine that names a server keeps it in a field of its own;" +
                " one that does not names none.");
        }
        else
        {
            Require(reservations.ServingField is null,
                "Only a table with a serving routine names its server field.");
        }
        if (reservations.ServingServer is { } server)
        {
            var table = reservations.Table;
            // A ServingServer lookup excludes the plain DHCP on/off setting, a DHCP read and
            // client rows.
            Require(reservations.DhcpEnabledPath is null && reservations.DhcpEnabledValue is null && reservations.DhcpRead is null &&
                !reservations.DhcpOnWhenUnset && !reservations.ClientRows,
                "A table that finds its serving DHCP server names no other DHCP setting.");
            Require(server.ServersRead is not null && server.AddressesRead is not null,
                "A serving server names its two reads.");
            ValidateRequest(server.ServersRead, false, choices: choices);
            ValidateRequest(server.AddressesRead, false, choices: choices);
            var names = new[]
            {
                server.ServerName, server.ServerInterface, server.AddressCidr, server.AddressInterface,
                server.ServerField
            };
            // Both reads are GETs and all five names are plain field names. ServerField is a field
            // of its own, absent from the defaults, and LeftOut follows the plain value-set
            // limits.
            Require(server.ServersRead.Method == "GET" && server.AddressesRead.Method == "GET" &&
                names.All(name => name is not null && FieldName().IsMatch(name)) &&
                server.ServerField != reservations.NameField &&
                server.ServerField != reservations.HardwareAddressField &&
                server.ServerField != reservations.Ipv4Field &&
                !table!.Defaults.ContainsKey(server.ServerField) &&
                PlainValueSets(server.LeftOut, 4, 4),
                "A serving server is read with two GETs of plainly named fields, " +
                "and named in a field of its own.");
        }
        else if (reservations.ServingRoutine is null)
        {
            // With neither a routine nor a server lookup, DhcpEnabledPath must match FieldName or
            // AnswerPath, where null counts as empty and fails. DhcpEnabledValue must be 1 to 16
            // characters.
            Require((FieldName().IsMatch(reservations.DhcpEnabledPath ?? "") ||
                AnswerPath().IsMatch(reservations.DhcpEnabledPath ?? "")) &&
                reservations.DhcpEnabledValue is { Length: >= 1 and <= 16 },
                "A reservation table says where the DHCP server's on/off setting is.");
        }
        Require(Enum.IsDefined(reservations.NameStyle),
            "A reservation table names its reservations Peldedex's way.");
        // 0, or 16 to 64; a limit of 10 is refused.
        Require(reservations.NameMaxLength is 0 or >= 16 and <= 64,
            "A reservation name limit is between 16 and 64 characters.");
        // At most 8 distinct key names, each possibly starting with a dot; tables of client rows
        // name none.
        Require(reservations.IdentityFields is { Count: <= 8 } identity &&
            identity.All(field => field is not null && KeyName().IsMatch(field)) &&
            identity.Distinct(StringComparer.Ordinal).Count() == identity.Count &&
            (identity.Count == 0 || !reservations.ClientRows),
            "A reservation's identity names at most 8 fields once each.");
        // ActiveRows needs the table to have an OnlyRows filter that leaves those leases out.
        Require(PlainValueSets(reservations.ActiveRows, 4, 4) &&
            (reservations.ActiveRows.Count == 0 || reservations.Table!.OnlyRows.Count > 0),
            "Leases in use are named by up to 4 fields, in a table that leaves them out of its " +
            "reservations.");
        Require(reservations.HardwareAddressSeparator is ":" or "-",
            "A hardware address is written with : or - between its bytes.");
        // When the setting may be missing, the path must contain a dot so it names the object that
        // holds the setting.
        Require(!reservations.DhcpOnWhenUnset || (reservations.DhcpEnabledPath?.Contains('.') == true),
            "A DHCP setting that may be left out names the object that holds it.");
        var dhcpRead = reservations.DhcpRead;
        if (dhcpRead is not null)
        {
            ValidateRequest(dhcpRead, false, choices: choices);
            Require(dhcpRead.Method is "GET" or "POST",
                "The DHCP server's page is read with a GET or a POST that only asks.");
        }
        // The field, on value and off value are all set or all null. When set, the table holds
        // client rows and the two values are distinct strings of 1 to 16 characters.
        Require((reservations.ReservedField is null) == (reservations.ReservedValue is null) &&
            (reservations.ReservedField is null) == (reservations.UnreservedValue is null) &&
            (reservations.ReservedField is null || (reservations.ClientRows &&
            reservations.ReservedValue is { Length: >= 1 and <= 16 } &&
            reservations.UnreservedValue is { Length: >= 1 and <= 16 } &&
            reservations.ReservedValue != reservations.UnreservedValue)),
            "A reserved-address field names distinct on and off values, in a client table.");
        if (reservations.ClientRows)
        {
            var table = reservations.Table!;
            // A client table is read whole and changed only through Update; Write, RowInsert and
            // CountRead are refused.
            Require(reservations.Update is not null &&
                table.Write is null && table.RowInsert is null && table.CountRead is null,
                "A client table is read whole and changed one client's row at a time with an update.");
            // The update is a POST or PUT with {row} and {key} as its row tokens, and removal lets
            // {key} stand in the path.
            ValidateRequest(reservations.Update, true, ["{row}", "{key}"], choices,
                removal: true, update: true);
            var updateTokens = BodyTokens(reservations.Update);
            var bodyToken = reservations.Update.Path.Contains("{key}", StringComparison.Ordinal);
            // The body tokens, leaving out choices, must include {row} and use nothing besides
            // {row} and {key}.
            Require(updateTokens.Contains("{row}") && updateTokens.IsSubsetOf(["{row}", "{key}"]),
                "A client table's update sends {row}.");
            // A JsonArray table needs a KeyName key field and {key} in its path or body. An Xml
            // table carries no key, lists HardwareAddressField among its fields and uses no {key}.
            // Any other format is refused.
            Require(table.Format switch
            {
                RouterPackageTableFormat.JsonArray =>
                    table.KeyField is { } key && KeyName().IsMatch(key) &&
                    (bodyToken || updateTokens.Contains("{key}")),
                RouterPackageTableFormat.Xml =>
                    table.KeyField is null && table.Fields.Contains(reservations.HardwareAddressField) &&
                    !bodyToken && !updateTokens.Contains("{key}"),
                _ => false
            }, "A JSON client table names its key field and sends {key}; an XML client table sends the " +
                "hardware address in {row}.");
        }
        else
        {
            Require(reservations.Update is null, "Only a client table has an update.");
        }
    }
    /// <summary>
    /// Regex.Escape turns { into \{ and leaves } alone, so the escaped {i} reads \{i} and becomes a
    /// named group of 1 to 3 digits. Example: port{i}_name gives
    /// ^port(?&lt;index&gt;[0-9]{1,3})_name$, which matches port12_name with index 12.
    /// </summary>
    public static Regex IndexedName(string control) => new(
        "^" + Regex.Escape(control).Replace(@"\{i}", "(?<index>[0-9]{1,3})", StringComparison.Ordinal) +
        "$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches a lower-case control name holding one {i}, with up to 23 letters, digits or
    /// underscores on either side.
    /// </summary>
    [GeneratedRegex(@"^[a-z][a-z0-9_]{0,23}\{i\}[a-z0-9_]{0,23}$", RegexOptions.CultureInvariant)]
    private static partial Regex IndexedControl();

    /// <summary>
    /// Whether a pattern has Peldedex's row shape: 3 to 240 characters without control characters,
    /// compiling to exactly one capture besides the whole match.
    /// </summary>
    internal static bool IsRowPattern(string pattern)
    {
        // Length and control characters are checked before anything is compiled.
        if (pattern is not { Length: >= 3 and <= 240 } || pattern.Any(char.IsControl))
        {
            return false;
        }
        try
        {
            // Group numbers include 0 for the whole match, so a length of 2 means exactly one
            // capture: id=(\d+) passes and (a)(b) fails. A syntax error raises ArgumentException,
            // and a construct the non-backtracking engine cannot run raises NotSupportedException;
            // both count as not a row pattern.
            return RowPattern(pattern).GetGroupNumbers().Length == 2;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Compiles a row pattern, keeping a limited number of them for reuse.</summary>
    public static Regex RowPattern(string pattern)
    {
        if (RowPatterns.TryGetValue(pattern, out var cached))
        {
            return cached;
        }
        // NonBacktracking keeps matching time linear in the input, and Singleline lets . cross
        // line breaks in a page.
        var compiled = new Regex(pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant |
            RegexOptions.NonBacktracking);
        // Once the cache holds MaximumRowsLimit entries, new patterns are still compiled and
        // returned but no longer kept.
        if (RowPatterns.Count < MaximumRowsLimit)
        {
            RowPatterns.TryAdd(pattern, compiled);
        }
        return compiled;
    }

    /// <summary>
    /// Checks one request. When rowTokens is null, write lets a body use {list}, {rows} or
    /// {document}; rowTokens, when given, replaces those defaults. Choices may appear in any
    /// template. Removal allows DELETE and {key} in the path, and update or put requires POST or
    /// PUT.
    /// </summary>
    private static void ValidateRequest(RouterPackageRequest request, bool write,
        IReadOnlyCollection<string>? rowTokens = null, IReadOnlyCollection<string>? choices = null,
        bool removal = false, bool update = false, bool put = false)
    {
        choices ??= [];
        // With update or put the method must be POST or PUT; otherwise GET or POST, or DELETE when
        // removal is set.
        Require(request is not null && (update || put
            ? request.Method is "POST" or "PUT"
            : request.Method is "GET" or "POST" || (removal && request.Method == "DELETE")),
            "A request is a GET or POST.");
        // Allowed tokens become x so the path can be matched, and any other token stays and fails
        // the next check. With removal, /api/rules/{key} becomes /api/rules/x and passes, while
        // /api/{row} keeps its token and fails.
        var path = Token().Replace(request.Path ?? "",
            match => choices.Contains(match.Value) || (removal && match.Value == "{key}") ? "x" : match.Value);
        // No empty segment and no .., so the path stays a plain path on the router; a lone brace
        // fails too.
        Require(RouterPath().IsMatch(path) && !path.Contains("//", StringComparison.Ordinal) &&
            !path.Contains("..", StringComparison.Ordinal) && Token().Matches(path).Count == 0 &&
            !path.Contains('{'), "A request path is a plain path on the router.");
        Require(request.Referer is null || (RouterPath().IsMatch(request.Referer) &&
            !request.Referer.Contains("//", StringComparison.Ordinal)), "A referer is a path on the router.");
        Require(request.WaitAfterMilliseconds is >= 0 and <= MaximumWaitMilliseconds,
            "A wait is at most 30 seconds.");
        // Parsed as (1000 to 120000) or 0, so 0 is also accepted.
        Require(request.TimeoutMilliseconds is >= 1000 and <= MaximumTimeoutMilliseconds or 0,
            "A request's time limit is between 1 and 120 seconds.");
        Require(request.Headers.Count <= 8 && request.Form.Count <= 24,
            "A request has at most 8 headers and 24 form fields.");
        foreach (var (name, value) in request.Headers)
        {
            // Headers may not set a reserved name. Their values may use choice tokens and URLs but
            // never IPv4 addresses.
            Require(HeaderName().IsMatch(name) && !IsReservedHeader(name) && value.Length <= 200,
                "A request header is named plainly and is not reserved.");
            ValidateTemplate(value, choices, allowUri: true);
        }
        Require(request.Query.Count <= 24, "A request has at most 24 query parameters.");
        foreach (var (name, value) in request.Query)
        {
            Require(FieldName().IsMatch(name) && value.Length <= 200,
                "A query parameter is named plainly.");
            // Query values may use the choices and whatever row tokens were given.
            ValidateTemplate(value, [.. choices, .. rowTokens ?? []]);
        }
        foreach (var (field, value) in request.Form)
        {
            Require(FieldName().IsMatch(field) && value.Length <= 200, "A form field is named plainly.");
            // Form values may use the choices and the row tokens; without row tokens, a write may
            // also use {list}.
            ValidateTemplate(value,
                [.. choices, .. rowTokens ?? (write ? ["{list}"] : Array.Empty<string>())]);
        }
        // At most one of form, JSON or XML is sent.
        Require(new[] { request.Form.Count > 0, request.Json is not null, request.Xml is not null }
            .Count(used => used) <= 1, "A request sends a form, JSON or XML, not more than one.");
        // Only POST and PUT carry a body.
        Require(request.Method is "POST" or "PUT" ||
            (request.Form.Count == 0 && request.Json is null && request.Xml is null),
            "A GET sends no body.");
        Require(request.ResultPath is null || FieldPath().IsMatch(request.ResultPath),
            "A request's result path is a field path.");
        // A request's own success value needs its ResultPath, is 1 to 60 characters, has no
        // surrounding whitespace and contains no brace.
        Require(request.ResultOk is null || (request.ResultPath is not null &&
            request.ResultOk.Length is >= 1 and <= 60 && request.ResultOk.Trim() == request.ResultOk &&
            !request.ResultOk.Contains('{')),
            "A request's own success value is plain text beside its result path.");
        // Only a read may name EmptyAnswer: 8 to 120 plain characters without tokens.
        Require(request.EmptyAnswer is null || (!write &&
            request.EmptyAnswer.Length is >= 8 and <= 120 &&
            !request.EmptyAnswer.Any(char.IsControl) && Token().Matches(request.EmptyAnswer).Count == 0),
            "Only a read names the plain text that means an empty table.");
        // Parsed as !OmitEmptyValues || (write && body), so leaving out empty values needs a write
        // with a JSON or form body.
        Require(!request.OmitEmptyValues || write &&
            (request.Json is not null || request.Form.Count > 0),
            "Only a write with a JSON body or a form leaves out empty values.");
        if (request.FormPage is { } page)
        {
            var pagePath = Token().Replace(page,
                match => choices.Contains(match.Value) ? "x" : match.Value);
            // The form page gets the same plain-path checks as the path, after its choices are
            // replaced, and only a form POST that writes may name one.
            Require(write && request.Method == "POST" && request.Form.Count > 0 &&
                RouterPath().IsMatch(pagePath) && !pagePath.Contains("//", StringComparison.Ordinal) &&
                !pagePath.Contains("..", StringComparison.Ordinal) && !pagePath.Contains('{'),
                "Only a form write copies a form, from a plain page on the router.");
        }
        // Taking the action from the form page needs a FormPage, no ? in the path and no query
        // parameters.
        Require(!request.ActionFromFormPage ||
            (request.FormPage is not null && !(request.Path ?? "").Contains('?') &&
                request.Query.Count == 0),
            "Only a request that reads a form page takes its address from the page's form, " +
            "and its own path has no query.");
        Require(!request.RedirectIsSuccess || (request.Method == "POST" && request.Form.Count > 0),
            "Only a form POST counts a redirect as success.");
        // An error pattern is allowed only on a POST and must be a valid row pattern with one
        // capture.
        Require(request.ErrorPattern is null || (request.Method == "POST" &&
            IsRowPattern(request.ErrorPattern)),
            "Only a POST names the pattern of the router's reason for a refusal, with one capture.");
        if (request.Json is { } json)
        {
            Require(json.Length is <= 2048, "A JSON body template is at most 2 KiB.");
            // When no row tokens are given, a write's JSON may use {rows} and {document}. Each
            // token then becomes null, and the result must parse as JSON.
            ValidateTemplate(json,
                [.. choices, .. rowTokens ?? (write ? ["{rows}", "{document}"] : Array.Empty<string>())]);
            var filled = Token().Replace(json, "null");
            try
            {
                using var document = JsonDocument.Parse(filled);
            }
            catch (JsonException)
            {
                throw new InvalidDataException("A JSON body template is not JSON once its tokens are filled.");
            }
        }
        if (request.Xml is { } xml)
        {
            Require(xml.Length is <= 4096, "An XML body template is at most 4 KiB.");
            ValidateTemplate(xml, [.. choices, .. rowTokens ?? (write ? ["{rows}"] : Array.Empty<string>())],
                allowUri: true);
            // Tokens are removed rather than replaced. The text is then read through with DTDs
            // prohibited and no resolver, so a declaration fails instead of being processed, and
            // the whole body must be well-formed.
            var body = Token().Replace(xml, string.Empty);
            try
            {
                using var text = new StringReader(body);
                using var reader = XmlReader.Create(text, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
                });
                while (reader.Read())
                {
                }
            }
            catch (XmlException)
            {
                throw new InvalidDataException("An XML body template is not well-formed XML once its tokens are filled.");
            }
        }
    }

    /// <summary>
    /// Collects the tokens in form values, query values and the JSON or XML body, but not in the
    /// path or headers, and leaves out choice tokens.
    /// </summary>
    private static HashSet<string> BodyTokens(RouterPackageRequest request) => request.Form.Values
        .Concat(request.Query.Values).Append(request.Json ?? "").Append(request.Xml ?? "")
        .SelectMany(value => Token().Matches(value).Select(match => match.Value))
        .Where(token => !token.StartsWith("{choice.", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
    /// <summary>
    /// True when any token at all appears anywhere in the request, the path and headers included.
    /// </summary>
    private static bool DetectUsesSecrets(RouterPackageRequest request) =>
        request.Headers.Values.Concat(request.Form.Values).Concat(request.Query.Values)
            .Append(request.Json ?? "").Append(request.Xml ?? "").Append(request.Path ?? "")
            .Any(value => Token().IsMatch(value));

    /// <summary>
    /// Each token must be known, either a fixed Tokens entry or a {choice.…} or {row.…} name, and
    /// must also be in allowed. With allowUri a URL may appear but never an IPv4 address; without
    /// it, ContainsAddress refuses both.
    /// </summary>
    private static void ValidateTemplate(
        string value, IReadOnlyCollection<string> allowed, bool allowUri = false)
    {
        foreach (Match token in Token().Matches(value))
        {
            Require((Tokens.Contains(token.Value) ||
                token.Value.StartsWith("{choice.", StringComparison.Ordinal) ||
                token.Value.StartsWith("{row.", StringComparison.Ordinal)) &&
                allowed.Contains(token.Value),
                $"A template uses a token it may not use here ({token.Value}).");
        }
        Require(allowUri ? !ContainsIpv4(value) : !ContainsAddress(value), "A template holds no addresses.");
    }

    /// <summary>
    /// An ordinal case-insensitive match on headers that carry routing, framing, cookies or
    /// credentials; a package header may not set any of them.
    /// </summary>
    private static bool IsReservedHeader(string name) =>
        name.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Referer", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Connection", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Authorization", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase) ||
        name.Equals("HNAP_AUTH", StringComparison.OrdinalIgnoreCase);

    // Whether a value holds an IPv4 address or a URL.
    internal static bool ContainsAddress(string value) =>
        ContainsIpv4(value) || value.Contains("://", StringComparison.Ordinal);
    internal static bool ContainsIpv4(string value) =>
        Regex.IsMatch(value, @"\b\d{1,3}(\.\d{1,3}){3}\b", RegexOptions.CultureInvariant);

    /// <summary>
    /// The single way a rule fails: the message becomes the InvalidDataException text the caller
    /// sees.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException(message);
        }
    }

    // Formats a number the same way whatever the current culture.
    internal static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the listing of an already-read package: its identity, support and guidance, with the
    /// SHA-256 and length of the bytes it was read from.
    /// </summary>
    /// <exception cref="InvalidDataException">The package or its bytes are not valid.</exception>
    public static RouterPackageListing ListingOf(RouterPackage package, ReadOnlySpan<byte> bytes)
    {
        // Validates the package first, then applies the same byte-length limit as Parse.
        Validate(package);
        if (bytes.Length is > MaximumBytes or 0)
        {
            throw new InvalidDataException("A router package must be between 1 byte and 32 KiB.");
        }
        // Replaces the hash and length Describe computed from its own serialization with those of
        // the bytes given.
        return Describe(package) with
        {
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            Length = bytes.Length
        };
    }

    /// <summary>
    /// Builds the listing without validating. Sha256 and Length here cover JsonSerializer output
    /// with Options, which Serialize further normalises and ends with a newline, so ListingOf
    /// overwrites both with the bytes actually read.
    /// </summary>
    public static RouterPackageListing Describe(RouterPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(package, Options);
        return new RouterPackageListing
        {
            PackageId = package.PackageId,
            Family = package.Family ?? package.PackageId,
            Revision = package.Revision,
            PublishedAtUtc = package.PublishedAtUtc,
            MinimumPeldedexVersion = package.MinimumPeldedexVersion,
            DisplayName = package.DisplayName,
            ShortName = package.ShortName,
            Scheme = package.Scheme,
            Port = package.Port,
            HttpFallback = package.HttpFallback,
            Level = package.Level,
            Evidence = package.Evidence,
            SessionKind = package.Session.Kind,
            Detect = package.Detect,
            Guidance = package.Guidance,
            Reservations = package.Reservations is not null,
            Sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
            Length = bytes.Length
        };
    }

    /// <summary>
    /// Parse validates, and ListingOf validates again and hashes the same bytes.
    /// </summary>
    public static RouterPackageListing ListingOf(ReadOnlySpan<byte> bytes) => ListingOf(Parse(bytes), bytes);

    /// <summary>
    /// Reads a package exactly as its listing committed to it: the bytes have the length and
    /// SHA-256 the listing names, and the listing built from them serializes to the same bytes
    /// as the listing given.
    /// </summary>
    /// <exception cref="InvalidDataException">The bytes are not the package the listing describes.</exception>
    public static RouterPackage ParseListed(RouterPackageListing listing, ReadOnlySpan<byte> bytes)
    {
        // The listing is validated before the bytes are looked at, and length and hash are
        // compared before any parsing.
        ValidateListing(listing);
        if (bytes.Length != listing.Length ||
            !string.Equals(Convert.ToHexStringLower(SHA256.HashData(bytes)), listing.Sha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The router package does not have the bytes its listing names.");
        }
        var package = Parse(bytes);
        // Rebuilds the listing from the parsed package and compares both compact serialized forms
        // byte for byte, so any listed field that differs from the package is refused.
        if (!SerializeListing(ListingOf(package, bytes))
            .AsSpan().SequenceEqual(SerializeListing(listing)))
        {
            throw new InvalidDataException("The router package does not match its listing.");
        }
        return package;
    }

    /// <summary>
    /// Compact output, used by SerializeListing, so listing comparisons do not depend on
    /// indentation.
    /// </summary>
    private static readonly JsonSerializerOptions ListingOptions = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Validates before serializing, so an invalid listing is never turned into bytes.
    /// </summary>
    public static byte[] SerializeListing(RouterPackageListing listing)
    {
        ValidateListing(listing);
        return JsonSerializer.SerializeToUtf8Bytes(listing, ListingOptions);
    }

    /// <summary>
    /// Applies the same rule as the package overload: major, minor and build, with an unset build
    /// taken as 0.
    /// </summary>
    public static bool IsUsableBy(RouterPackageListing listing, Version peldedex) =>
        Version.TryParse(listing.MinimumPeldedexVersion, out var minimum) &&
        new Version(peldedex.Major, peldedex.Minor, Math.Max(0, peldedex.Build)) >= minimum;

    /// <summary>Checks a listing against the same rules a package is checked by.</summary>
    public static void ValidateListing(RouterPackageListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        try
        {
            ValidateListingCore(listing);
        }
        catch (Exception exception) when (exception is NullReferenceException
            or ArgumentNullException or InvalidOperationException or KeyNotFoundException)
        {
            throw new InvalidDataException("A router package listing is missing a required value.", exception);
        }
    }

    /// <summary>
    /// Mirrors ValidateCore's checks on the fields a listing has. Family is required here because
    /// Describe fills it from the ID, and Reservations is only a flag.
    /// </summary>
    static void ValidateListingCore(RouterPackageListing listing)
    {
        Require(listing.PackageId is not null && PackageIdText().IsMatch(listing.PackageId),
            "A router package ID is lower-case letters, digits and hyphens.");
        Require(!RouterDefinitionCodec.KnownRouters.ContainsKey(listing.PackageId) &&
            !RouterDefinitionCodec.RetiredRouters.ContainsKey(listing.PackageId),
            "A router package may not reuse the ID of a driver that is or was compiled in.");
        Require(listing.Family is not null && PackageIdText().IsMatch(listing.Family),
            "A router package's family is lower-case letters, digits and hyphens.");
        Require(listing.Revision >= 1, "A router package revision starts at 1.");
        Require(listing.MinimumPeldedexVersion is not null &&
            HostVersion().IsMatch(listing.MinimumPeldedexVersion),
            "A router package's minimum Peldedex version must look like 0.9.323.");
        Require(listing.DisplayName is not null && Label().IsMatch(listing.DisplayName),
            "A router package's display name is short plain text.");
        Require(listing.ShortName is not null && Label().IsMatch(listing.ShortName) &&
            listing.ShortName.Length <= 24,
            "A router package's short name is at most 24 plain characters.");
        Require(listing.Scheme is "http" or "https", "A router package reaches the router over http or https.");
        Require(listing.Port is null or >= 1 and <= 65535,
            "A router package's port is between 1 and 65535.");
        Require(!listing.HttpFallback || (listing.Scheme == "https" && listing.Port is null),
            "Only a package reached over https on its usual port falls back to http.");
        Require(Enum.IsDefined(listing.Level) && Enum.IsDefined(listing.SessionKind),
            "A router package listing names a known level and sign-in.");
        Require(listing.Evidence is { Count: >= 1 and <= 64 },
            "A router package lists between 1 and 64 pieces of evidence.");
        foreach (var evidence in listing.Evidence)
        {
            Require(evidence is not null && Label().IsMatch(evidence.Model ?? "") &&
                Label().IsMatch(evidence.Firmware ?? "") && Enum.IsDefined(evidence.Level) &&
                evidence.Date.Year is >= 2000 and <= 2100 &&
                (evidence.Source ?? "").Length is >= 1 and <= 200 &&
                !ContainsAddress(evidence.Source),
                "A router package's evidence entry is incomplete or malformed.");
        }
        Require(listing.Evidence.Max(evidence => evidence.Level) == listing.Level,
            "A router package's level is the highest level its evidence reached.");
        Require((listing.Guidance is null) == (listing.SessionKind != RouterPackageSessionKind.None),
            "Only a guidance package has no sign-in, and a guidance package never signs in.");
        // A guidance listing has a defined guidance kind and no reservations.
        Require(listing.Guidance is null ||
            (Enum.IsDefined(listing.Guidance.Kind) && !listing.Reservations),
            "A guidance package has no tables.");
        ValidateDetect(listing.Detect, listing.Guidance is not null, listing.SessionKind);
        var sha256 = listing.Sha256;
        // Requires 64 lower-case hex characters, the form ToHexStringLower writes, so an
        // upper-case hash is refused.
        Require(sha256 is not null && sha256.Length == 64 &&
            sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'),
            "A router package listing names the package's SHA-256.");
        // The same 1 byte to 32 KiB bounds that Parse enforces on the bytes themselves.
        Require(listing.Length is >= 1 and <= MaximumBytes,
            "A router package is between 1 byte and 32 KiB.");
    }

    // The detection checks a listing carries, the same as a package's own.
    private static void ValidateDetect(RouterPackageDetect detect, bool guidance,
        RouterPackageSessionKind session)
    {
        // Repeats ValidateCore's detection checks for a listing, plus the rule that guidance
        // detection sends no body and the GET rule of the /cgi/json-req kind.
        Require(detect is not null, "A router package needs a read-only detection request.");
        ValidateRequest(detect.Request, false);
        Require(detect.Request.Method is "GET" or "POST", "Detection is a GET or POST.");
        Require(detect.AllMarkers.Count + detect.JsonEquals.Count >= 1,
            "Detection needs at least one marker.");
        Require(detect.AllMarkers.Concat(detect.NoneOfMarkers)
            .All(marker => marker is { Length: >= 3 and <= 120 }),
            "A detection marker is 3 to 120 characters.");
        Require(!detect.RefusedPageCounts ||
            (detect.AllMarkers.Count >= 1 && detect.Request.Method == "GET"),
            "Only a GET with markers counts a sign-in page served as refused.");
        foreach (var (path, value) in detect.JsonEquals)
        {
            Require(FieldName().IsMatch(path) && value is { Length: >= 1 and <= 120 },
                "A detection JSON check names a path and a value.");
        }
        Require(!DetectUsesSecrets(detect.Request),
            "Detection never sends the user name or password.");
        if (guidance)
        {
            Require(detect.Request.Form.Count == 0 && detect.Request.Json is null &&
                detect.Request.Xml is null,
                "A guidance package recognises the router with a request that sends nothing.");
        }
        if (session == RouterPackageSessionKind.SagemcomXmo)
        {
            Require(detect.Request.Method == "GET",
                "A Sagemcom package detects the router with a GET of its own page.");
        }
    }
}
