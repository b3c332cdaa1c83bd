using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Licensing;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.ManagedPorts;

/// <summary>Which router families this PC may manage, fetched from peldedex.ca.</summary>
/// <remarks>
/// <para>
/// It proves holding a family's signed grant, fetches that family's packages, verifies both, and keeps
/// fetched packages for this PC's own use.
/// </para>
/// </remarks>
internal sealed partial class RouterEntitlements : IRouterPackageSource
{
    /// <summary>How long a decided answer is reused without asking peldedex.ca again.</summary>
    internal static readonly TimeSpan RefusalKept = TimeSpan.FromHours(1);

    /// <summary>How long an undecided answer is reused without asking peldedex.ca again.</summary>
    internal static readonly TimeSpan UnavailableKept = TimeSpan.FromMinutes(10);

    /// <summary>The recorded revisions kept per package and family, the current one and the last good one.</summary>
    internal const int KeptRevisions = 2;

    private sealed record Holding(string Family, bool Licensed, DateTimeOffset GrantedAtUtc);

    private sealed record Document(int SchemaVersion, IReadOnlyList<Holding> Families);

    /// <summary>An answer's package body with its grant header, or the terminal refusal of it.</summary>
    private sealed record Answer(byte[]? Body, string? Grant, RouterEntitlement? Refusal);

    private readonly PeldedexPaths paths;
    private readonly IPeldedexCaRequestSigner signer;
    private readonly HttpClient http;
    private readonly Uri route;
    private readonly IReadOnlyDictionary<string, string>? keys;
    private readonly ILogger? logger;
    private readonly TimeProvider time;
    private readonly AtomicJsonStore json = new();
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Dictionary<string, RouterPackage> parsed = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (RouterEntitlement Answer, DateTimeOffset Kept)> recent = new(StringComparer.Ordinal);
    private RouterPackageKeptNames? keptNamesValue;

    internal RouterEntitlements(
        PeldedexPaths paths,
        IPeldedexCaRequestSigner signer,
        HttpClient http,
        Uri? route = null,
        IReadOnlyDictionary<string, string>? keys = null,
        ILogger? logger = null,
        TimeProvider? timeProvider = null)
    {
        this.time = timeProvider ?? TimeProvider.System;
        this.paths = paths ?? throw new ArgumentNullException(nameof(paths));
        this.signer = signer ?? throw new ArgumentNullException(nameof(signer));
        this.http = http ?? throw new ArgumentNullException(nameof(http));
        // The default ends in a slash so relative addresses such as "{family}/compiled-in" are
        // appended to it. Without the slash, its last segment would be replaced.
        this.route = route ?? new Uri("https://peldedex.ca/peldedex/licence/v2/router/");
        this.keys = keys;
        this.logger = logger;
    }

    /// <summary>The kept names, created on first use.</summary>
    internal RouterPackageKeptNames KeptNames => keptNamesValue ??= new RouterPackageKeptNames(paths);

    /// <summary>Where the router families this PC holds are recorded.</summary>
    internal string FamiliesPath => Path.Combine(paths.DataDirectory, "ManagedPorts", "router-families.json");

    /// <summary>Where fetched packages are kept, one file per package revision.</summary>
    internal string PackagesDirectory => Path.Combine(paths.DataDirectory, "ManagedPorts", "router-packages");

