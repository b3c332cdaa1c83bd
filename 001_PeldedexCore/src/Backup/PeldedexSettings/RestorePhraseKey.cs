using System.Security.Cryptography;

namespace Peldedex.Core.Backup.PeldedexSettings;

/// <summary>
/// A derived secret-sealing key, reused across many encryptions under the same restore phrase and salt.
/// </summary>
/// <remarks>
/// <para><b>Disposal zeroes the key material.</b> Holding a key in a managed byte array after use would let a later heap dump read a
/// secret Peldedex believes it has finished with.</para>
/// </remarks>
public sealed class RestorePhraseKey : IDisposable
{
    private readonly byte[] _key;

    /// <summary>
    /// Keeps the caller's array without copying it, so Dispose zeroes the caller's array too.
    /// </summary>
    internal RestorePhraseKey(byte[] key, byte[] salt, int iterations)
    {
        _key = key;
        Salt = salt;
        Iterations = iterations;
    }

    /// <summary>The salt the key was derived from.</summary>
    public byte[] Salt { get; }

    /// <summary>The iteration count the key was derived with.</summary>
    public int Iterations { get; }

    /// <summary>
    /// Exposes the same array that Dispose zeroes, so a read after Dispose sees zeros.
    /// </summary>
    internal ReadOnlySpan<byte> Key => _key;

    /// <summary>
    /// Only the key is zeroed; Salt and Iterations stay readable. A second Dispose zeroes it again.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}
