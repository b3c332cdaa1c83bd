using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Core.Backup.PeldedexSettings;

/// <summary>
/// Locks the settings secrets with the restore phrase, and opens them again.
///
/// A PBKDF2 run chosen when the backup is made stretches the phrase into a
/// key. That key seals the secrets with AES-256-GCM. An HKDF subkey of it keys
/// this backup's metadata fingerprint sidecar. The associated data binds the
/// wrapped secrets and every parameter to the backup identity. A wrong phrase
/// never yields data, because the AEAD tag refuses to match.
/// </summary>
public static class PeldedexSettingsSecrets
{
    /// <summary>The only key derivation function this version knows.</summary>
    public const string KdfName = "pbkdf2-sha256";

    /// <summary>The PBKDF2 cost a backup is sealed with.</summary>
    public const int DefaultIterations = 1_200_000;

    /// <summary>
    /// The weakest cost a restore will derive a key from.
    /// </summary>
    /// <remarks>
    /// A backup records the cost it was sealed with, and that cost is read
    /// before anything is derived from the phrase. Honouring a recorded value
    /// without a bound would let a crafted archive pin its own derivation cost:
    /// zero rounds turns a four-word passphrase into a bare SHA-256 chain, and
    /// an enormous cost turns the same read into a denial of the user's own
    /// workstation. Both are refused here, before the expensive call.
    /// </remarks>
    public const int MinimumIterations = 100_000;

    /// <summary>The largest PBKDF2 cost a restore will derive a key from.</summary>
    public const int MaximumIterations = 20_000_000;

    /// <summary>The number of random bytes a backup draws once for its phrase.</summary>
    public const int SaltLength = 16;

    /// <summary>The derived key length, in bytes.</summary>
    private const int KeyLength = 32;

    /// <summary>The AES-GCM nonce length, in bytes.</summary>
    private const int NonceLength = 12;

    /// <summary>The AES-GCM tag length, in bytes.</summary>
    private const int TagLength = 16;

    /// <summary>The cap on the secrets document itself.</summary>
    private const int MaximumPlaintext = 4 * 1024 * 1024;

    /// <summary>Draws the random salt a backup stores beside its wrapped secrets.</summary>
    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(SaltLength);

    /// <summary>
    /// Derives the backup's key from the normalized phrase and its salt.
    /// </summary>
    /// <param name="normalizedPhrase">A phrase already passed through <see cref="RestorePhrase.Normalize"/>.</param>
    /// <param name="salt">The backup's <see cref="SaltLength"/> bytes of salt.</param>
    /// <param name="iterations">The PBKDF2 cost, recorded beside the wrapped secrets.</param>
    /// <returns>The derived key material.</returns>
    public static RestorePhraseKey DeriveKey(string normalizedPhrase, byte[] salt,
        int iterations = DefaultIterations)
    {
        if (string.IsNullOrEmpty(normalizedPhrase))
            throw new ArgumentException("The restore phrase is empty.", nameof(normalizedPhrase));
        ArgumentNullException.ThrowIfNull(salt);
        if (salt.Length != SaltLength) throw new ArgumentException("The salt must be 16 bytes.", nameof(salt));
        // The cost is bounded before PBKDF2 runs, so an out-of-range count is refused at no
        // expense; the default of 1,200,000 sits inside 100,000 to 20,000,000.
        if (iterations is < MinimumIterations or > MaximumIterations)
            throw new ArgumentOutOfRangeException(nameof(iterations));

        // The phrase's UTF-8 bytes are used exactly as given, so sealing and opening must both use
        // the Normalize form, or "Apple  Pie" and "apple pie" derive different keys. Thirty-two
        // bytes make an AES-256 key.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(normalizedPhrase), salt, iterations, HashAlgorithmName.SHA256, KeyLength);

        // The salt is copied so that a caller who later changes its array cannot alter the salt
        // this key records.
        return new RestorePhraseKey(key, (byte[])salt.Clone(), iterations);
    }

