/*
 * Reads join details and readiness evidence for managed game servers from files those servers
 * write, and checks a started Terraria process against its launch plan. TryReadJoinMetadata picks
 * the source by profile kind: a WindRose invite code from a JSON description file, a CoreKeeper
 * game id from GameInfo.txt or ServerConfig.json, or a Valheim join code from the current run's
 * log. Readiness checks first get the current run's log text through
 * TryReadStrictCurrentRunLogText, which needs a per-profile cursor from the cursor dictionaries
 * and returns at most the last 512 KiB. Static parsers then read that text, and in each of them
 * the last matching line decides. File reads let the server keep reading, writing and deleting,
 * cap file sizes, and turn I/O, access, decoding and JSON errors into null.
 */
using System.Buffers;
using System.Buffers.Text;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Timers;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Peldedex.Core;
using Peldedex.Core.Authentication;
using Peldedex.Core.Backups;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Discovery;
using Peldedex.Core.Environments;
using Peldedex.Core.Installation;
using Peldedex.Core.Integrations;
using Peldedex.Core.Localization;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Process;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TerrariaJoinCodes = Peldedex.Core.Games.Terraria.TerrariaJoinCodes;
using WindowsFileSecurity = Peldedex.Core.Security.WindowsFileSecurity;
using ProfileResolution = Peldedex.Core.Configuration.ProfileResolution;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Dispatches on profile kind in a fixed order, and the first match wins. IsWindRose reads an
    /// invite code from ServerDescription.json, IsCoreKeeper reads a game id, and IsValheim reads
    /// the latest join code from the current-run log. Any other profile yields null. Only the
    /// CoreKeeper and Valheim paths use processStartedAtUtc to reject files left by an earlier run.
    /// </summary>
    private string? TryReadJoinMetadata(
        ServerProfile profile,
        DateTimeOffset? processStartedAtUtc)
    {
        if (TrustedServerProfile.IsWindRose(profile))
        {
            return TryReadWindRoseInviteCode();
        }

        if (TrustedServerProfile.IsCoreKeeper(profile))
        {
            return TryReadGameId(profile, processStartedAtUtc);
        }

        return TrustedServerProfile.IsValheim(profile)
            ? TryReadValheimJoinCode(profile.Id, processStartedAtUtc)
            : null;
    }

    /// <summary>
    /// Succeeds only when a log cursor is recorded for the profile and the current-run log holds a
    /// session-started line whose port equals the profile's "game" port. Otherwise gameId is null
    /// and the result is false. The cursor lookup comes first, so no file is read for a profile
    /// without a cursor.
    /// </summary>
    private bool TryReadCoreKeeperReadySessionGameId(
        ServerProfile profile,
        DateTimeOffset? processStartedAtUtc,
        out string? gameId)
    {
        if (!_coreKeeperLogCursors.TryGetValue(profile.Id, out var cursor))
        {
            gameId = null;
            return false;
        }

        var logPath = ciu.ResolveRootRelative(
            $"Data/Servers/{profile.Id:D}/GameData/CoreKeeperServer.log");
        var text = TryReadStrictCurrentRunLogText(logPath, cursor, processStartedAtUtc);
        gameId = text is null
            ? null
            : ParseCoreKeeperReadySessionGameId(
                text,
                profile.Network.GetRequiredPort("game"));
        return gameId is not null;
    }

    /// <summary>
    /// Returns true only when the cursor exists and the current-run log ends in a host-ready state.
    /// When useDirectConnection is set, the direct listener must also be on directPort. A missing
    /// cursor or an unreadable log counts as not ready.
    /// </summary>
    private bool TryReadWindRoseReadySession(
        Guid profileId,
        DateTimeOffset? processStartedAtUtc,
        bool useDirectConnection,
        int directPort)
    {
        if (!_windRoseLogCursors.TryGetValue(profileId, out var cursor))
        {
            return false;
        }

        var text = TryReadStrictCurrentRunLogText(
            ciu.ResolveRootRelative(
                "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved/Logs/R5.log"),
            cursor,
            processStartedAtUtc);
        return text is not null
            && ParseWindRoseReadySession(text, useDirectConnection, directPort);
    }

    /// <summary>
    /// Returns the log text written since the cursor's run boundary, or null when the file is
    /// missing, stale, unreadable or not valid UTF-8. The text is limited to the last 512 KiB and
    /// starts on a complete line. Example: cursor offset 100 and a 1,000,000-byte file give a start
    /// position of 1,000,000 − 524,288 = 475,712, so the partial line there is dropped and decoding
    /// begins after its first line break.
    /// </summary>
    private static string? TryReadStrictCurrentRunLogText(
        string logPath,
        RunLogCursor cursor,
        DateTimeOffset? processStartedAtUtc)
    {
        if (!File.Exists(logPath))
        {
            return null;
        }

        try
        {
            // Handoff recovery is tried only when there is no known run boundary and a process
            // start time is available. If the prefix read returns null, the tail read below still
            // runs.
            if (cursor.CanRecoverUpdateHandoffReadiness
                && !cursor.KnownRunBoundary
                && processStartedAtUtc is { } processStart)
            {
                var handoffText = ReadHandoffReadinessLogPrefix(logPath, processStart);
                if (handoffText is not null)
                {
                    return handoffText;
                }
            }

            // Sharing write and delete lets the server keep writing, rotating or deleting the log
            // while it is inspected.
            using var log = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var fileLengthSnapshot = log.Length;
            long offset;
            // The cursor offset is reused only while the boundary check passes and the file is at
            // least that long. A shorter file means the earlier content was truncated or replaced.
            if (HasCurrentRunLogBoundary(log, cursor)
                && fileLengthSnapshot >= cursor.Offset)
            {
                offset = cursor.Offset;
            }
            else
            {
                // Without a usable boundary, a file last written before the cursor's recorded
                // write time is treated as an earlier run and yields null. Otherwise the whole
                // file counts as the current run, from offset 0.
                fileLengthSnapshot = log.Length;
                if (File.GetLastWriteTimeUtc(log.SafeFileHandle) < cursor.LastWriteTimeUtc)
                {
                    return null;
                }

                offset = 0;
            }

            // Length is read again because the server may have appended or truncated since the
            // snapshot. A file now shorter than the chosen offset restarts from 0.
            var length = log.Length;
            if (length < offset)
            {
                offset = 0;
            }

            // Only the final 512 KiB at or after offset is inspected. When that skips bytes of the
            // current run, the window may begin mid-line, which discardedPartialLine records.
            log.Position = Math.Max(offset, length - (512 * 1024));
            var discardedPartialLine = log.Position > offset;
            const int MaximumReadinessLogInspectionBytes = 512 * 1024;
            var buffer = new byte[(int)Math.Min(length - log.Position, MaximumReadinessLogInspectionBytes)];
            var bytesRead = 0;
            // Read may return fewer bytes than asked. The loop keeps filling the buffer and stops
            // early at end of file, so bytesRead can be below buffer.Length.
            while (bytesRead < buffer.Length)
            {
                var read = log.Read(buffer, bytesRead, buffer.Length - bytesRead);
                if (read == 0)
                {
                    break;
                }

                bytesRead += read;
            }

            var textStart = 0;
            // With no line break in the inspected window there is no complete line to decode, so
            // null is returned rather than a fragment.
            if (discardedPartialLine)
            {
                textStart = FindNextCompleteUtf8LineStart(
                    buffer.AsSpan(0, bytesRead));
                if (textStart >= bytesRead)
                {
                    return null;
                }
            }

            // StrictUtf8 throws on invalid bytes, and the catch below turns that into null.
            // Non-UTF-8 content, including a character cut by a write still in progress, therefore
            // gives no text.
            return StrictUtf8.GetString(buffer.AsSpan(textStart, bytesRead - textStart));
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or
            DecoderFallbackException)
        {
            return null;
        }
    }

    /// <summary>
    /// Reads up to the first 4 MiB of a log written at or after processStartedAtUtc and cuts it
    /// back to its last complete line. Returns null when the time is MinValue, the file predates
    /// the process, or the file is empty or has no line break. It also returns null when the file
    /// cannot be opened or is not valid UTF-8. A null or whitespace path throws.
    /// </summary>
    internal static string? ReadHandoffReadinessLogPrefix(
        string logPath,
        DateTimeOffset processStartedAtUtc)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(logPath);
        const int MaximumReadinessWindowBytes = 4 * 1024 * 1024;
        var processStart = processStartedAtUtc.UtcDateTime;
        // DateTimeOffset.MinValue converts to DateTime.MinValue, which every write time passes, so
        // it is refused rather than treated as a real start.
        if (processStart == DateTime.MinValue)
        {
            return null;
        }

        try
        {
            using var log = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // The write time comes from the open handle, so the check applies to the same file
            // that is then read, even if the path is replaced meanwhile.
            if (File.GetLastWriteTimeUtc(log.SafeFileHandle) < processStart)
            {
                return null;
            }

            // Clamping to 4 MiB before the int cast keeps the buffer size in int range for any
            // file length.
            var length = (int)Math.Min(log.Length, MaximumReadinessWindowBytes);
            if (length <= 0)
            {
                return null;
            }

            var buffer = new byte[length];
            var bytesRead = 0;
            while (bytesRead < buffer.Length)
            {
                var read = log.Read(buffer, bytesRead, buffer.Length - bytesRead);
                if (read == 0)
                {
                    break;
                }

                bytesRead += read;
            }

            // Dropping the trailing partial line keeps a line still being written out of the
            // parsers and avoids decoding a character cut at the end.
            var completeLength = FindLastCompleteUtf8LineEnd(buffer.AsSpan(0, bytesRead));
            return completeLength == 0
                ? null
                : StrictUtf8.GetString(buffer.AsSpan(0, completeLength));
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or
            DecoderFallbackException or
            ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the index just past the first line terminator, counting CRLF as one. With no
    /// terminator it returns bytes.Length, which the caller treats as no complete line. Scanning
    /// bytes is sound for UTF-8 because CR and LF bytes never occur inside a multi-byte sequence.
    /// Example: "ab\r\ncd" returns 4, and "ab\rcd" returns 3.
    /// </summary>
    private static int FindNextCompleteUtf8LineStart(ReadOnlySpan<byte> bytes)
    {
        for (var index = 0; index < bytes.Length; index++)
        {
            if (bytes[index] == (byte)'\n')
            {
                return index + 1;
            }

            if (bytes[index] == (byte)'\r')
            {
                // A CR as the final byte counts as a terminator on its own, since no following
                // byte is available to pair with it.
                return index + 1 < bytes.Length && bytes[index + 1] == (byte)'\n'
                    ? index + 2
                    : index + 1;
            }
        }

        return bytes.Length;
    }

    /// <summary>
    /// Scans backward and returns the length up to and including the last CR or LF, or 0 when there
    /// is none. Example: "a\nbc" returns 2, dropping the unfinished "bc", and "a\r\n" returns 3.
    /// </summary>
    private static int FindLastCompleteUtf8LineEnd(ReadOnlySpan<byte> bytes)
    {
        for (var index = bytes.Length - 1; index >= 0; index--)
        {
            if (bytes[index] == (byte)'\n')
            {
                return index + 1;
            }

            if (bytes[index] == (byte)'\r')
            {
                return index + 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// Scans complete lines, and the last session-started line decides. Each such line replaces the
    /// result with its parsed game id, or with null if it fails validation, so a later invalid or
    /// foreign-port marker clears an earlier valid id. Lines without CoreKeeperSessionStartedPrefix
    /// leave the result unchanged. Null text throws, and so does a port outside 1 to 65535.
    /// </summary>
    internal static string? ParseCoreKeeperReadySessionGameId(string text, int expectedPort)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (expectedPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedPort));
        }

        string? gameId = null;
        var lineStart = 0;
        while (lineStart < text.Length)
        {
            var lineEnd = FindLineBreak(text, lineStart);
            // A negative result from FindLineBreak ends the scan, so text after the last line
            // break is never examined.
            if (lineEnd < 0)
            {
                break;
            }

            var line = text.AsSpan(lineStart, lineEnd - lineStart);
            if (line.StartsWith(CoreKeeperSessionStartedPrefix.AsSpan(), StringComparison.Ordinal))
            {
                gameId = TryParseCoreKeeperReadySessionLine(
                    line,
                    expectedPort,
                    out var parsedGameId)
                    ? parsedGameId
                    : null;
            }

            lineStart = GetNextLineStart(text, lineEnd);
        }

        return gameId;
    }

    private static bool TryParseCoreKeeperReadySessionLine(
        ReadOnlySpan<char> line,
        int expectedPort,
        out string? gameId)
    {
        gameId = null;
        if (line.Length > MaximumReadinessMarkerCharacters
            || !line.StartsWith(CoreKeeperSessionStartedPrefix.AsSpan(), StringComparison.Ordinal))
        {
            return false;
        }

        var payload = line[CoreKeeperSessionStartedPrefix.Length..];
        var addressSeparator = payload.IndexOf(';');
        // An index of 0 means an empty field, which is rejected just like a missing separator.
        if (addressSeparator <= 0)
        {
            return false;
        }

        var addressSpan = payload[..addressSeparator];
        payload = payload[(addressSeparator + 1)..];
        var portSeparator = payload.IndexOf(';');
        if (portSeparator <= 0)
        {
            return false;
        }

        var portSpan = payload[..portSeparator];
        payload = payload[(portSeparator + 1)..];
        var gameIdSeparator = payload.IndexOf(';');
        if (gameIdSeparator <= 0)
        {
            return false;
        }

        var gameIdSpan = payload[..gameIdSeparator];
        var activeSpan = payload[(gameIdSeparator + 1)..];
        for (var index = 0; index < activeSpan.Length; index++)
        {
            if (char.IsControl(activeSpan[index]))
            {
                return false;
            }
        }

        var address = addressSpan.ToString();
        // The address must be IPv4 or IPv6 and not IPv4-mapped IPv6. It must also round-trip to
        // identical text, so an uppercase IPv6 address or another non-canonical spelling fails.
        if (!IPAddress.TryParse(address, out var parsedAddress)
            || parsedAddress.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            || parsedAddress.IsIPv4MappedToIPv6
            || !string.Equals(parsedAddress.ToString(), address, StringComparison.Ordinal)
            || !portSpan.SequenceEqual(expectedPort.ToString(CultureInfo.InvariantCulture).AsSpan()))
        {
            return false;
        }

        // Game ids are limited to 1 to MaximumCoreKeeperReadinessGameIdCharacters ASCII letters or
        // digits.
        if (gameIdSpan.Length is < 1 or > MaximumCoreKeeperReadinessGameIdCharacters)
        {
            return false;
        }

        foreach (var character in gameIdSpan)
        {
            if (!char.IsAsciiLetterOrDigit(character))
            {
                return false;
            }
        }

        gameId = gameIdSpan.ToString();
        return true;
    }

    /// <summary>
    /// Tracks two flags over complete lines and returns the host-ready state after the last line.
    /// In direct mode, a strict listener line sets directListenerReady only if its port equals
    /// configuredDirectPort, and it clears hostReady. A host-ready marker therefore counts only
    /// after a matching listener, and a candidate line the strict pattern rejects clears both
    /// flags. Example: a listener on the configured port and then host-ready gives true; a later
    /// listener on another port with no new host-ready gives false.
    /// </summary>
    internal static bool ParseWindRoseReadySession(
        string text,
        bool useDirectConnection,
        int configuredDirectPort)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The port is validated only in direct mode, where it is compared. Outside direct mode any
        // value is accepted.
        if (useDirectConnection && configuredDirectPort is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(configuredDirectPort));
        }

        var directListenerReady = false;
        var hostReady = false;
        var lineStart = 0;
        while (lineStart < text.Length)
        {
            var lineEnd = FindLineBreak(text, lineStart);
            if (lineEnd < 0)
            {
                break;
            }

            var line = text[lineStart..lineEnd];
            var directListenerMatch = WindRoseDirectListenerRegex().Match(line);
            if (directListenerMatch.Success)
            {
                if (useDirectConnection)
                {
                    // NumberStyles.None accepts only plain digits, so a sign, spaces or separators
                    // make the port fail to parse and leave the listener not ready.
                    directListenerReady = int.TryParse(
                        directListenerMatch.Groups["port"].Value,
                        NumberStyles.None,
                        CultureInfo.InvariantCulture,
                        out var directPort)
                        && directPort == configuredDirectPort;
                    hostReady = false;
                }
            }
            else if (useDirectConnection && WindRoseDirectListenerCandidateRegex().IsMatch(line))
            {
                directListenerReady = false;
                hostReady = false;
            }

            // Either the exact marker line or a regex match counts as host ready. Without direct
            // mode, listener lines are ignored and any such line sets true.
            if (string.Equals(line, WindRoseHostReadyMarker, StringComparison.Ordinal)
                || WindRoseHostReadyRegex().IsMatch(line))
            {
                hostReady = !useDirectConnection || directListenerReady;
            }

            lineStart = GetNextLineStart(text, lineEnd);
        }

        return hostReady;
    }

    /// <summary>
    /// Returns the last join code in either recognised phrasing from the current-run log, without
    /// requiring the session to be reported active. Returns null when there is no cursor or no
    /// text.
    /// </summary>
    private string? TryReadValheimJoinCode(
        Guid profileId,
        DateTimeOffset? processStartedAtUtc)
    {
        var text = TryReadValheimCurrentRunLogText(profileId, processStartedAtUtc);
        return text is null ? null : ParseValheimJoinCode(text);
    }

    /// <summary>
    /// Stricter than TryReadValheimJoinCode, because only a session line reporting an address, a
    /// port and an active state supplies the code. False means no such line has appeared in the
    /// current run.
    /// </summary>
    private bool TryReadValheimReadySession(
        Guid profileId,
        DateTimeOffset? processStartedAtUtc,
        out string? joinCode)
    {
        var text = TryReadValheimCurrentRunLogText(profileId, processStartedAtUtc);
        if (text is null)
        {
            joinCode = null;
            return false;
        }

        joinCode = ParseValheimReadySessionJoinCode(text);
        return joinCode is not null;
    }

    /// <summary>
    /// A cursor from _valheimLogCursors is required so the strict read can separate the current run
    /// from earlier output in the same log.
    /// </summary>
    private string? TryReadValheimCurrentRunLogText(
        Guid profileId,
        DateTimeOffset? processStartedAtUtc)
    {
        if (!_valheimLogCursors.TryGetValue(profileId, out var cursor))
        {
            return null;
        }

        var logPath = ciu.ResolveRootRelative(
            $"Logs/Servers/{profileId:D}/ValheimGame.log");
        return TryReadStrictCurrentRunLogText(logPath, cursor, processStartedAtUtc);
    }

    /// <summary>
    /// Returns the code group of the last match, the most recent join code in the text, or null
    /// when none matches. Example: lines with codes 111111 and then 222222 return "222222".
    /// </summary>
    internal static string? ParseValheimJoinCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var matches = ValheimJoinCodeRegex().Matches(text);
        return matches.Count == 0 ? null : matches[^1].Groups["code"].Value;
    }

    internal static string? ParseValheimReadySessionJoinCode(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var matches = ValheimReadySessionRegex().Matches(text);
        for (var index = matches.Count - 1; index >= 0; index--)
        {
            var match = matches[index];
            if (IPAddress.TryParse(match.Groups["address"].Value, out _)
                && int.TryParse(
                    match.Groups["port"].Value,
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out var port)
                && port is >= 1 and <= 65535)
            {
                return match.Groups["code"].Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Matches an input that is RPC_Disconnect in any case, with optional surrounding whitespace.
    /// Without Multiline, ^ and $ anchor to the whole string, so it suits a single line.
    /// </summary>
    [GeneratedRegex(@"^\s*RPC_Disconnect\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ValheimRpcDisconnectRegex();

    /// <summary>
    /// Matches "Connections 0 ZDOS:" followed by digits, in any case and on word boundaries. A
    /// nonzero connection count does not match.
    /// </summary>
    [GeneratedRegex(@"\bConnections\s+0\s+ZDOS:\d+\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ValheimZeroConnectionsHeartbeatRegex();

    /// <summary>
    /// Accepts either phrasing with a quoted name of 1 to 128 characters that contains no quotes or
    /// line breaks. It captures exactly six digits as code, and the trailing \b stops a longer
    /// digit run from matching.
    /// </summary>
    [GeneratedRegex(
        @"\b(?:Session\s+""[^""\r\n]{1,128}""\s+with|server\s+""[^""\r\n]{1,128}""\s+that\s+has)\s+join\s+code\s+(?<code>\d{6})\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ValheimJoinCodeRegex();

    /// <summary>
    /// Works like the join-code pattern but also captures an address of up to 255 non-space
    /// characters and a port of up to five digits, and requires "is active". The lazy address stops
    /// at the colon before the port, and range checks are left to ParseValheimReadySessionJoinCode.
    /// </summary>
    [GeneratedRegex(
        @"\bSession\s+""[^""\r\n]{1,128}""\s+with\s+join\s+code\s+(?<code>\d{6})\s+and\s+IP\s+(?<address>[^\s\r\n]{1,255}?):(?<port>\d{1,5})\s+is\s+active\b",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ValheimReadySessionRegex();

    /// <summary>
    /// Reads the invite code from the server description file. Returns null when the file is
    /// missing, over 256 KiB, unreadable or not valid JSON.
    /// FirewallCommand.EnsureNoReparsePointTraversal is called on the resolved path before the
    /// existence check or open.
    /// </summary>
    private string? TryReadWindRoseInviteCode()
    {
        var path = ciu.ResolveRootRelative(
            "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json");
        FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, path);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length > 256 * 1024)
            {
                return null;
            }

            // Unlike the log reads, this uses the non-throwing UTF8 encoding, so invalid bytes are
            // replaced instead of failing the read. A byte-order mark can select another encoding.
            using var reader = new StreamReader(
                stream,
                Encoding.UTF8,
                detectEncodingFromByteOrderMarks: true,
                RunLogBoundaryFingerprintBytes,
                leaveOpen: false);
            return ParseWindRoseInviteCode(reader.ReadToEnd());
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns ServerDescription_Persistent.InviteCode when it is a string that, after trimming,
    /// has 6 to MaximumCoreKeeperReadinessGameIdCharacters ASCII letters or digits. Anything else
    /// gives null, while malformed JSON throws JsonException for the caller to catch. Example: "
    /// ABC123 " yields "ABC123", and "ABC12" yields null.
    /// </summary>
    internal static string? ParseWindRoseInviteCode(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = JsonDocument.Parse(json);
        return document.RootElement.TryGetProperty("ServerDescription_Persistent", out var persistent)
            && persistent.ValueKind == JsonValueKind.Object
            && persistent.TryGetProperty("InviteCode", out var inviteCode)
            && inviteCode.ValueKind == JsonValueKind.String
            && inviteCode.GetString()?.Trim() is { Length: >= 6 and <= MaximumCoreKeeperReadinessGameIdCharacters } value
            && value.All(character => char.IsAsciiLetterOrDigit(character))
                ? value
                : null;
    }

    /// <summary>
    /// Tries GameInfo.txt in the profile's working directory first, then falls back to
    /// ServerConfig.json under the profile's data folder. Each source is used only if it exists
    /// and, when a start time is known, was written at or after it. A failed read, a GameInfo.txt
    /// over 64 KiB, or one with no game id falls through to ServerConfig.json, which is capped at 1
    /// MiB.
    /// </summary>
    private string? TryReadGameId(
        ServerProfile profile,
        DateTimeOffset? processStartedAtUtc)
    {
        var gameInfoPath = Path.Combine(
            ProfileResolution.ResolveWorkingDirectory(profile, ciu),
            "GameInfo.txt");
        if (IsCurrentMetadataFile(gameInfoPath, processStartedAtUtc))
        {
            try
            {
                using var stream = new FileStream(
                    gameInfoPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete);
                if (stream.Length <= 64 * 1024)
                {
                    using var reader = new StreamReader(
                        stream,
                        StrictUtf8,
                        detectEncodingFromByteOrderMarks: true,
                        RunLogBoundaryFingerprintBytes,
                        leaveOpen: false);
                    if (ParseGameIdFromGameInfo(reader.ReadToEnd()) is { } gameId)
                    {
                        return gameId;
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or DecoderFallbackException)
            {
            }
        }

        var serverConfigPath = ciu.ResolveRootRelative(
            $"Data/Servers/{profile.Id:D}/GameData/ServerConfig.json");
        if (!IsCurrentMetadataFile(serverConfigPath, processStartedAtUtc))
        {
            return null;
        }

        try
        {
            using var stream = new FileStream(
                serverConfigPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            if (stream.Length > 1024 * 1024)
            {
                return null;
            }

            using var reader = new StreamReader(
                stream,
                StrictUtf8,
                detectEncodingFromByteOrderMarks: true,
                RunLogBoundaryFingerprintBytes,
                leaveOpen: false);
            return ParseGameIdFromServerConfig(reader.ReadToEnd());
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or DecoderFallbackException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Takes the first root property named gameId in any case, accepting a string or a number's raw
    /// text. It returns that property's normalized value even when it is null and does not look at
    /// later properties. Example: {"GameId": 12345} yields "12345", while a non-object root or a
    /// boolean value yields null.
    /// </summary>
    internal static string? ParseGameIdFromServerConfig(string json)
    {
        ArgumentNullException.ThrowIfNull(json);
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (property.Name.Equals("gameId", StringComparison.OrdinalIgnoreCase))
            {
                var rawValue = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString(),
                    JsonValueKind.Number => property.Value.GetRawText(),
                    _ => null
                };
                return NormalizeGameId(rawValue);
            }
        }

        return null;
    }

    /// <summary>
    /// Reads at most 128 lines and splits each at its first ':' or '='. Returns the normalized
    /// value from the first line whose trimmed key is "Steam GameID" or "Game ID" in any case.
    /// Example: "Game ID = ab12 " yields "ab12". Lines with no separator, or with nothing before
    /// it, are skipped.
    /// </summary>
    internal static string? ParseGameIdFromGameInfo(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        using var reader = new StringReader(text);
        for (var lineCount = 0; lineCount < 128 && reader.ReadLine() is { } line; lineCount++)
        {
            var separatorIndex = line.IndexOfAny([':', '=']);
            if (separatorIndex <= 0)
            {
                continue;
            }

            var key = line[..separatorIndex].Trim();
            if (key.Equals("Steam GameID", StringComparison.OrdinalIgnoreCase)
                || key.Equals("Game ID", StringComparison.OrdinalIgnoreCase))
            {
                return NormalizeGameId(line[(separatorIndex + 1)..]);
            }
        }

        return null;
    }

    /// <summary>
    /// Trims the value, then returns null when it is blank, contains control characters or is
    /// longer than MaximumTrackedPlayerIdentities characters.
    /// </summary>
    private static string? NormalizeGameId(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized)
            || normalized.Length > MaximumTrackedPlayerIdentities
            || normalized.Any(char.IsControl)
                ? null
                : normalized;
    }

    /// <summary>
    /// True when the file exists and either no start time is known or the file was last written at
    /// or after that time. I/O or access errors count as not current, so a file from an earlier run
    /// is ignored once a start time is known.
    /// </summary>
    private static bool IsCurrentMetadataFile(
        string path,
        DateTimeOffset? processStartedAtUtc)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        if (processStartedAtUtc is null)
        {
            return true;
        }

        try
        {
            return File.GetLastWriteTimeUtc(path) >= processStartedAtUtc.Value.UtcDateTime;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Confirms the started process is still running and matches the launch plan, and returns its
    /// verified executable path. Throws InvalidOperationException if the process exits before or
    /// during the check, and InvalidDataException on any mismatch.
    /// </summary>
    private static async Task<string> ReadTerrariaStartedExecutableAsync(
        Process process,
        GameAdapterV2ProcessLaunchPlan plan,
        CancellationToken cancellationToken)
    {
        // Reading SafeHandle makes the Process obtain its native handle before the id and start
        // time are read.
        _ = process.SafeHandle;
        if (process.HasExited)
        {
            throw new InvalidOperationException(
                "Terraria exited before its launch identity was verified.");
        }

        var processId = process.Id;
        // The start time is stored with a zero offset, which RequireTerrariaStartedExecutable
        // requires for both the retained and the measured value.
        var startedAtUtc = new DateTimeOffset(
            process.StartTime.ToUniversalTime(),
            TimeSpan.Zero);
        var measured = await new WindowsRunningGameProcessQuery()
            .QueryAsync(processId, cancellationToken)
            .ConfigureAwait(false);
        var executable = RequireTerrariaStartedExecutable(
            plan,
            processId,
            startedAtUtc,
            measured);
        // Checked again after the query, so a process that exits during verification is not
        // reported as verified.
        if (process.HasExited)
        {
            throw new InvalidOperationException(
                "Terraria exited while its launch identity was being verified.");
        }

        return executable;
    }

    /// <summary>
    /// Requires a LauncherHandoff plan or the lossless presentation target (SavingChannelNative
    /// stop, no output capture, native file output, exactly nine arguments), with a zero handoff
    /// timeout. The snapshot must be running with the retained id and start time, and its
    /// executable path must be fully qualified, accepted by IsTrustedV2RuntimeExecutable, and equal
    /// to the plan's path ignoring case after GetFullPath. Any failure throws InvalidDataException;
    /// otherwise the normalized path is returned.
    /// </summary>
    internal static string RequireTerrariaStartedExecutable(
        GameAdapterV2ProcessLaunchPlan plan,
        int retainedProcessId,
        DateTimeOffset retainedStartedAtUtc,
        RunningGameProcessQueryResult measured)
    {
        ArgumentNullException.ThrowIfNull(plan);
        var hasLosslessPresentationTarget = plan.StopKind
            == GameAdapterStopKind.SavingChannelNative
            && plan.OutputCapture is null
            && plan.NativeFileOutput is not null
            && plan.ArgumentList.Count == 9;
        // DateTimeOffset equality compares instants, not offsets, which is why both start times
        // are also required to carry a zero offset.
        if ((plan.StopKind != GameAdapterStopKind.LauncherHandoff
                && !hasLosslessPresentationTarget)
            || plan.LauncherHandoffTimeout != TimeSpan.Zero
            || retainedProcessId <= 0
            || retainedStartedAtUtc == default
            || retainedStartedAtUtc.Offset != TimeSpan.Zero
            || measured.Outcome != WindowsRunningGameProcessQueryOutcome.Running
            || measured.Snapshot is not { } snapshot
            || snapshot.ProcessId != retainedProcessId
            || snapshot.StartedAtUtc != retainedStartedAtUtc
            || snapshot.StartedAtUtc.Offset != TimeSpan.Zero
            || string.IsNullOrWhiteSpace(snapshot.ExecutablePath)
            || !Path.IsPathFullyQualified(snapshot.ExecutablePath)
            || !WindowsGameProcessStopper.IsTrustedV2RuntimeExecutable(
                plan,
                snapshot.ExecutablePath)
            || !string.Equals(
                Path.GetFullPath(snapshot.ExecutablePath),
                Path.GetFullPath(plan.ExecutablePath),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Terraria's measured kernel identity does not match its retained process and exact signed launch plan.");
        }

        return Path.GetFullPath(snapshot.ExecutablePath);
    }

    /// <summary>
    /// Builds the status recorded when a Terraria start fails with its process retained. Requires a
    /// valid status in Starting with ServerStart provisioning, and process id, start time and
    /// executable either all given or all omitted. With all three, the status becomes FailedStart
    /// with desired Stopped, the identity recorded and provisioning cleared; with none, only
    /// LastError changes and the start intent stays. Example: a process id alone throws
    /// InvalidDataException.
    /// </summary>
    internal static ServerStatus CreateTerrariaRetainedStartFailure(
        ServerStatus starting,
        int? processId = null,
        DateTimeOffset? processStart = null,
        string? executable = null)
    {
        ServerStatusValidator.ValidateAndThrow(starting);
        if (starting.State != ServerState.Starting
            || starting.ProvisioningKind != ServerProvisioningKind.ServerStart)
        {
            throw new InvalidDataException(
                "The original managed start intent is required.");
        }

        var anyIdentity = processId is not null
            || processStart is not null
            || executable is not null;
        var completeIdentity = processId is not null
            && processStart is not null
            && executable is not null;
        if (anyIdentity && !completeIdentity)
        {
            throw new InvalidDataException(
                "Partial process identity cannot replace the original start intent.");
        }

        var failed = completeIdentity
            ? starting with
            {
                State = ServerState.FailedStart,
                DesiredState = DesiredServerState.Stopped,
                ProcessId = processId,
                ProcessStartedAtUtc = processStart,
                ExecutablePath = executable,
                ProvisioningKind = ServerProvisioningKind.None,
                ProvisioningStartedAtUtc = null,
                LastError = "Terraria startup failed. Its process and saving-stop channel are retained; no forced cleanup or successful save is claimed."
            }
            : starting with
            {
                LastError = "Terraria startup failed. Its process and saving-stop channel are retained; no forced cleanup or successful save is claimed."
            };
        // The built status is validated again, so an inconsistent combination is rejected before
        // it is returned.
        ServerStatusValidator.ValidateAndThrow(failed);
        return failed;
    }

    internal static readonly TimeSpan CrashRecoveryPresentationLimit =
        TimeSpan.FromMinutes(10);

    internal static readonly TimeSpan CrashRecoveryExternalCheckBudget =
        TimeSpan.FromSeconds(20);

    internal static readonly TimeSpan WindRoseHandoffTimeout =
        TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan WindRoseFirstRunBootstrapTimeout =
        TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan ManagedServerDirectStartProcessWindow =
        TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan PartialStartCleanupTimeout =
        TimeSpan.FromSeconds(15);
    private static readonly TimeSpan WindRoseProvisioningProcessStartTolerance =
        TimeSpan.FromSeconds(2);
    private static readonly TimeSpan WindRoseHandoffPollInterval =
        TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Emits no byte-order mark and throws on invalid bytes, so decoding bad UTF-8 raises
    /// DecoderFallbackException, which the readers above catch and turn into null.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Releases one counted maintenance operation on Dispose and signals _maintenanceDrained when
    /// the count reaches zero. The constructor does not raise the count that Dispose lowers, so
    /// each lease must pair with exactly one increment made by its creator.
    /// </summary>
    private sealed class MaintenanceOperationLease : IDisposable
    {
        private CoreKeeperSupervisor? _owner;

        public MaintenanceOperationLease(CoreKeeperSupervisor owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Interlocked.Exchange lets only the first Dispose call take the owner, so repeated or
            // concurrent disposal cannot decrement twice.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null)
            {
                return;
            }

            // The decrement and the drain signal run under _shutdownSync, so they are ordered
            // against other code holding that lock.
            lock (owner._shutdownSync)
            {
                owner._activeMaintenanceOperations--;
                if (owner._activeMaintenanceOperations == 0)
                {
                    // TrySetResult does not throw if the drain was already signalled when the
                    // count reached zero earlier.
                    owner._maintenanceDrained.TrySetResult();
                }
            }
        }
    }

    private sealed partial class OperatorLifecycleCommandLease : IDisposable
    {
        private CoreKeeperSupervisor? _owner;
    }
}