    /// <summary>The families this PC currently manages.</summary>
    internal async Task<IReadOnlyList<string>> HeldFamiliesAsync(CancellationToken cancellationToken)
    {
        // The gate serialises every read and write of the families file and the packages
        // directory; ReadAsync and HoldAsync run only under it.
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return (await ReadAsync(cancellationToken).ConfigureAwait(false))
                .Select(holding => holding.Family).Order(StringComparer.Ordinal).ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Proves this PC may manage a family's compiled-in port, holding or newly acquired.</summary>
    internal async Task<RouterEntitlement> EnsureCompiledInAsync(string family, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrEmpty(family);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A recorded holding answers at once, before any kept refusal or request.
            if ((await ReadAsync(cancellationToken).ConfigureAwait(false)).Any(holding => holding.Family == family))
            {
                return new RouterEntitlement(RouterEntitlementState.Allowed, family, null, null);
            }

            if (Recent(family) is { } kept)
            {
                return kept;
            }

            var address = new Uri(route, $"{family}/compiled-in");
            var answer = await AskAsync(address, cancellationToken).ConfigureAwait(false);
            if (answer.Refusal is { } refusal)
            {
                // An unreachable or unknown answer is remembered here too, so the next compiled-in
                // check asks again only after ten minutes.
                return Remember(refusal with { Family = family });
            }

            // Accepted only from HTTP 200; an absent grant, or one that does not verify, leaves the
            // port unavailable to this PC rather than silently managed.
            SignedDocument? signed = null;
            try
            {
                // GetProperty throws KeyNotFoundException when "grant" is absent and
                // InvalidOperationException when the root is not an object. Both, like malformed
                // JSON, leave signed null.
                using var document = JsonDocument.Parse(answer.Body!);
                signed = JsonSerializer.Deserialize<SignedDocument>(document.RootElement.GetProperty("grant"));
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException)
            {
            }

            var grant = RouterGrant.Read(signed, family, keys);
            if (grant is null)
            {
                return Remember(new RouterEntitlement(RouterEntitlementState.Unavailable, family, null, null));
            }

            await HoldAsync(grant, cancellationToken).ConfigureAwait(false);
            return new RouterEntitlement(RouterEntitlementState.Allowed, family, null, null);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Proves this PC may manage a listed package's portion and keeps it for its Enroll.</summary>
    internal async Task<RouterEntitlement> EnsurePackageAsync(RouterPackageListing listing, CancellationToken cancellationToken) => (await LoadAsync(listing, cancellationToken).ConfigureAwait(false)).Entitlement;

    /// <summary>Returns a listing's fetched package, refusing when this PC is not entitled to its family.</summary>
    public async Task<RouterPackage> GetAsync(RouterPackageListing listing, CancellationToken cancellationToken)
    {
        var (entitlement, package) = await LoadAsync(listing, cancellationToken).ConfigureAwait(false);
        // Every Allowed result from LoadAsync carries a package, so a null package always comes
        // with a refusal or an unavailable answer.
        return package ?? throw new RouterNotEntitledException(
            entitlement,
            RouterEntitlementText.Describe(entitlement, listing.ShortName, entitlement.HeldFamily));
    }

    /// <summary>Which still-fetchable portion, with its entitlement, or none and why.</summary>
    private async Task<(RouterEntitlement Entitlement, RouterPackage? Package)> LoadAsync(RouterPackageListing listing, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(listing);
        if (listing.Guidance is not null)
        {
            throw new InvalidOperationException("A guidance package has no package to fetch.");
        }

        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read once and reused by every fallback below, since this method records or drops
            // nothing before HoldAsync at the end.
            var holds = (await ReadAsync(cancellationToken).ConfigureAwait(false)).Any(holding => holding.Family == listing.Family);
            if (holds && Held(listing) is { } held)
            {
                return (new RouterEntitlement(RouterEntitlementState.Allowed, listing.Family, null, null), held);
            }

            // While an answer is kept, no request is sent, though a recorded holding is still
            // served its newest lower revision.
            if (Recent(listing.Family) is { } kept)
            {
                return holds && Previous(listing) is { } previous
                    ? (new RouterEntitlement(RouterEntitlementState.Allowed, listing.Family, null, null), previous)
                    : (kept, null);
            }

            // Invariant culture keeps the revision in plain digits whatever the service's culture.
            var address = new Uri(route, $"{listing.Family}/{listing.PackageId}/{listing.Revision.ToString(CultureInfo.InvariantCulture)}/{listing.Sha256}.peldedex-router");
            var answer = await AskAsync(address, cancellationToken).ConfigureAwait(false);
            if (answer.Refusal is { } refusal)
            {
                // Only an unavailable authority lets a recorded holding keep its previous portion offline.
                if (refusal.State == RouterEntitlementState.Unavailable && holds &&
                    Previous(listing) is { } retained)
                {
                    return (new RouterEntitlement(RouterEntitlementState.Allowed, listing.Family, null, null), retained);
                }

                return (Remember(refusal with { Family = listing.Family }), null);
            }

            RouterPackage package;
            try
            {
                package = RouterPackageCodec.ParseListed(listing, DownloadMarkTrailer.Strip(answer.Body!));
            }
            catch (InvalidDataException exception)
            {
                logger?.LogWarning(
                    "peldedex.ca sent a router package that does not match its listing ({Package} revision {Revision}): {Reason}",
                    listing.PackageId,
                    listing.Revision,
                    exception.Message);
                // A package that does not match its listing is never written to disk, nor is one
                // whose grant header does not verify. The previous revision or an unavailable
                // answer stands in.
                return KeepPrevious(listing, holds);
            }

            var grant = RouterGrant.ReadHeader(answer.Grant, listing.Family, keys);
            if (grant is null)
            {
                return KeepPrevious(listing, holds);
            }

            Directory.CreateDirectory(PackagesDirectory);
            var temporary = PathOf(listing) + ".tmp";
            await File.WriteAllBytesAsync(temporary, answer.Body!, cancellationToken).ConfigureAwait(false);
            // Writing beside the target and moving over it means PathOf never names a partly
            // written file. A .tmp left by a failed write is never read back.
            File.Move(temporary, PathOf(listing), overwrite: true);
            lock (parsed)
            {
                parsed[listing.Sha256] = package;
            }

            PruneRevisions(listing.PackageId);
            await HoldAsync(grant, cancellationToken).ConfigureAwait(false);
            return (new RouterEntitlement(RouterEntitlementState.Allowed, listing.Family, null, null), package);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>What this PC falls back to, with its entitlement or that there is none.</summary>
    private (RouterEntitlement Entitlement, RouterPackage? Package) KeepPrevious(RouterPackageListing listing, bool holds)
    {
        if (holds && Previous(listing) is { } previous)
        {
            return (new RouterEntitlement(RouterEntitlementState.Allowed, listing.Family, null, null), previous);
        }

        return (Remember(new RouterEntitlement(RouterEntitlementState.Unavailable, listing.Family, null, null)), null);
    }

    /// <summary>The route's last good package for this family and package, for use while unavailable.</summary>
    /// <remarks>Newest recorded revision first, and only those below the listing's.</remarks>
    private RouterPackage? Previous(RouterPackageListing listing)
    {
        // Only revisions strictly below the listing's are candidates, newest first. For listing 7
        // with files 8, 6 and 5, it tries 6 and then 5.
        foreach (var (recorded, file) in Revisions(listing.Family, listing.PackageId).Where(item => item.Revision < listing.Revision))
        {
            try
            {
                var bytes = DownloadMarkTrailer.Strip(File.ReadAllBytes(file));
                var package = RouterPackageCodec.Parse(bytes);
                var name = Path.GetFileNameWithoutExtension(file).Split('.');
                // A file counts only if its content agrees with its own name: the parsed id and
                // revision, and the lowercase hex SHA-256 of the bytes with the download mark
                // stripped, against the name's last part. An unreadable or unparsable file falls
                // through to the next older revision.
                if (package.PackageId == listing.PackageId &&
                    package.Revision == recorded &&
                    Convert.ToHexStringLower(SHA256.HashData(bytes)) == name[^1])
                {
                    return package;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
            }
        }

        return null;
    }

    /// <summary>Every recorded revision of a package as (revision, path), most recent first.</summary>
    /// <remarks>The revision comes from the file name, and any file name this PC did not itself write is left alone.</remarks>
    private IEnumerable<(int Revision, string File)> Revisions(string family, string packageId)
    {
        if (!Directory.Exists(PackagesDirectory))
        {
            return [];
        }

        // Kept names are family.packageId.revision.digest.json, exactly five dot-separated parts.
        // A family or package id containing a dot, or a leftover ".tmp" file, splits differently
        // and is skipped. NumberStyles.None takes digits only, so a sign or spaces in the revision
        // also skips the file.
        return Directory.GetFiles(PackagesDirectory, $"{family}.{packageId}.*.json")
            .Select(file => (Parts: Path.GetFileName(file).Split('.'), File: file))
            .Where(item => item.Parts.Length == 5 && item.Parts[1] == packageId &&
                           int.TryParse(item.Parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(item => (Revision: int.Parse(item.Parts[2], CultureInfo.InvariantCulture), item.File))
            .OrderByDescending(item => item.Revision)
            .ToArray();
    }

    /// <summary>Removes a package's revisions above two once its newest is kept.</summary>
    /// <remarks>The one below is kept as the route's last good for use while unavailable; none older is ever read once a newer is fetched, so they are dropped.</remarks>
    private void PruneRevisions(string packageId)
    {
        // Every family with this package id keeps its own two newest revisions. This runs after
        // the new file is written, so with revisions 5 and 6 on disk and a new 7, revision 5 is
        // deleted.
        foreach (var family in Directory.GetFiles(PackagesDirectory, "*." + packageId + ".*.json").Select(file => Path.GetFileName(file).Split('.')[0]).Distinct())
        {
            foreach (var (revision, file) in Revisions(family, packageId).Skip(KeptRevisions))
            {
                TryDelete(file);
            }
        }
    }

    /// <summary>This answer while it is still decided and fresh against the clock.</summary>
    private RouterEntitlement? Recent(string family)
    {
        lock (recent)
        {
            return recent.TryGetValue(family, out var kept) && time.GetUtcNow() < kept.Kept ? kept.Answer : null;
        }
    }

    /// <summary>Returns a terminal answer after keeping it until its own expiry.</summary>
    private RouterEntitlement Remember(RouterEntitlement answer)
    {
        var now = time.GetUtcNow();
        // An undecided answer is always kept ten minutes. A decided one is kept until the sooner
        // of its stated retry time and one hour from now. With now at 12:00, a stated retry at
        // 12:20 is kept until 12:20, and one at 15:00 only until 13:00. A stated time already past
        // becomes the expiry, so Recent ignores the answer at once.
        var kept = answer.State == RouterEntitlementState.Unavailable
            ? now + UnavailableKept
            : answer.RetryAfterUtc is { } stated && stated < now + RefusalKept ? stated : now + RefusalKept;
        lock (recent)
        {
            recent[answer.Family] = (answer, kept);
        }

        return answer;
    }

    /// <summary>Records a grant's family and drops the holdings an unlicensed grant frees.</summary>
    /// <remarks>An unlicensed grant leaves this PC holding only the grant's own family.</remarks>
    private async Task HoldAsync(RouterGrant grant, CancellationToken cancellationToken)
    {
        var held = (await ReadAsync(cancellationToken).ConfigureAwait(false)).ToList();
        if (!grant.Licensed)
        {
            // Their kept package files are deleted too, and the parsed cache is cleared.
            foreach (var dropped in held.Where(holding => holding.Family != grant.Family).ToArray())
            {
                held.Remove(dropped);
                DeletePackagesOf(dropped.Family);
                logger?.LogInformation(
                    "This PC now manages the {Family} router family without a licence; it let go of {Dropped}",
                    grant.Family,
                    dropped.Family);
            }
        }

        lock (recent)
        {
            // The next ask for this family goes to peldedex.ca instead of returning an earlier
            // kept refusal.
            recent.Remove(grant.Family);
        }

        held.RemoveAll(holding => holding.Family == grant.Family);
        held.Add(new Holding(grant.Family, grant.Licensed, grant.IssuedAtUtc));
        // CancellationToken.None keeps a cancellation that arrives after the package is on disk
        // from leaving its grant unrecorded. Schema version 1 is the only one ReadAsync accepts.
        await json.WriteAsync(FamiliesPath, new Document(1, held), CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>The recorded families, tolerating an absent or damaged file as holding none.</summary>
    private async Task<IReadOnlyList<Holding>> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var document = await json.ReadAsync<Document>(FamiliesPath, cancellationToken).ConfigureAwait(false);
            // Any schema version other than 1 reads as holding nothing, and null entries or ones
            // with an empty family are dropped.
            return document is { SchemaVersion: 1, Families: { } families }
                ? families.Where(holding => holding?.Family is { Length: > 0 }).ToArray()
                : [];
        }
        catch (JsonException)
        {
            return [];
        }
    }

    /// <summary>The file a fetched package is kept in, so revisions and families never collide.</summary>
    private string PathOf(RouterPackageListing listing) =>
        Path.Combine(PackagesDirectory, $"{listing.Family}.{listing.PackageId}.{listing.Revision.ToString(CultureInfo.InvariantCulture)}.{listing.Sha256}.json");

    /// <summary>Drops every portion kept for a family being let go.</summary>
    private void DeletePackagesOf(string family)
    {
        if (!Directory.Exists(PackagesDirectory))
        {
            return;
        }

        // The dot after the family keeps "ab" from matching files of "abc".
        foreach (var file in Directory.GetFiles(PackagesDirectory, family + ".*.json"))
        {
            TryDelete(file);
        }

        lock (parsed)
        {
            // The cache is keyed by digest alone, so a family's entries cannot be picked out and
            // all of it is cleared.
            parsed.Clear();
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static async Task<byte[]?> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken cancellationToken)
    {
        // Content-Length lets an oversized body be refused before any byte is read. The loop still
        // counts, because the header may be absent or understated.
        if (content.Headers.ContentLength > maximum)
        {
            return null;
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var copy = new MemoryStream();
        var buffer = new byte[8192];
        while (await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false) is var read and > 0)
        {
            // The limit is inclusive: exactly maximum bytes are returned, and one byte more
            // returns null.
            if (copy.Length + read > maximum)
            {
                return null;
            }

            copy.Write(buffer, 0, read);
        }

        return copy.ToArray();
    }

    /// <summary>Sends one signed GET, retrying a 401 once that names a verifier.</summary>
    private async Task<Answer> AskAsync(Uri address, CancellationToken cancellationToken)
    {
        // Refusals and this answer carry an empty family; callers set theirs with "with" before
        // remembering.
        var unavailable = new Answer(null, null, new RouterEntitlement(RouterEntitlementState.Unavailable, string.Empty, null, null));
        // At most two passes, and the second follows only a first-pass 401 the signer asks to
        // retry. Each pass builds and signs a new request, since a sent HttpRequestMessage cannot
        // be sent again.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, address);
            try
            {
                // A request that cannot be signed is never sent and counts as unavailable.
                if (!await signer.SignAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    return unavailable;
                }

                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                var body = await ReadBoundedAsync(
                    response.Content,
                    32768 + DownloadMarkTrailer.MaximumTrailerBytes,
                    cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var grant = response.Headers.TryGetValues("X-Peldedex-Router-Grant", out var values) ? values.FirstOrDefault() : null;
                    return body is null ? unavailable : new Answer(body, grant, null);
                }

                // A body over the limit gives null text, which neither retries a 401 nor yields a
                // refusal from a 403.
                var text = body is null ? null : Encoding.UTF8.GetString(body);
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0 && signer.ShouldRetry(text))
                {
                    continue;
                }

                // A 403 whose code this build does not know falls through to unavailable.
                if (response.StatusCode == HttpStatusCode.Forbidden && Refusal(text) is { } refusal)
                {
                    logger?.LogInformation("peldedex.ca did not grant a router family: {Code}", refusal.State);
                    return new Answer(null, null, refusal);
                }

                logger?.LogInformation("peldedex.ca's router route answered {Status}", (int)response.StatusCode);
                return unavailable;
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or TaskCanceledException &&
                !cancellationToken.IsCancellationRequested)
            {
                // The filter lets a TaskCanceledException through only while the caller's token is
                // not cancelled, so it is the client's own timeout and counts as unreachable. The
                // caller's cancellation propagates.
                logger?.LogInformation("peldedex.ca's router route could not be reached ({ExceptionType})", exception.GetType().Name);
                return unavailable;
            }
        }

        return unavailable;
    }

    /// <summary>Maps a 403's reason to the refusal it names, or none for one this build does not know.</summary>
    internal static RouterEntitlement? Refusal(string? body)
    {
        if (string.IsNullOrEmpty(body))
        {
            return null;
        }

        try
        {
            // MaxDepth 4 bounds how deeply the reason may nest. A code, family or retry time that
            // is not a JSON string makes GetString throw, and the reason is then treated as
            // unknown.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            var code = root.TryGetProperty("code", out var element) ? element.GetString() : null;
            // Only the exact UTC form with seconds and a trailing Z is read. Any other form leaves
            // the retry time absent, and the refusal is kept the full hour.
            var retry = root.TryGetProperty("retryAfterUtc", out element) &&
                        DateTimeOffset.TryParseExact(
                            element.GetString(),
                            "yyyy-MM-dd'T'HH:mm:ss'Z'",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                            out var stated)
                ? stated
                : (DateTimeOffset?)null;
            var family = root.TryGetProperty("family", out element) ? element.GetString() : null;
            // A named family longer than 64 characters is dropped from the refusal.
            return code switch
            {
                "router-not-entitled" => new RouterEntitlement(
                    RouterEntitlementState.NeedsLicence,
                    string.Empty,
                    family is { Length: <= 64 } ? family : null,
                    retry),
                "router-limit" => new RouterEntitlement(
                    RouterEntitlementState.LicenceLimit,
                    string.Empty,
                    null,
                    retry),
                _ => null,
            };
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}
