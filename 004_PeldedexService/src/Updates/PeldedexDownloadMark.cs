using Peldedex.Core.Paths;
using System.Buffers.Text;
using System.Text;
using System.Text.Json;

namespace Peldedex.Service.Updates;

/// <summary>
///     The website's per-request download attribution, carried on a response
///     header as base64url-encoded JSON.
///
///     It is optional: an absent header, or one that does not decode to a
///     JSON object, simply means there is no mark.
/// </summary>
internal static class PeldedexDownloadMark
{
    /// <summary>
    ///     The response header that carries the mark.
    /// </summary>
    internal const string HeaderName = "X-Peldedex-Download-Mark";

    /// <summary>
    ///     The file name of the copy kept beside the app.
    /// </summary>
    internal const string AppFileName = "peldedex-download.json";

    /// <summary>
    ///     Upper bound on the header value, and on the kept state file, that
    ///     is accepted.
    /// </summary>
    internal const int MaximumHeaderLength = 4096;

    /// <summary>
    ///     The service-owned copy of the latest mark.
    /// </summary>
    internal static string StatePath(PeldedexPaths paths)
    {
        return Path.Combine(paths.DataDirectory, "State", "Licence", "download-mark.json");
    }

    /// <summary>
    ///     The copy kept beside the app.
    /// </summary>
    internal static string AppPath(PeldedexPaths paths)
    {
        return Path.Combine(paths.RootDirectory, "App", "Service", AppFileName);
    }

    /// <summary>
    ///     Reads the mark off the response, decoding its base64url transport
    ///     form to JSON. A missing, oversized or undecodable header, or one that
    ///     is not a JSON object, yields no mark.
    /// </summary>
    internal static string? Read(HttpResponseMessage response)
    {
        // Only the first header value counts. A value that is empty, longer than 4096 characters
        // or not valid base64url gives null before any decoding.
        return response.Headers.TryGetValues(HeaderName, out IEnumerable<string>? values) &&
               values.FirstOrDefault() is { Length: > 0 and <= MaximumHeaderLength } header
               &&
               Base64Url.IsValid(header.AsSpan())
            ? DecodeCanonicalJson(header)
            : null;
    }

    /// <summary>
    ///     Keeps the latest mark in the service's state, then mirrors it
    ///     beside the app.
    /// </summary>
    internal static void Keep(PeldedexPaths paths, string markJson)
    {
        try
        {
            string file = StatePath(paths);
            // StatePath always includes a directory, so GetDirectoryName is not null here.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, markJson);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A write failure must not fail the update check that carried the mark.
        }

        // Mirroring still runs when the state write failed, so an earlier kept mark can still
        // reach the app folder.
        KeepBesideApp(paths);
    }

    /// <summary>
    ///     Mirrors the kept mark beside the app. Does nothing while the state
    ///     file is missing or oversized, or the app folder does not exist, and
    ///     writes only when the copy differs.
    /// </summary>
    internal static void KeepBesideApp(PeldedexPaths paths)
    {
        try
        {
            string stateFile = StatePath(paths);
            string appFile = AppPath(paths);
            // The file length in bytes is checked against the header limit. The app folder is
            // never created here, so no copy appears unless App/Service already exists.
            if (!File.Exists(stateFile) || new FileInfo(stateFile).Length > MaximumHeaderLength ||
                !Directory.Exists(Path.GetDirectoryName(appFile)))
            {
                return;
            }

            string markJson = File.ReadAllText(stateFile);
            // The copy is rewritten only when its text differs by ordinal comparison.
            if (File.Exists(appFile) && string.Equals(File.ReadAllText(appFile), markJson, StringComparison.Ordinal))
            {
                return;
            }

            File.WriteAllText(appFile, markJson);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // As above: a write failure must not fail the check.
        }
    }

    /// <summary>
    ///     Decodes the payload and returns it only when it is a JSON object.
    /// </summary>
    private static string? DecodeCanonicalJson(string encoded)
    {
        try
        {
            // Malformed base64url throws FormatException, which is caught below.
            string json = Encoding.UTF8.GetString(Base64Url.DecodeFromChars(encoded.AsSpan()));
            using JsonDocument document =
                JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
            // The decoded text is returned as received, not re-serialized, so the stored copy
            // matches the header payload.
            return document.RootElement.ValueKind == JsonValueKind.Object ? json : null;
        }
        catch (Exception exception)
            when (exception is JsonException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
