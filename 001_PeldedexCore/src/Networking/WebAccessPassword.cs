/*
 * Stores and checks the Web Control password as a salted PBKDF2-SHA256 verifier, and picks and
 * records the local web port. CreateVerifier validates the password, draws a random 16-byte salt
 * and derives a 32-byte hash with 210,000 iterations. Verify re-derives the hash using the stored
 * salt and iteration count. DeriveSessionKey turns the same stored verifier into an HMAC key.
 * WebAccessPasswordStore persists verifiers as JSON and rejects any whose fields fail TryDecode.
 * LocalWebPortSelection tries ports 8080 to 8099 in order and keeps the chosen port in a JSON
 * file, falling back to 8080 when that file cannot be used.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Core.Networking;

/// <summary>
/// The persisted verifier. Salt and Hash hold Base64 text, Iterations is the PBKDF2 round count,
/// and TryDecode decides whether the record as a whole is usable.
/// </summary>
public sealed record WebAccessPasswordVerifier
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Any schema value other than CurrentSchemaVersion makes TryDecode reject the record.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public required string Salt { get; init; }

    public required string Hash { get; init; }

    public required int Iterations { get; init; }
}

public static class WebAccessPassword
{
    public const int MinimumLength = 6;
    public const int MaximumLength = 128;

    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int DefaultIterations = 210_000;
    /// <summary>
    /// TryDecode only accepts stored counts from MinimumIterations to MaximumIterations, so a file
    /// asking for 50,000 or 6,000,000 rounds is treated as invalid.
    /// </summary>
    private const int MinimumIterations = 100_000;
    private const int MaximumIterations = 5_000_000;

    /// <summary>
    /// Returns null when the password is acceptable and a user-facing message otherwise. Length is
    /// counted in UTF-16 chars, so "abc" yields the at-least-6 message.
    /// </summary>
    public static string? Validate(string? password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
        {
            return $"Use at least {MinimumLength} characters.";
        }

        if (password.Length > MaximumLength)
        {
            return $"Use at most {MaximumLength} characters.";
        }

        // char.IsControl catches characters such as tab and newline.
        return password.Any(char.IsControl)
            ? "The password cannot contain control characters."
            : null;
    }

    public static WebAccessPasswordVerifier CreateVerifier(string password)
    {
        var error = Validate(password);
        if (error is not null)
        {
            throw new ArgumentException(error, nameof(password));
        }

        // A fresh salt on each call means setting the same password twice stores different hashes.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(password, salt, DefaultIterations);
        return new()
        {
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(hash),
            Iterations = DefaultIterations
        };
    }

    public static bool Verify(WebAccessPasswordVerifier verifier, string? password)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        // Null, empty and over-long input is turned away before any PBKDF2 work is done. Short
        // passwords are not checked here and simply fail to match.
        if (string.IsNullOrEmpty(password) ||
            password.Length > MaximumLength ||
            !TryDecode(verifier, out var salt, out var expected))
        {
            return false;
        }

        var actual = Derive(password, salt, verifier.Iterations);
        // Both arrays are 32 bytes, because TryDecode enforced that length and Derive produces it.
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    /// <summary>
    /// Derives the Web Control session key from the stored password verifier.
    /// </summary>
    public static byte[] DeriveSessionKey(WebAccessPasswordVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        if (!TryDecode(verifier, out var salt, out var verifierHash))
        {
            throw new InvalidDataException(
                "The Web Control password verifier is invalid.");
        }

        // The key depends only on the stored salt and hash, so it stays the same across restarts
        // and changes whenever a new password is set.
        var context =
            Encoding.UTF8.GetBytes("Peldedex.WebAccess.Session.v1\n");
        // The context followed by the verifier salt, keyed with the verifier hash.
        var message = context.Concat(salt).ToArray();
        return HMACSHA256.HashData(verifierHash, message);
    }

    internal static bool IsWellFormed(WebAccessPasswordVerifier verifier) =>
        TryDecode(verifier, out _, out _);

    private static bool TryDecode(
        WebAccessPasswordVerifier verifier,
        out byte[] salt,
        out byte[] hash)
    {
        // Out parameters must be assigned on every path, so they start empty before the early
        // returns.
        salt = [];
        hash = [];
        // The cheap field checks run before any Base64 decoding.
        if (verifier.SchemaVersion != WebAccessPasswordVerifier.CurrentSchemaVersion ||
            verifier.Iterations is < MinimumIterations or > MaximumIterations)
        {
            return false;
        }

        try
        {
            // The ?? turns a null field, which deserialized data can contain despite required,
            // into a decode that yields zero bytes and then fails the length check.
            salt = Convert.FromBase64String(verifier.Salt ?? string.Empty);
            hash = Convert.FromBase64String(verifier.Hash ?? string.Empty);
        }
        catch (FormatException)
        {
            return false;
        }

        // Input that decodes but has the wrong size, such as a 15-byte salt, is still rejected.
        return salt.Length == SaltBytes && hash.Length == HashBytes;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            iterations,
            HashAlgorithmName.SHA256,
            HashBytes);
}

public sealed class WebAccessPasswordStore(PeldedexPaths paths)
{
    private readonly AtomicJsonStore _json = new();

    public string FilePath => paths.WebAccessPasswordPath;

    public async Task<WebAccessPasswordVerifier?> GetAsync(
        CancellationToken cancellationToken = default)
    {
        var verifier = await _json.ReadAsync<WebAccessPasswordVerifier>(
            FilePath,
            cancellationToken).ConfigureAwait(false);
        // A missing file gives null, meaning no password is set, while a malformed verifier
        // throws.
        return verifier is null || WebAccessPassword.IsWellFormed(verifier)
            ? verifier
            : throw new InvalidDataException(
                "The Web Control password file is invalid. Set the password again in Peldedex Desktop.");
    }

    public Task SetAsync(string password, CancellationToken cancellationToken = default)
    {
        // CreateVerifier throws ArgumentException here, before any write, when Validate rejects
        // the password.
        var verifier = WebAccessPassword.CreateVerifier(password);
        return _json.WriteAsync(FilePath, verifier, cancellationToken);
    }

    public Task SetVerifierAsync(
        WebAccessPasswordVerifier verifier,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        // Used when restoring a verifier taken from a settings backup, so the stored hash is kept
        // as is rather than recomputed.
        if (!WebAccessPassword.IsWellFormed(verifier))
        {
            throw new InvalidDataException(
                "The Local Web password in this settings backup is damaged.");
        }

        return _json.WriteAsync(FilePath, verifier, cancellationToken);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() => File.Delete(FilePath), cancellationToken);
}

public static class LocalWebPortSelection
{
    public const int DefaultPort = 8080;
    public const int LastFallbackPort = 8099;
    public const string FileName = "local-web-port.json";

    /// <summary>The only ports selected automatically, in deterministic fallback order.</summary>
    public static IEnumerable<int> CandidatePorts => Enumerable.Range(DefaultPort, 20);

    /// <summary>
    /// Covers the same 20 ports that CandidatePorts yields.
    /// </summary>
    public static bool IsCandidate(int port) => port is >= DefaultPort and <= LastFallbackPort;

    public static string GetPath(PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        return Path.Combine(paths.DataDirectory, "State", FileName);
    }

    /// <summary>
    /// Returns the first candidate accepted by <paramref name="isFree"/>. We deliberately do
    /// not take an OS-assigned ephemeral port, because this port is stored and reused later.
    /// </summary>
    public static int? Choose(Func<int, bool> isFree)
    {
        ArgumentNullException.ThrowIfNull(isFree);
        // Ports are tried in ascending order from 8080, and null comes back only if isFree rejects
        // all 20.
        foreach (var candidate in CandidatePorts)
        {
            if (isFree(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public static bool IsFree(bool loopbackOnly, int port)
    {
        // Checks availability by binding briefly. The finally block stops the listener so the
        // caller can bind the port afterwards, though another process may take it in the meantime.
        var listener = new System.Net.Sockets.TcpListener(
            loopbackOnly ? System.Net.IPAddress.Loopback : System.Net.IPAddress.Any,
            port)
        {
            ExclusiveAddressUse = true
        };

        try
        {
            listener.Start();
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
        finally
        {
            listener.Stop();
        }
    }

    public static int ReadOrDefault(PeldedexPaths paths)
    {
        try
        {
            var path = GetPath(paths);
            if (!File.Exists(path))
            {
                return DefaultPort;
            }

            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            // Only an object with an integer "port" inside the candidate range is used. For
            // example, {"port":9000} yields 8080.
            return document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                   document.RootElement.TryGetProperty("port", out var element) &&
                   element.ValueKind == System.Text.Json.JsonValueKind.Number &&
                   element.TryGetInt32(out var port) && IsCandidate(port)
                ? port
                : DefaultPort;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // A file that cannot be read or parsed falls back to the default instead of failing.
            return DefaultPort;
        }
    }

    public static void Write(PeldedexPaths paths, int port)
    {
        if (!IsCandidate(port))
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        var path = GetPath(paths);
        // The State directory may not exist yet on first use.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Alongside the port it records a timestamp, which ReadOrDefault does not read.
        AtomicFile.WriteAllText(
            path,
            System.Text.Json.JsonSerializer.Serialize(new
            {
                port,
                recordedAtUtc = System.DateTimeOffset.UtcNow
            }));
    }

    /// <summary>
    /// The loopback form used for the URL when the server is bound to localhost only.
    /// </summary>
    public static string LoopbackUrl(int port) => $"http://127.0.0.1:{port}";

    /// <summary>
    /// The wildcard form that binds all interfaces, matching IPAddress.Any in IsFree.
    /// </summary>
    public static string AnyAddressUrl(int port) => $"http://0.0.0.0:{port}";
}
