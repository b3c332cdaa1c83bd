/*
 * Immutable record pairing a router password ciphertext with a schema version that defaults to 1.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

public sealed record ManagedPortsEncryptedSecretDocument
{
    public int SchemaVersion { get; init; } = 1;
    public string RouterPasswordCiphertext { get; init; } = string.Empty;
}
