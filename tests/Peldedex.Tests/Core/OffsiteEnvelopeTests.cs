/*
 * Round-trips random data through the offsite backup envelope using 1024-byte chunks, then checks
 * key selection and the refusal of altered or shortened ciphertext.
 */
using System.Security.Cryptography;
using Peldedex.Core.Backup.Offsite;

namespace Peldedex.Tests.Core;

public sealed class OffsiteEnvelopeTests
{
    /// <summary>
    /// Returns the written ciphertext together with the encrypt result. The final argument 1024 is
    /// the chunk size that the cut arithmetic below relies on.
    /// </summary>
    private static async Task<(byte[] Cipher, OffsiteEnvelopeResult Result)> EncryptAsync(byte[] plain, byte[] key)
    {
        using var output = new MemoryStream();
        var result = await OffsiteBackupEnvelope.EncryptAsync(new MemoryStream(plain), output, key, CancellationToken.None, 1024);
        return (output.ToArray(), result);
    }

    [Fact]
    public async Task AnEncryptedBackupDecryptsWithTheKeyThatNamesIt()
    {
        var key = OffsiteBackupEnvelope.CreateKey();
        var plain = RandomNumberGenerator.GetBytes(3000);
        var (cipher, encrypted) = await EncryptAsync(plain, key);
        using var output = new MemoryStream();
        // The keyring holds an unrelated key first and the right key second, and decryption must
        // still succeed. A keyring without the right key must throw OffsiteKeyUnavailableException
        // rather than a cryptographic error.
        var decrypted = await OffsiteBackupEnvelope.DecryptAsync(
            new MemoryStream(cipher), output, new OffsiteKeyring([OffsiteBackupEnvelope.CreateKey(), key]), CancellationToken.None);
        Assert.Equal(plain, output.ToArray());
        Assert.Equal(encrypted.PlainSha256, decrypted.PlainSha256);
        Assert.Equal(cipher.Length, encrypted.CipherLength);
        await Assert.ThrowsAsync<OffsiteKeyUnavailableException>(() => OffsiteBackupEnvelope.DecryptAsync(
            new MemoryStream(cipher), new MemoryStream(), new OffsiteKeyring([OffsiteBackupEnvelope.CreateKey()]), CancellationToken.None));
    }

    [Fact]
    public async Task AChangedOrCutEnvelopeIsRefused()
    {
        var key = OffsiteBackupEnvelope.CreateKey();
        var (cipher, _) = await EncryptAsync(RandomNumberGenerator.GetBytes(3000), key);
        var flipped = (byte[])cipher.Clone();
        // Flipping one bit of the ciphertext must fail with CryptographicException or a subclass,
        // which is why ThrowsAnyAsync is used.
        flipped[40] ^= 1;
        var keyring = new OffsiteKeyring([key]);
        await Assert.ThrowsAnyAsync<CryptographicException>(() =>
            OffsiteBackupEnvelope.DecryptAsync(new MemoryStream(flipped), new MemoryStream(), keyring, CancellationToken.None));
        // Dropping the last chunk leaves a stream whose final chunk is missing.
        var cut = cipher[..(28 + 2 * (5 + 1024 + 16))];
        // 3000 bytes in 1024-byte chunks span three chunks. Keeping 28 + 2 × (5 + 1024 + 16) =
        // 2118 bytes keeps only the first two.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            OffsiteBackupEnvelope.DecryptAsync(new MemoryStream(cut), new MemoryStream(), keyring, CancellationToken.None));
    }
}
