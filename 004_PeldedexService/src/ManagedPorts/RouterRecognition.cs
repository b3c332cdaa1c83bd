using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Recognises a router from the front page a well-known port answers with, by the marker each
/// known firmware's page carries.
///
/// It reads what the router says about itself. Nothing is sent: one GET, the same one a browser
/// would make from a bookmark.
/// </summary>
internal static class RouterFrontPages
{
    /// <summary>
    /// Small on purpose. Every front page matters inside the first few kilobytes, and the
    /// connection is thrown away after the cap.
    /// </summary>
    private const int MaxBytes = 512 * 1024;

    /// <summary>
    /// Four seconds for the response headers to arrive. A port that stays silent ends as an empty
    /// page, the same as one without a marker.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(4);

    /// <summary>
    /// The fingerprints this build carries.
    /// </summary>
    internal static IReadOnlyList<RouterFrontPageFingerprint> CompiledIn { get; } =
    [
        new(
            "dd-wrt",
            Https: false,
            "/",
            new Regex("<title>[^<]*DD-WRT", RegexOptions.CultureInvariant)),

        // LuCI answers a request for its login page from a path the firmware owns. Uses of LuCI
        // embedded behind another front page are not found this way.
        new(
            "openwrt-luci",
            Https: false,
            "/cgi-bin/luci",
            new Regex("name=\"luci_username\"", RegexOptions.CultureInvariant)),

        new(
            "pfsense",
            Https: true,
            "/",
            new Regex("<title>[^<]*pfSense", RegexOptions.CultureInvariant)),

        new(
            "opnsense",
            Https: true,
            "/",
            new Regex("OPNsense[\\s\\S]*opnsense/build/|opnsense/build/[\\s\\S]*OPNsense", RegexOptions.CultureInvariant)),

        new(
            "mikrotik-routeros",
            Https: false,
            "/",
            new Regex("<title>[^<]*RouterOS", RegexOptions.CultureInvariant)),
    ];

    /// <summary>
    /// <c>GET</c> on the address, the way a bookmark would. Nothing is sent with the request,
    /// and whatever the port answers is returned, bounded, for the markers to be looked in.
    /// The certificate is not checked, because plenty of routers carry a certificate nobody owns.
    /// An empty string means the page could not be read.
    /// </summary>
    internal static async Task<string> FetchAsync(Uri address, CancellationToken cancellationToken)
    {
        using HttpClientHandler handler = new()
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
            ServerCertificateCustomValidationCallback = static (_, _, _, _) => true,
        };

        using HttpClient http = new(handler) { Timeout = Timeout };

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead hands back the body as a stream, so the cap below can stop
            // reading instead of the whole body being buffered first.
            response = await http
                .GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception caught) when (
            caught is TaskCanceledException or OperationCanceledException or HttpRequestException or IOException)
        {
            // A timeout surfaces as TaskCanceledException. Every failure here is "could not read",
            // shown as the empty string.
            return "";
        }

        // Disposing the response drops the connection, with whatever the router still had to send
        // after the cap.
        using (response)
        {
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // Rent may return a larger array. Every read is bounded by MaxBytes, not by
            // buffer.Length, so the extra space is never filled.
            byte[] buffer = ArrayPool<byte>.Shared.Rent(MaxBytes);
            try
            {
                int total = 0;
                // ReadAsync may return fewer bytes than asked, so reads repeat until the body ends
                // or 512 KiB is reached.
                while (total < MaxBytes)
                {
                    int read = await stream.ReadAsync(
                        buffer.AsMemory(total, MaxBytes - total),
                        cancellationToken).ConfigureAwait(false);

                    // A read of 0 means the body has ended.
                    if (read <= 0)
                    {
                        break;
                    }

                    total += read;
                }

                // Latin1 maps each byte to one char, so any bytes decode without throwing. The
                // ASCII markers match whatever encoding the page really uses.
                return System.Text.Encoding.Latin1.GetString(buffer, 0, total);
            }
            catch (Exception caught) when (
                caught is TaskCanceledException or OperationCanceledException or IOException)
            {
                // A failure after the headers arrived also gives the empty string. The bytes
                // already read are dropped.
                return "";
            }
            finally
            {
                // Runs on every path, including both returns above.
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
    }

    /// <summary>
    /// <c>https://10.0.0.1/</c>, from the router's IP address written in its canonical form.
    /// </summary>
    internal static Uri AddressOf(string routerAddress, bool https, string path)
    {
        // Throws FormatException for anything that is not an IP address, such as a host name.
        IPAddress ip = IPAddress.Parse(routerAddress);
        // The path is appended as given, so it must start with "/", as every fingerprint's does.
        return new Uri($"{(https ? "https" : "http")}://{ip}{path}");
    }
}

/// <summary>
/// Which driver's front page an address is known to be serving, and the marker that proves it.
/// </summary>
internal sealed record RouterFrontPageFingerprint(
    string DriverId,
    bool Https,
    string Path,
    Regex Marker);