    /// <summary>Seals the secrets document under the phrase-derived key.</summary>
    /// <param name="plaintext">The serialized secrets document.</param>
    /// <param name="key">The key <see cref="DeriveKey"/> produced for this backup.</param>
    /// <param name="backupId">The manifest's backup ID.</param>
    public static PeldedexSettingsSealedSecrets Seal(ReadOnlySpan<byte> plaintext,
        RestorePhraseKey key, string backupId)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The cap is 4,194,304 bytes, and Open applies the same cap to the ciphertext, so anything
        // sealed here can be opened again.
        if (plaintext.Length > MaximumPlaintext)
            throw new ArgumentException("The settings secrets are too large.", nameof(plaintext));

        // Each call draws a fresh nonce, so a key that seals more than once never repeats a nonce
        // under GCM.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLength);
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagLength];

        using var gcm = new AesGcm(key.Key, TagLength);
        // The associated data uses the key's own cost and salt, the same values written into the
        // record below, so Open can rebuild identical bytes from the record.
        gcm.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData(backupId, key.Iterations, key.Salt));

        return new PeldedexSettingsSealedSecrets
        {
            Iterations = key.Iterations,
            Salt = Convert.ToBase64String(key.Salt),
            Nonce = Convert.ToBase64String(nonce),
            Ciphertext = Convert.ToBase64String(ciphertext),
            Tag = Convert.ToBase64String(tag),
        };
    }

    /// <summary>
    /// Opens the wrapped secrets with a phrase the request carries, trying only
    /// the single key the manifest's recorded iteration count affords.
    /// </summary>
    /// <param name="sealedSecrets">The manifest's wrapped secrets.</param>
    /// <param name="typedPhrase">The phrase as typed; normalized before use.</param>
    /// <param name="backupId">The manifest's backup ID.</param>
    /// <returns>The serialized secrets document.</returns>
    /// <exception cref="WrongRestorePhraseException">Nothing the phrase derives can open the secrets.</exception>
    public static byte[] Open(PeldedexSettingsSealedSecrets sealedSecrets, string typedPhrase, string backupId)
    {
        ArgumentNullException.ThrowIfNull(sealedSecrets);

        // A blank or whitespace-only phrase normalizes to empty and is reported as a wrong phrase
        // rather than reaching DeriveKey's argument check.
        string phrase = RestorePhrase.Normalize(typedPhrase);
        if (phrase.Length == 0) throw new WrongRestorePhraseException();

        // The recorded KDF and cost are validated before the expensive derivation runs.
        byte[] salt = ReadParameters(sealedSecrets);
        using RestorePhraseKey key = DeriveKey(phrase, salt, sealedSecrets.Iterations);

        return Open(sealedSecrets, key, backupId);
    }

    /// <summary>
    /// Opens the wrapped secrets with a key already derived from the phrase.
    /// </summary>
    /// <param name="sealedSecrets">The manifest's wrapped secrets.</param>
    /// <param name="key">A key previously produced by <see cref="DeriveKey"/>.</param>
    /// <param name="backupId">The manifest's backup ID the key was bound to.</param>
    /// <returns>The serialized secrets document.</returns>
    /// <exception cref="WrongRestorePhraseException">The key was not derived for these secrets, or does not open them.</exception>
    public static byte[] Open(PeldedexSettingsSealedSecrets sealedSecrets,
        RestorePhraseKey key, string backupId)
    {
        ArgumentNullException.ThrowIfNull(sealedSecrets);
        ArgumentNullException.ThrowIfNull(key);

        byte[] salt = ReadParameters(sealedSecrets);

        // A key derived with another salt or cost cannot open these secrets,
        // so it is refused as a wrong phrase.
        if (!salt.AsSpan().SequenceEqual(key.Salt) ||
            sealedSecrets.Iterations != key.Iterations)
            throw new WrongRestorePhraseException();

        byte[] nonce, ciphertext, tag;
        // Undecodable base64 is reported as damage, which keeps it apart from a wrong phrase.
        try
        {
            nonce = Convert.FromBase64String(sealedSecrets.Nonce);
            ciphertext = Convert.FromBase64String(sealedSecrets.Ciphertext);
            tag = Convert.FromBase64String(sealedSecrets.Tag);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The secrets in this settings backup are damaged.");
        }

        // Checking sizes here reports a bad nonce or tag length as damage instead of as an
        // argument error from AesGcm.
        if (nonce.Length != NonceLength || tag.Length != TagLength || ciphertext.Length > MaximumPlaintext)
            throw new InvalidDataException("The secrets in this settings backup are damaged.");

        byte[] plaintext = new byte[ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(key.Key, TagLength);
            // The backup ID comes from the caller, not the record. A wrap copied into another
            // manifest therefore rebuilds different associated data and fails the tag check.
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData(backupId, sealedSecrets.Iterations, salt));
        }
        catch (AuthenticationTagMismatchException)
        {
            // A tag mismatch cannot tell a wrong phrase from altered ciphertext, tag or associated
            // data, so every such case surfaces as a wrong phrase.
            throw new WrongRestorePhraseException();
        }

        return plaintext;
    }

    /// <summary>
    /// The metadata fingerprint sidecar: HMAC-SHA256 over the archive bytes,
    /// keyed by an HKDF subkey of the restore phrase key.
    ///
    /// Unlike an unkeyed digest, the fingerprint cannot be recomputed after a
    /// change to the archive without the key only the phrase derives.
    /// </summary>
    /// <param name="key">The key the backup derived from its phrase.</param>
    /// <param name="content">The complete archive; the sidecar covers all of it.</param>
    /// <returns>Lowercase hex, 64 characters.</returns>
    public static string Fingerprint(RestorePhraseKey key, ReadOnlySpan<byte> content)
    {
        ArgumentNullException.ThrowIfNull(key);

        // The subkey lives on the stack and is zeroed in the finally block, whether or not hashing
        // throws.
        Span<byte> subkey = stackalloc byte[KeyLength];
        // A separate HKDF subkey, labelled for this use and salted with the backup's salt, keeps
        // the sealing key from also serving as the HMAC key.
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key.Key, subkey,
            key.Salt, "peldedex-settings-fingerprint/v1"u8);
        try
        {
            // HMAC-SHA256 yields 32 bytes, which become 64 lowercase hex characters.
            return Convert.ToHexStringLower(HMACSHA256.HashData(subkey, content));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(subkey);
        }
    }

    /// <summary>
    /// Reads the wrap's key derivation parameters, refusing a recipe this
    /// version cannot run and deriving nothing from them.
    /// </summary>
    /// <param name="sealedSecrets">The manifest's wrapped secrets.</param>
    /// <returns>The random salt; the iteration count is on the wrap itself.</returns>
    /// <exception cref="InvalidDataException">The KDF is absent or unknown, its cost is out of range, or the salt is damaged.</exception>
    public static byte[] ReadParameters(PeldedexSettingsSealedSecrets sealedSecrets)
    {
        ArgumentNullException.ThrowIfNull(sealedSecrets);

        // The comparison is ordinal and a null name fails it, so an absent or differently cased
        // KDF is refused just like an out-of-range cost.
        if (!string.Equals(sealedSecrets.Kdf, KdfName, StringComparison.Ordinal) ||
            sealedSecrets.Iterations is < MinimumIterations or > MaximumIterations)
            throw new InvalidDataException(
                "The secrets in this settings backup use a lock this Peldedex does not know.");

        byte[] salt;
        try
        {
            salt = Convert.FromBase64String(sealedSecrets.Salt);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The secrets in this settings backup are damaged.");
        }

        // A 16-byte salt is 24 base64 characters, and any other decoded length is treated as
        // damage.
        if (salt.Length != SaltLength)
            throw new InvalidDataException("The secrets in this settings backup are damaged.");

        return salt;
    }

    /// <summary>
    /// Binds the wrap to the backup it came from: its identity, the recipe the
    /// key was derived with, and the salt. A wrap lifted from another backup's
    /// manifest fails authentication.
    /// </summary>
    private static byte[] AssociatedData(string backupId, int iterations, byte[] salt) =>
        Encoding.UTF8.GetBytes($"peldedex-settings-secrets/v1\n{backupId}\n{KdfName}\n{iterations}\n{Convert.ToBase64String(salt)}");
}
