using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service;

/// <summary>
/// The public IPv4 address of this PC as last learned, for settings documents that must name it.
/// The Remote Portal records each address it discovers; when none is fresh, a plain-text lookup
/// at ipcheck.example is tried once. An address older than a day is not used.
/// </summary>
internal static class KnownPublicIpv4
{
    internal static readonly TimeSpan Retention = TimeSpan.FromHours(24);
    private static readonly Uri LookupUri = new("https://ipcheck.example/");
    private static readonly object Gate = new();
    private static string? _address;
    private static DateTimeOffset _observedAtUtc;

    internal static void Record(string? ipv4, DateTimeOffset observedAtUtc)
    {
        if (!RemotePortalConfigurationValidator.TryParsePublicIpv4(ipv4, out var address)) return;
        lock (Gate)
        {
            _address = address.ToString();
            _observedAtUtc = observedAtUtc;
        }
    }

    internal static string? Resolve(PeldedexPaths paths, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(paths);
        lock (Gate)
        {
            return _address is not null && _observedAtUtc <= nowUtc && nowUtc - _observedAtUtc < Retention
                ? _address
                : null;
        }
    }

    internal static async Task EnsureAsync(PeldedexPaths paths, DateTimeOffset nowUtc, CancellationToken cancellationToken)
    {
        if (Resolve(paths, nowUtc) is not null) return;
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var text = await client.GetStringAsync(LookupUri, cancellationToken).ConfigureAwait(false);
            Record(text.Trim(), DateTimeOffset.UtcNow);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Resolve then reports the address as unknown, and the caller explains that.
        }
    }
}
