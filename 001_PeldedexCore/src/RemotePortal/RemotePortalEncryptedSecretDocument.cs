using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Ciphertexts for the secrets kept with the Remote Portal settings: the API key and
/// the remote-start password of each server.
/// </summary>
public sealed record RemotePortalEncryptedSecretDocument
{
    public int SchemaVersion { get; init; } = 1;

    public string? ApiKeyCiphertext { get; init; }

    /// <summary>
    /// Starts as an empty map keyed by server Guid, so a new document has no null dictionary.
    /// </summary>
    public IReadOnlyDictionary<Guid, string> RemoteStartPasswordCiphertexts { get; init; }
        = new Dictionary<Guid, string>();
}
