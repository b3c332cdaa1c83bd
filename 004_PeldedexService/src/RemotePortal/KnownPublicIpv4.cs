using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// This PC's last known public IPv4 address, as the Remote Portal or the outside port tester saw
/// it, or as the address lookup answered. An address older than a day is not used.
/// </summary>
internal static class KnownPublicIpv4
{
    private static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The lookup answers with the caller's address as plain text.</summary>
    private const string LookupUrl = "https://ipcheck.example/";

    private static readonly object Sync = new();
    private static (string Address, DateTimeOffset ObservedAtUtc)? _latest;

    private sealed record Document(string Address, DateTimeOffset ObservedAtUtc);

    private static string FilePath(PeldedexPaths paths) =>
        Path.Combine(paths.RemotePortalStateDirectory, "known-public-ipv4.json");

    internal static void Record(string address, DateTimeOffset observedAtUtc)
    {
        if (!RemotePortalConfigurationValidator.TryParsePublicIpv4(address, out _))
        {
            return;
        }
        lock (Sync)
        {
            // An older observation never replaces a newer one.
            if (_latest is { } current && current.ObservedAtUtc > observedAtUtc)
            {
                return;
            }
            _latest = (address, observedAtUtc);
        }
    }

    /// <summary>The address seen in this run, else the one the lookup saved, while within a day.</summary>
    internal static string? Resolve(PeldedexPaths paths, DateTimeOffset nowUtc)
    {
        lock (Sync)
        {
            if (_latest is { } latest && IsFresh(latest.ObservedAtUtc, nowUtc))
            {
                return latest.Address;
            }
        }

        try
        {
            var document = JsonSerializer.Deserialize<Document>(File.ReadAllText(FilePath(paths)));
            return document is not null
                && IsFresh(document.ObservedAtUtc, nowUtc)
                && RemotePortalConfigurationValidator.TryParsePublicIpv4(document.Address, out _)
                    ? document.Address
                    : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks the lookup only when no fresh address is known. A failed lookup leaves nothing known,
    /// so <see cref="Resolve"/> answers null.
    /// </summary>
    internal static async Task EnsureAsync(PeldedexPaths paths, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        if (Resolve(paths, nowUtc) is not null)
        {
            return;
        }

        try
        {
            using var http = new HttpClient { Timeout = LookupTimeout };
            var answer = (await http.GetStringAsync(LookupUrl, cancellationToken).ConfigureAwait(false)).Trim();
            if (!RemotePortalConfigurationValidator.TryParsePublicIpv4(answer, out var address))
            {
                return;
            }
            var text = address.ToString();
            Record(text, nowUtc);
            Directory.CreateDirectory(paths.RemotePortalStateDirectory);
            await File.WriteAllTextAsync(FilePath(paths), JsonSerializer.Serialize(new Document(text, nowUtc)), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException
            && !cancellationToken.IsCancellationRequested)
        {
        }
    }

    private static bool IsFresh(DateTimeOffset observedAtUtc, DateTimeOffset nowUtc) =>
        observedAtUtc <= nowUtc && nowUtc - observedAtUtc < RemotePortalCoordinator.LastKnownPublicIpv4Retention;
}
