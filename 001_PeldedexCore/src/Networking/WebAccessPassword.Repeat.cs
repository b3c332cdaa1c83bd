/*
 * Validates password rules, turns a password into a PBKDF2-SHA256 verifier with a random 16-byte
 * salt, and checks candidate passwords against it. Verify, DeriveSessionKey and IsWellFormed all
 * go through TryDecode. TryDecode accepts only schema version 1, an iteration count within bounds,
 * and Base64 values of the exact salt and hash sizes.
 */
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Core.Networking;

/// <summary>
/// Creates and verifies a self-contained PBKDF2-SHA256 password record. The verifier
/// stores only a salt and derived hash.
/// </summary>
public static class WebAccessPassword
{
    public const int MinimumLength = 6, MaximumLength = 128;
    private const int SaltBytes = 16, HashBytes = 32, DefaultIterations = 210_000, MinimumIterations = 100_000, MaximumIterations = 5_000_000;

    public static string? Validate(string? password)
    {
        // Null and empty passwords get the too-short message; a null return means the password is
        // acceptable.
        if (string.IsNullOrEmpty(password) || password.Length < MinimumLength)
            return $"Use at least {MinimumLength} characters.";
        if (password.Length > MaximumLength) return $"Use at most {MaximumLength} characters.";
        return password.Any(char.IsControl) ? "The password cannot contain control characters." : null;
    }

    public static WebAccessPasswordVerifier CreateVerifier(string password)
    {
        // The discard lets a throw expression stand as a statement: an invalid password raises
        // ArgumentException carrying the Validate message.
        _ = Validate(password) is { } error ? throw new ArgumentException(error, nameof(password)) : 0;
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        var hash = Derive(password, salt, DefaultIterations);
        return new WebAccessPasswordVerifier { Salt = Convert.ToBase64String(salt), Hash = Convert.ToBase64String(hash), Iterations = DefaultIterations };
    }

    public static bool Verify(WebAccessPasswordVerifier verifier, string? password)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        // Only emptiness and the upper length are checked here, which bounds the hashing work; a
        // malformed verifier simply fails to match.
        if (string.IsNullOrEmpty(password) || password.Length > MaximumLength ||
            !TryDecode(verifier, out var salt, out var expected))
            return false;
        // The stored iteration count is used, so verifiers made with any count inside the accepted
        // range still verify.
        return CryptographicOperations.FixedTimeEquals(Derive(password, salt, verifier.Iterations), expected);
    }

    /// <summary>
    /// Derives the HMAC session key for browser access from the stored verifier.
    /// </summary>
    public static byte[] DeriveSessionKey(WebAccessPasswordVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(verifier);
        if (!TryDecode(verifier, out var salt, out var hash))
            throw new InvalidDataException("The Web Control password verifier is invalid.");
        // The stored hash is the HMAC key and the context text followed by the salt is the
        // message. Setting a new password draws a new salt and hash, so it yields a new session
        // key.
        var context = Encoding.UTF8.GetBytes("Peldedex.WebAccess.Session.v1\n");
        byte[] commitment = [.. context, .. salt];
        return HMACSHA256.HashData(hash, commitment);
    }

    internal static bool IsWellFormed(WebAccessPasswordVerifier verifier)
        => TryDecode(verifier, out _, out _);

    private static bool TryDecode(WebAccessPasswordVerifier verifier, out byte[] salt, out byte[] hash)
    {
        // The outputs get empty arrays first so they have values on every false return.
        salt = [];
        hash = [];
        if (verifier.SchemaVersion != 1 || verifier.Iterations is < MinimumIterations or > MaximumIterations)
            return false;
        try
        {
            salt = Convert.FromBase64String(verifier.Salt ?? string.Empty);
            hash = Convert.FromBase64String(verifier.Hash ?? string.Empty);
        }
        catch (FormatException) { return false; }
        return salt.Length == SaltBytes && hash.Length == HashBytes;
    }

    private static byte[] Derive(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, HashBytes);
}
