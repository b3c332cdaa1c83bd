/*
 * Holds data for offsite envelope work: hashes and lengths of plain and cipher content, and a
 * keyring of raw keys with an optional legacy passphrase.
 */
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Peldedex.Core.Backup.Offsite;

public sealed record OffsiteEnvelopeResult(
    string PlainSha256,
    long PlainLength,
    string CipherSha1,
    string CipherSha256,
    long CipherLength);

public sealed record OffsiteDecryptResult(string PlainSha256, long PlainLength);

public sealed record OffsiteKeyring(IReadOnlyList<byte[]> Keys, string? LegacyPassphrase = null);

/// <summary>
/// As a CryptographicException, it is also caught by existing cryptographic catch blocks.
/// </summary>
public sealed class OffsiteKeyUnavailableException : CryptographicException
{
    public OffsiteKeyUnavailableException(string message) : base(message)
    {
    }
}
